/*
 * Factory methods on Ui create labelled form inputs, each a GirdiAlani subclass that builds its
 * inner WPF control, styles it and then calls Kur to stack an optional label above it as the
 * UserControl content. Each subclass exposes its inner control (Kutu or Secici) so callers can
 * attach events, plus a Deger or SeciliDeger property that converts between the control's state
 * and a typed value. SayiAlani keeps text and value in step: the text is parsed, clamped and
 * rounded whenever the value is read, and rewritten in a fixed format on every set and when focus
 * is lost.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace CY.Arayuz;

public static partial class Ui
{
    /// <summary>Metin alanı; placeholder kutu boşken soluk görünür.</summary>
    public static MetinAlani Metin(string? etiket = null, string? deger = null, string? placeholder = null) => new(etiket, deger, placeholder);

    /// <summary>
    /// Sayı alanı: basamak kadar ondalık; yazılan Alan.SayiCoz ile okunur ("1.234,5", "38,5"); odak kaybında min/max'a çekilir.
    /// Boşken Deger null. zorunlu: etiketin yanında "*"; ipucu: kutunun ipucu; degisince: odak kaybında yeni değerle çağrılır.
    /// </summary>
    public static SayiAlani Sayi(string? etiket, decimal? deger, int basamak = 0, string? birim = null, bool zorunlu = false,
        string? ipucu = null, Action<decimal?>? degisince = null, decimal? min = null, decimal? max = null)
        => new(etiket, deger, basamak, birim, zorunlu, ipucu, degisince, min, max);

    /// <summary>Para alanı (2 ondalık, ₺); boşken Deger null.</summary>
    public static ParaAlani Para(string? etiket) => new(etiket);

    /// <summary>Tarih seçici; boşken Deger null.</summary>
    public static TarihAlani Tarih(string? etiket = null, DateTime? deger = null) => new(etiket, deger);

    /// <summary>Açılır seçim. bosSecenek verilirse başa o etiketle boş seçenek eklenir (SeciliDeger null).</summary>
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null, string? bosSecenek = null)
        => new(etiket, secenekler, secili, bosSecenek);

    /// <summary>Parola alanı.</summary>
    public static SifreAlani Sifre(string? etiket) => new(etiket);

    /// <summary>Onay kutusu; Deger bool.</summary>
    public static OnayAlani OnayKutusu(string etiket, bool deger = false) => new(etiket, deger);
}

/// <summary>Form alanlarının ortak kabı: etiket (varsa) üstte, girdi altta.</summary>
public abstract class GirdiAlani : UserControl
{
    /// <summary>Kabı kurar; türetilen sınıf girdisini oluşturduktan sonra çağırır.</summary>
    protected void Kur(string? etiket, UIElement girdi, bool zorunlu = false)
    {
        // The label and the input share one vertical stack with a 5-unit gap, and Kur replaces
        // Content, so the input must be fully built before the call.
        var y = UiCizim.Yigin(Orientation.Vertical, 5, Array.Empty<UIElement>());
        if (!string.IsNullOrEmpty(etiket))
        {
            // A required field adds " *" to the shown text, while the tooltip keeps the bare label
            // so a label trimmed with an ellipsis can still be read in full.
            var t = UiCizim.Metin(etiket + (zorunlu ? " *" : ""), 12.5, true, false, false);
            t.FontWeight = FontWeights.SemiBold;
            t.ToolTip = etiket;
            y.Children.Add(t);
        }
        y.Children.Add(girdi);
        Content = y;
    }

    /// <summary>Girdi kutularının ortak görünümü.</summary>
    protected static void Bicimle(Control c)
    {
        // Border and background are resource references rather than fixed brushes, so they repaint
        // when the theme resources change.
        c.Padding = new Thickness(8, 5, 8, 5);
        c.MinHeight = 34;
        c.FontSize = 13.5;
        c.VerticalContentAlignment = VerticalAlignment.Center;
        c.BorderThickness = new Thickness(1);
        c.SetResourceReference(Control.BorderBrushProperty, "LineBrush");
        c.SetResourceReference(Control.BackgroundProperty, "CardBrush");
    }
}

public sealed class MetinAlani : GirdiAlani
{
    public MetinAlani(string? etiket, string? deger, string? placeholder)
    {
        // A null initial value becomes empty text, so Deger never returns null.
        Kutu = new TextBox { Text = deger ?? "" };
        Bicimle(Kutu);
        if (string.IsNullOrEmpty(placeholder))
        {
            Kur(etiket, Kutu);
            return;
        }
        // The placeholder is a TextBlock laid over the box in the same Grid cell; hit testing is
        // off so clicks pass through to the TextBox.
        var yer = UiCizim.Metin(placeholder, 13.5, true, false, false);
        yer.IsHitTestVisible = false;
        yer.VerticalAlignment = VerticalAlignment.Center;
        yer.Margin = new Thickness(11, 0, 8, 0);
        // Visibility depends only on text length, so even a single space hides the placeholder; it
        // is re-evaluated on every TextChanged and once now for the initial value.
        void Goster() => yer.Visibility = Kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Kutu.TextChanged += (_, _) => Goster();
        Goster();
        var g = new Grid();
        // The box is added before the placeholder so the placeholder is drawn above it.
        g.Children.Add(Kutu);
        g.Children.Add(yer);
        Kur(etiket, g);
    }

    /// <summary>Metin kutusu (KeyDown vb. olaylar için).</summary>
    public TextBox Kutu { get; }

    public string Deger
    {
        get => Kutu.Text;
        set => Kutu.Text = value ?? "";
    }
}

public class SayiAlani : GirdiAlani
{
    /// <summary>
    /// Output always uses a comma for decimals and a dot for groups, independent of the current
    /// culture.
    /// </summary>
    private static readonly NumberFormatInfo Bicim = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = ".", NegativeSign = "-" };
    private readonly int _basamak;
    private readonly decimal? _min, _max;
    /// <summary>
    /// Starts true, so values show exactly _basamak decimals until SabitBasamak is switched off.
    /// </summary>
    private bool _sabit = true;

    public SayiAlani(string? etiket, decimal? deger, int basamak, string? birim, bool zorunlu, string? ipucu, Action<decimal?>? degisince, decimal? min, decimal? max)
    {
        // The decimal count is held to 0–10: 15 becomes 10 and -1 becomes 0.
        _basamak = Math.Clamp(basamak, 0, 10);
        _min = min;
        _max = max;
        Kutu = new TextBox();
        Bicimle(Kutu);
        if (!string.IsNullOrEmpty(ipucu)) Kutu.ToolTip = ipucu;
        // Typed input is limited to digits, comma, dot and minus; one disallowed character rejects
        // the whole input chunk.
        Kutu.PreviewTextInput += (_, e) =>
        {
            foreach (char c in e.Text)
                if (!char.IsDigit(c) && c != ',' && c != '.' && c != '-') { e.Handled = true; return; }
        };
        // On focus loss the text is parsed once, rewritten in canonical clamped and rounded form,
        // and that same value goes to degisince; text that does not parse becomes empty and
        // degisince receives null.
        Kutu.LostFocus += (_, _) =>
        {
            var d = Deger;
            Kutu.Text = Yaz(d);
            degisince?.Invoke(d);
        };
        // The initial value goes through Sinirla and Yaz, so 3.456 with two decimals shows as
        // "3,46".
        Deger = deger;
        if (string.IsNullOrEmpty(birim))
        {
            Kur(etiket, Kutu, zorunlu);
            return;
        }
        // The unit text docks right, and the box, added last, fills the remaining width.
        var dp = new DockPanel();
        var b = UiCizim.Metin(birim, 13, true, false, false);
        b.VerticalAlignment = VerticalAlignment.Center;
        b.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(b, Dock.Right);
        dp.Children.Add(b);
        dp.Children.Add(Kutu);
        Kur(etiket, dp, zorunlu);
    }

    public TextBox Kutu { get; }

    /// <summary>Girilen sayı (sınırlara çekilmiş, basamak kadar yuvarlanmış); boş ya da okunamazsa null.</summary>
    public decimal? Deger
    {
        // Read from the text on every access, so it reflects unformatted typing before focus is
        // lost; the number is clamped and rounded but the text is not rewritten here.
        get => CY.Veri.Alan.SayiCoz(Kutu.Text, out var d) ? Sinirla(d) : null;
        set => Kutu.Text = Yaz(value is decimal d ? Sinirla(d) : null);
    }

    /// <summary>true (varsayılan): hep basamak kadar ondalık gösterilir (37,0); false: sondaki sıfırlar atılır (12,5 / 10).</summary>
    public bool SabitBasamak
    {
        get => _sabit;
        set
        {
            _sabit = value;
            // Reformats the current value immediately so the display follows the new mode.
            Kutu.Text = Yaz(Deger);
        }
    }

    /// <summary>
    /// Clamps first and rounds second, with halves away from zero: with min 0, max 100 and two
    /// decimals, 100.005 becomes 100 and 2.345 becomes 2.35; with no limits and no decimals, -0.5
    /// becomes -1.
    /// </summary>
    private decimal Sinirla(decimal d)
    {
        if (_min is decimal a && d < a) d = a;
        if (_max is decimal b && d > b) d = b;
        return Math.Round(d, _basamak, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Null gives empty text. Fixed mode uses "F" plus the decimal count (37 with one decimal gives
    /// "37,0"); otherwise "0.##"-style patterns drop trailing zeros (12.50 gives "12,5", 10.00
    /// gives "10"), and zero decimals uses "0".
    /// </summary>
    private string Yaz(decimal? d) => d is not decimal v ? ""
        : v.ToString(_sabit ? "F" + _basamak.ToString(CultureInfo.InvariantCulture) : _basamak == 0 ? "0" : "0." + new string('#', _basamak), Bicim);
}

public sealed class ParaAlani : SayiAlani
{
    /// <summary>
    /// Fixed at two decimals with the ₺ unit and no initial value, limits or change callback, so
    /// the caller reads Deger after editing.
    /// </summary>
    public ParaAlani(string? etiket) : base(etiket, null, 2, "₺", false, null, null, null, null) { }
}

public sealed class TarihAlani : GirdiAlani
{
    public TarihAlani(string? etiket, DateTime? deger)
    {
        // The tr-TR language makes the picker show and read dates in that culture's short date
        // pattern.
        Secici = new DatePicker
        {
            SelectedDate = deger,
            SelectedDateFormat = DatePickerFormat.Short,
            Language = XmlLanguage.GetLanguage("tr-TR"),
            MinHeight = 34,
            FontSize = 13.5,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // Only the border follows the theme; the background comes from the DatePicker's own style.
        Secici.SetResourceReference(Control.BorderBrushProperty, "LineBrush");
        Kur(etiket, Secici);
    }

    public DatePicker Secici { get; }

    public DateTime? Deger
    {
        get => Secici.SelectedDate;
        set => Secici.SelectedDate = value;
    }
}

public sealed class SecimAlani : GirdiAlani
{
    public SecimAlani(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? bosSecenek)
    {
        // Styled inline instead of through Bicimle, so it gets no theme border or background.
        Kutu = new ComboBox { MinHeight = 34, FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 5, 8, 5) };
        if (bosSecenek != null)
        {
            // The empty option's null Tag is what makes SeciliDeger return null for it; the muted
            // foreground marks it as a non-value.
            var bos = new ComboBoxItem { Content = bosSecenek, Tag = null };
            bos.SetResourceReference(Control.ForegroundProperty, "MutedTextBrush");
            Kutu.Items.Add(bos);
        }
        // A null sequence and null items are skipped; each item's Tag holds its value string so
        // SeciliDeger can read it back.
        foreach (var s in secenekler ?? Array.Empty<SecimOgesi>())
        {
            if (s == null) continue;
            var oge = new ComboBoxItem { Content = s.Etiket, Tag = s.Deger };
            if (!string.IsNullOrEmpty(s.Aciklama)) oge.ToolTip = s.Aciklama;
            // The colour name is mapped through Tema.Renk, and its dark key colours the item text.
            if (!string.IsNullOrEmpty(s.Renk)) oge.SetResourceReference(Control.ForegroundProperty, Tema.Renk(s.Renk).Koyu);
            Kutu.Items.Add(oge);
        }
        // Selection is applied only after every item exists; a value that matches no item leaves
        // nothing selected.
        SeciliDeger = secili;
        Kur(etiket, Kutu);
    }

    public ComboBox Kutu { get; }

    /// <summary>Seçili seçeneğin değeri; boş seçenek ya da seçim yoksa null.</summary>
    public string? SeciliDeger
    {
        // Returns null when nothing is selected, when the empty option is selected, or when the
        // Tag is not a string.
        get => (Kutu.SelectedItem as ComboBoxItem)?.Tag as string;
        set
        {
            // A linear search takes the first item whose Tag equals the value, with empty treated
            // as null, so "" or null selects the empty option if there is one and otherwise clears
            // the selection (index -1).
            int bul = -1;
            for (int i = 0; i < Kutu.Items.Count; i++)
                if (Kutu.Items[i] is ComboBoxItem o && (o.Tag as string) == (string.IsNullOrEmpty(value) ? null : value)) { bul = i; break; }
            Kutu.SelectedIndex = bul;
        }
    }
}

public sealed class SifreAlani : GirdiAlani
{
    public SifreAlani(string? etiket)
    {
        // The password is reachable only through Password, so Deger wraps that property and turns
        // null into empty.
        Kutu = new PasswordBox();
        Bicimle(Kutu);
        Kur(etiket, Kutu);
    }

    public PasswordBox Kutu { get; }

    public string Deger
    {
        get => Kutu.Password;
        set => Kutu.Password = value ?? "";
    }
}
