/*
 * Builds themed WPF building blocks in code and exposes them through the Ui facade. Colours are
 * applied with SetResourceReference against theme resource keys: either fixed names such as
 * CardBrush, or the dark and light key pair that Tema.Renk returns for a colour name. Elements
 * therefore repaint when the resources change. The internal UiCizim class holds the helpers these
 * methods share: text creation, conversion of values to elements, panels, cached button templates
 * and column-width parsing. Its two custom panels run their own measure and arrange passes to add
 * spacing and responsive columns.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Ekran yapı taşları: kodla kurulan WPF öğeleri. Renkler tema fırçalarından (Tema) okunur.
/// Renk adları: kirmizi, sari, yesil, mavi, turuncu, mor, gri, ana. Düğme türleri: ana, ikincil, hayalet, basari, tehlike.
/// null çocuklar, hücreler ve eylemler atlanır.
/// </summary>
public static partial class Ui
{
    // ─────────────── düğmeler ───────────────

    /// <summary>Düğme. tur: ana, ikincil, hayalet, basari, tehlike. ikon sanatı çizilmez.</summary>
    public static Button Buton(string metin, string tur = "ikincil", string? ikon = null, Action? onTik = null, string? ipucu = null)
    {
        // The caption is a trimming TextBlock, so a long label ends in an ellipsis instead of
        // widening the button; the shared rounded template draws the Background, BorderBrush and
        // Padding set here.
        var b = new Button
        {
            Content = new TextBlock { Text = metin ?? "", TextTrimming = TextTrimming.CharacterEllipsis },
            Padding = new Thickness(14, 7, 14, 7),
            MinHeight = 34,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1),
            Template = UiCizim.DugmeSablonu(8),
        };
        (string zemin, string yazi, string? cizgi) = tur switch
        {
            "ana" => ("AccentBrush", "OnAccentBrush", (string?)null),
            "basari" => ("SuccessBrush", "OnAccentBrush", null),
            "tehlike" => ("DangerBrush", "OnAccentBrush", null),
            "hayalet" => ("", "AccentBrush", null),
            _ => ("CardBrush", "TextBrush", "LineBrush"),
        };
        // Each type maps to background, text and optional border keys; an empty background key
        // means transparent (hayalet), and unknown types fall back to the bordered ikincil look.
        if (zemin.Length > 0) b.SetResourceReference(Control.BackgroundProperty, zemin);
        else b.Background = Brushes.Transparent;
        b.SetResourceReference(Control.ForegroundProperty, yazi);
        if (cizgi != null) b.SetResourceReference(Control.BorderBrushProperty, cizgi);
        else b.BorderBrush = Brushes.Transparent;
        if (!string.IsNullOrEmpty(ipucu)) b.ToolTip = ipucu;
        // With a null onTik the button gets no Click handler.
        if (onTik != null) b.Click += (_, _) => onTik();
        return b;
    }

    /// <summary>Bağlantı görünümlü tıklanabilir metin (tablo hücresinde satır tıklamasını tetiklemez).</summary>
    public static UIElement Baglanti(string metin, Action? eylem)
    {
        var t = new TextBlock { Text = metin ?? "", TextTrimming = TextTrimming.CharacterEllipsis };
        t.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        // A Button with a bare template keeps keyboard focus and Click, and because the button
        // handles its own mouse-up, a link inside a Tablo cell does not also fire the row click.
        var b = new Button
        {
            Content = t,
            Template = UiCizim.DuzSablon(),
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.SemiBold,
        };
        // The underline appears only while the pointer is over the link.
        b.MouseEnter += (_, _) => t.TextDecorations = TextDecorations.Underline;
        b.MouseLeave += (_, _) => t.TextDecorations = null;
        if (eylem != null) b.Click += (_, _) => eylem();
        return b;
    }

    // ─────────────── yerleşim ───────────────

    /// <summary>Alt alta dizen panel; sonradan Children.Add ile eklenenlere de aynı boşluk uygulanır.</summary>
    public static StackPanel Dikey(double bosluk, params UIElement?[] ogeler) => UiCizim.Yigin(Orientation.Vertical, bosluk, ogeler);

    /// <summary>Yan yana dizen panel.</summary>
    public static StackPanel Yatay(double bosluk, params UIElement?[] ogeler) => UiCizim.Yigin(Orientation.Horizontal, bosluk, ogeler);

    /// <summary>Kart: başlık (ve sağında sag öğesi), açıklama, içerik. vurgu: kenar ana renkte.</summary>
    public static Border Kart(UIElement icerik, string? baslik = null, UIElement? sag = null, string? aciklama = null, bool vurgu = false)
    {
        // A highlighted card gets a 2-unit accent border instead of the 1-unit line border.
        var k = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(vurgu ? 2 : 1),
            Padding = new Thickness(16),
        };
        k.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        k.SetResourceReference(Border.BorderBrushProperty, vurgu ? "AccentBrush" : "LineBrush");
        // With no title, right element or description, the content goes straight into the card
        // with no header stack.
        bool ust = !string.IsNullOrEmpty(baslik) || sag != null || !string.IsNullOrEmpty(aciklama);
        if (!ust)
        {
            k.Child = icerik;
            return k;
        }
        var govde = UiCizim.Yigin(Orientation.Vertical, 12, Array.Empty<UIElement>());
        // The right element is docked before the text stack, so it is sized first and the title
        // block fills whatever width remains.
        var bas = new DockPanel { LastChildFill = true };
        if (sag != null)
        {
            DockPanel.SetDock(sag, Dock.Right);
            if (sag is FrameworkElement sf)
            {
                sf.VerticalAlignment = VerticalAlignment.Center;
                // A default left gap is given only when the caller left the margin at zero.
                if (sf.Margin == default) sf.Margin = new Thickness(12, 0, 0, 0);
            }
            bas.Children.Add(sag);
        }
        var basMetin = UiCizim.Yigin(Orientation.Vertical, 2, Array.Empty<UIElement>());
        if (!string.IsNullOrEmpty(baslik)) basMetin.Children.Add(UiCizim.Metin(baslik, 15.5, false, true, true));
        if (!string.IsNullOrEmpty(aciklama)) basMetin.Children.Add(UiCizim.Metin(aciklama, 12.5, true, false, true));
        basMetin.VerticalAlignment = VerticalAlignment.Center;
        bas.Children.Add(basMetin);
        govde.Children.Add(bas);
        // A null content still yields a card that shows only its header.
        if (icerik != null) govde.Children.Add(icerik);
        k.Child = govde;
        return k;
    }

    /// <summary>Başlıklı bölüm (kayıt ekranı ekleri, özetler).</summary>
    public static UIElement Bolum(string baslik, UIElement icerik)
    {
        var y = UiCizim.Yigin(Orientation.Vertical, 10, Array.Empty<UIElement>());
        // A bottom line under the title separates it from the content.
        var bas = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 6) };
        bas.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        bas.Child = UiCizim.Metin(baslik ?? "", 15, false, true, true);
        y.Children.Add(bas);
        if (icerik != null) y.Children.Add(icerik);
        return y;
    }

    // ─────────────── yazılar ───────────────

    /// <summary>Yazı. muted: soluk renk; satirlar: çok satıra sarılır (aksi halde "…" ile kısalır).</summary>
    public static TextBlock Yazi(string metin, bool muted = false, double size = 13.5, bool kalin = false, bool satirlar = false)
        => UiCizim.Metin(metin ?? "", size, muted, kalin, satirlar);

    public static TextBlock Kalin(string metin) => UiCizim.Metin(metin ?? "", 13.5, false, true, false);

    /// <summary>Soluk, küçük yardım metni.</summary>
    public static FrameworkElement Ipucu(string metin)
    {
        var t = UiCizim.Metin(metin ?? "", 12.5, true, false, true);
        t.FontStyle = FontStyles.Italic;
        return t;
    }

    /// <summary>Başlık; seviye 1 en büyük.</summary>
    public static UIElement Baslik(string metin, int seviye = 1)
    {
        // Level 1 or lower gives 22, level 2 gives 18 and anything higher gives 15.5; levels above
        // 1 are SemiBold instead of Bold.
        double boyut = seviye <= 1 ? 22 : seviye == 2 ? 18 : 15.5;
        var t = UiCizim.Metin(metin ?? "", boyut, false, true, true);
        if (seviye > 1) t.FontWeight = FontWeights.SemiBold;
        return t;
    }

    /// <summary>Küçük, soluk, harf aralıklı üst başlık.</summary>
    public static UIElement UstBaslik(string metin)
    {
        // Uppercasing uses TrKultur, not the current culture.
        var t = UiCizim.Metin((metin ?? "").ToUpper(UiCizim.TrKultur), 11.5, true, true, false);
        t.Margin = new Thickness(0, 4, 0, 0);
        return t;
    }

    /// <summary>Düz metin ve (metin, kalin) parçalarından tek paragraf.</summary>
    public static UIElement ZenginYazi(params object[] parcalar)
    {
        // Pieces are handled in order by type: strings become plain runs, tuples become runs,
        // UIElements are embedded inline and centred on the baseline, and anything else is
        // converted to text. Null pieces are skipped.
        var t = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13.5 };
        foreach (var p in parcalar ?? Array.Empty<object>())
        {
            switch (p)
            {
                case null: continue;
                case string s: t.Inlines.Add(new Run(s)); break;
                // Any tuple with at least two items matches, for example ("Toplam: ", true); the
                // text comes from the first item, it is bold only when the second is the boolean
                // true, and further items are ignored.
                case ITuple tp when tp.Length >= 2:
                    var r = new Run(Cevir.Metin(tp[0]));
                    if (tp[1] is true) r.FontWeight = FontWeights.Bold;
                    t.Inlines.Add(r);
                    break;
                case UIElement e: t.Inlines.Add(new InlineUIContainer(e) { BaselineAlignment = BaselineAlignment.Center }); break;
                default: t.Inlines.Add(new Run(Cevir.Metin(p))); break;
            }
        }
        return t;
    }

    /// <summary>İki satır: üstte metin, altta soluk ikinci satır. altFirca: alt satırın tema fırçası (örn. "DangerBrush").</summary>
    public static FrameworkElement IkiSatir(string ust, string? alt, bool kalin = false, string? altFirca = null)
    {
        var y = UiCizim.Yigin(Orientation.Vertical, 1, Array.Empty<UIElement>());
        y.VerticalAlignment = VerticalAlignment.Center;
        var u = UiCizim.Metin(ust ?? "", 13.5, false, kalin, false);
        // A non-bold top line still gets Medium weight so it stands out from the muted line below.
        if (!kalin) u.FontWeight = FontWeights.Medium;
        y.Children.Add(u);
        if (!string.IsNullOrEmpty(alt))
        {
            var a = UiCizim.Metin(alt, 12, true, false, false);
            // altFirca replaces the muted colour set inside Metin, because a later resource
            // reference on the same property overrides the earlier one.
            if (altFirca != null) a.SetResourceReference(TextBlock.ForegroundProperty, altFirca);
            y.Children.Add(a);
        }
        return y;
    }

    // ─────────────── durum göstergeleri ───────────────

    /// <summary>Renkli bilgi kutusu. tur: hata, uyari, basari, bilgi.</summary>
    public static UIElement Uyari(string mesaj, string tur = "bilgi", string? baslik = null)
    {
        // The type name is passed to Tema.Renk as a colour name; the light key fills the box, and
        // the dark key draws the 4-unit left accent bar and the title.
        var (koyu, acik) = Tema.Renk(tur);
        var k = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(4, 1, 1, 1),
            Padding = new Thickness(14, 10, 14, 10),
        };
        k.SetResourceReference(Border.BackgroundProperty, acik);
        k.SetResourceReference(Border.BorderBrushProperty, koyu);
        var y = UiCizim.Yigin(Orientation.Vertical, 3, Array.Empty<UIElement>());
        if (!string.IsNullOrEmpty(baslik))
        {
            var b = UiCizim.Metin(baslik, 14.5, false, true, true);
            b.SetResourceReference(TextBlock.ForegroundProperty, koyu);
            y.Children.Add(b);
        }
        y.Children.Add(UiCizim.Metin(mesaj ?? "", 13.5, false, false, true));
        k.Child = y;
        return k;
    }

    /// <summary>Boş durum: ikon yeri, soluk metin ve isteğe bağlı eylem düğmesi.</summary>
    public static UIElement Bos(string metin, string? ikon = null, UIElement? eylem = null)
    {
        // The icon slot is an empty tinted 44-unit box made round by a 22-unit radius; the message
        // is centred and capped at 520 wide.
        var y = UiCizim.Yigin(Orientation.Vertical, 10, Array.Empty<UIElement>());
        y.Margin = new Thickness(16, 20, 16, 20);
        y.HorizontalAlignment = HorizontalAlignment.Center;
        var yer = UiCizim.IkonYeri(ikon, 44, "gri");
        yer.CornerRadius = new CornerRadius(22);
        yer.HorizontalAlignment = HorizontalAlignment.Center;
        y.Children.Add(yer);
        var t = UiCizim.Metin(metin ?? "", 13.5, true, false, true);
        t.TextAlignment = TextAlignment.Center;
        t.MaxWidth = 520;
        t.HorizontalAlignment = HorizontalAlignment.Center;
        y.Children.Add(t);
        if (eylem != null)
        {
            if (eylem is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Center;
            y.Children.Add(eylem);
        }
        return y;
    }

    /// <summary>Hap biçimli renkli etiket. kucuk: tablo ve satırlar için sıkı boyut.</summary>
    public static UIElement Rozet(string metin, string renk = "gri", bool kucuk = false)
    {
        // A 999 corner radius rounds the ends fully at any height; the light key is the fill and
        // the dark key the text.
        var (koyu, acik) = Tema.Renk(renk);
        var r = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = kucuk ? new Thickness(8, 1, 8, 2) : new Thickness(10, 3, 10, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        r.SetResourceReference(Border.BackgroundProperty, acik);
        var t = UiCizim.Metin(metin ?? "", kucuk ? 11.5 : 12.5, false, true, false);
        t.FontWeight = FontWeights.SemiBold;
        t.SetResourceReference(TextBlock.ForegroundProperty, koyu);
        r.Child = t;
        return r;
    }

    /// <summary>Seçim alanının değerini tanımdaki etiketi ve rengiyle rozet olarak gösterir; boş değer "—".</summary>
    public static UIElement SecimRozeti(Uygulama app, string tablo, string alan, object? deger)
    {
        // The code is the trimmed text of the value; an empty code gives a muted dash instead of a
        // badge.
        string kod = Cevir.Metin(deger).Trim();
        if (kod.Length == 0)
        {
            var bos = UiCizim.Metin("—", 13.5, true, false, false);
            bos.VerticalAlignment = VerticalAlignment.Center;
            return bos;
        }
        string etiket = kod, renk = "gri";
        // Both lookups share one try. If Goster throws Hata, the label stays the raw code and the
        // colour stays gri; if only the colour lookup fails, the label already obtained is kept.
        // Only Hata is caught.
        try
        {
            etiket = app.Goster(tablo, alan, deger);
            var a = app.Tanim.Tablo(tablo).Alan(alan);
            // A colour is used only when the field defines a non-empty entry for exactly this
            // code.
            if (a?.Renkler != null && a.Renkler.TryGetValue(kod, out var r) && !string.IsNullOrEmpty(r)) renk = r;
        }
        catch (Hata) { }
        return Rozet(etiket, renk, true);
    }

    /// <summary>Sayı kartı: başlık, büyük değer, alt satır; renk ikon yerini boyar. onTik verilirse tıklanır.</summary>
    public static UIElement Istatistik(string baslik, string deger, string? ikon = null, string? renk = null, string? alt = null, Action? onTik = null, string? ipucu = null)
    {
        var k = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 12, 14, 12),
        };
        k.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        k.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Without a colour, the icon slot uses ana.
        var yer = UiCizim.IkonYeri(ikon, 38, renk ?? "ana");
        yer.VerticalAlignment = VerticalAlignment.Top;
        yer.Margin = new Thickness(0, 2, 12, 0);
        g.Children.Add(yer);
        var y = UiCizim.Yigin(Orientation.Vertical, 2, Array.Empty<UIElement>());
        y.Children.Add(UiCizim.Metin(baslik ?? "", 12.5, true, false, false));
        y.Children.Add(UiCizim.Metin(deger ?? "", 22, false, true, false));
        if (!string.IsNullOrEmpty(alt)) y.Children.Add(UiCizim.Metin(alt, 12, true, false, true));
        if (!string.IsNullOrEmpty(ipucu))
        {
            var i = UiCizim.Metin(ipucu, 11.5, true, false, true);
            i.FontStyle = FontStyles.Italic;
            y.Children.Add(i);
            // The hint appears both as italic text and as the card's tooltip.
            k.ToolTip = ipucu;
        }
        Grid.SetColumn(y, 1);
        g.Children.Add(y);
        k.Child = g;
        // Hover switches the border to the accent key, and the click marks the event handled so
        // that containers such as a Tablo row do not also react.
        if (onTik != null)
        {
            k.Cursor = Cursors.Hand;
            k.MouseEnter += (_, _) => k.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            k.MouseLeave += (_, _) => k.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            k.MouseLeftButtonUp += (_, e) => { e.Handled = true; onTik(); };
        }
        return k;
    }

    /// <summary>Sekme benzeri bölümlü seçici; seçili parça vurgulanır, tıklanınca Iste çalışır.</summary>
    public static UIElement Segment(IEnumerable<(string Metin, bool Secili, Action Iste)> ogeler)
    {
        // Each item becomes a button in a WrapPanel inside a rounded track; the selected one gets
        // the card background, border and accent text, while the others stay transparent with
        // muted text. Styling is fixed at build time: a click runs Iste but does not restyle, so a
        // new choice shows only when the caller rebuilds the segment.
        var kap = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(3),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        kap.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        kap.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var p = new WrapPanel();
        foreach (var (metin, secili, iste) in ogeler ?? Array.Empty<(string, bool, Action)>())
        {
            var b = new Button
            {
                Content = new TextBlock { Text = metin ?? "" },
                Padding = new Thickness(14, 6, 14, 6),
                MinHeight = 30,
                Margin = new Thickness(1),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                FontWeight = secili ? FontWeights.SemiBold : FontWeights.Normal,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Template = UiCizim.DugmeSablonu(8),
            };
            if (secili)
            {
                b.SetResourceReference(Control.BackgroundProperty, "CardBrush");
                b.SetResourceReference(Control.BorderBrushProperty, "LineBrush");
                b.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
            }
            else
            {
                b.Background = Brushes.Transparent;
                b.BorderBrush = Brushes.Transparent;
                b.SetResourceReference(Control.ForegroundProperty, "MutedTextBrush");
            }
            if (iste != null) b.Click += (_, _) => iste();
            p.Children.Add(b);
        }
        kap.Child = p;
        return kap;
    }

    /// <summary>Baş harfli yuvarlak (fotoğraf yoksa kişi simgesi).</summary>
    public static UIElement Avatar(string ad, double boyut = 36, string renk = "ana")
    {
        var (koyu, acik) = Tema.Renk(renk);
        // Splitting on spaces with empty parts removed: one word gives its first letter, several
        // give the first letters of the first and last words ("Ali Veli Can" gives "AC"), and null
        // or blank gives "?".
        var parca = (ad ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string bas = parca.Length == 0 ? "?" : parca.Length == 1 ? parca[0][..1] : parca[0][..1] + parca[^1][..1];
        var t = new TextBlock
        {
            Text = bas.ToUpper(UiCizim.TrKultur),
            FontWeight = FontWeights.SemiBold,
            FontSize = Math.Max(9, boyut * 0.38),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, koyu);
        var k = new Border
        {
            Width = boyut,
            Height = boyut,
            CornerRadius = new CornerRadius(boyut / 2),
            Child = t,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = string.IsNullOrEmpty(ad) ? null : ad,
        };
        k.SetResourceReference(Border.BackgroundProperty, acik);
        return k;
    }
}

/// <summary>Ui'nin iç yardımcıları (Ui'ye konmaz: Ui "using static" ile içe alınıyor).</summary>
internal static class UiCizim
{
    /// <summary>
    /// One shared culture for every uppercasing done by Ui.
    /// </summary>
    internal static readonly CultureInfo TrKultur = Tr.Kultur;

    /// <summary>
    /// Central text factory: wrapping text is never trimmed, non-wrapping text ends in an ellipsis,
    /// and muted text takes its colour by resource reference while other text inherits the
    /// foreground.
    /// </summary>
    internal static TextBlock Metin(string metin, double boyut, bool soluk, bool kalin, bool sar)
    {
        var t = new TextBlock
        {
            Text = metin,
            FontSize = boyut,
            FontWeight = kalin ? FontWeights.Bold : FontWeights.Normal,
            TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = sar ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        if (soluk) t.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        return t;
    }

    /// <summary>Hücre/değer: UIElement olduğu gibi, metin ve diğerleri TextBlock; null → null.</summary>
    internal static UIElement? Oge(object? v, bool sar = false) => v switch
    {
        null => null,
        UIElement e => e,
        string s => Metin(s, 13.5, false, false, sar),
        _ => Metin(Cevir.Metin(v), 13.5, false, false, sar),
    };

    /// <summary>İkon yeri: ikon sanatı çizilmez; renk tonlu sabit boyutlu boş kutu.</summary>
    internal static Border IkonYeri(string? ikon, double boyut, string renk)
    {
        // Only the size and the light key of renk shape the box; the corner radius is a quarter of
        // the size, rounded, so 38 gives 9.5, which rounds to 10.
        var k = new Border { Width = boyut, Height = boyut, CornerRadius = new CornerRadius(Math.Round(boyut / 4)) };
        k.SetResourceReference(Border.BackgroundProperty, Tema.Renk(renk).Acik);
        return k;
    }

    internal static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun, int bosluk, int minGenislik, bool dengeli)
    {
        // The settings are clamped to at least one column and no negative gap or minimum width;
        // null items are skipped.
        var p = new IzgaraPaneli { Sutun = Math.Max(1, sutun), Bosluk = Math.Max(0, bosluk), MinGenislik = Math.Max(0, minGenislik), Dengeli = dengeli };
        foreach (var o in ogeler ?? Array.Empty<UIElement>())
            if (o != null) p.Children.Add(o);
        return p;
    }

    internal static StackPanel Yigin(Orientation yon, double bosluk, IEnumerable<UIElement?> ogeler)
    {
        // Spacing is applied in the panel's own layout passes rather than through margins, so
        // children added later are spaced too.
        var p = new AralikliYigin { Orientation = yon, Aralik = bosluk };
        foreach (var o in ogeler)
            if (o != null) p.Children.Add(o);
        return p;
    }

    // ── düğme şablonları ──

    [ThreadStatic] private static Dictionary<double, ControlTemplate>? _dugme;
    /// <summary>
    /// The caches are per thread because WPF objects belong to the thread that created them;
    /// thread-static fields start null on every thread, hence the lazy ??= initialisation.
    /// </summary>
    [ThreadStatic] private static ControlTemplate? _duz;
    [ThreadStatic] private static Brush? _ortu, _basili;

    /// <summary>
    /// A frozen brush cannot change afterwards, so one instance can be shared by every template
    /// built from it.
    /// </summary>
    private static Brush Donuk(byte a)
    {
        var f = new SolidColorBrush(Color.FromArgb(a, 0, 0, 0));
        f.Freeze();
        return f;
    }

    /// <summary>Yuvarlak köşeli düğme: zemin/kenar/yazı düğmenin kendi fırçalarından; üzerine gelince hafif koyulaşır.</summary>
    internal static ControlTemplate DugmeSablonu(double kose)
    {
        // One template is built per corner radius and reused; later calls with the same kose
        // return the cached instance.
        _dugme ??= new Dictionary<double, ControlTemplate>();
        if (_dugme.TryGetValue(kose, out var hazir)) return hazir;
        _ortu ??= Donuk(0x12);
        _basili ??= Donuk(0x26);
        // The visual tree is a Grid holding the bound background border, a named overlay and the
        // content presenter, in that stacking order, so the overlay darkens the background but
        // stays beneath the content.
        var t = new ControlTemplate(typeof(ButtonBase));
        var kok = new FrameworkElementFactory(typeof(Grid));
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(kose));
        bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        var ortu = new FrameworkElementFactory(typeof(Border), "ortu");
        ortu.SetValue(Border.CornerRadiusProperty, new CornerRadius(kose));
        ortu.SetValue(Border.BackgroundProperty, _ortu);
        // The overlay starts invisible and ignores hit testing, so clicks still reach the button.
        ortu.SetValue(UIElement.OpacityProperty, 0.0);
        ortu.SetValue(UIElement.IsHitTestVisibleProperty, false);
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        kok.AppendChild(bd);
        kok.AppendChild(ortu);
        kok.AppendChild(cp);
        t.VisualTree = kok;
        // Hover shows the lighter overlay, pressing shows it with the darker brush, and a disabled
        // button fades the whole template to 0.45 opacity. The pressed trigger is added after
        // hover so its setters win when both apply.
        var uzerinde = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        uzerinde.Setters.Add(new Setter(UIElement.OpacityProperty, 1.0, "ortu"));
        var basili = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        basili.Setters.Add(new Setter(UIElement.OpacityProperty, 1.0, "ortu"));
        basili.Setters.Add(new Setter(Border.BackgroundProperty, _basili, "ortu"));
        var kapali = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        kapali.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        t.Triggers.Add(uzerinde);
        t.Triggers.Add(basili);
        t.Triggers.Add(kapali);
        _dugme[kose] = t;
        return t;
    }

    /// <summary>Çerçevesiz düğme: yalnızca içerik (bağlantılar için).</summary>
    internal static ControlTemplate DuzSablon()
    {
        // Cached per thread like the rounded template; the transparent Border makes the whole
        // content area clickable.
        if (_duz != null) return _duz;
        var t = new ControlTemplate(typeof(ButtonBase));
        var bd = new FrameworkElementFactory(typeof(Border));
        bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        bd.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        t.VisualTree = bd;
        return _duz = t;
    }

    // ── sayı ve genişlik ──

    internal static GridLength Genislik(string? g)
    {
        // Parses column width text: empty or "*" gives 1*, "Auto" in any case gives Auto, "2*"
        // gives 2*, and "120" gives 120 units. Negative values, a non-positive star or unreadable
        // text fall back to 1*. Numbers use the invariant culture, so "1.5*" needs a dot.
        string s = (g ?? "").Trim();
        if (s.Length == 0 || s == "*") return new GridLength(1, GridUnitType.Star);
        if (s.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
        if (s.EndsWith('*'))
            return double.TryParse(s[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) && y > 0
                ? new GridLength(y, GridUnitType.Star) : new GridLength(1, GridUnitType.Star);
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) && p >= 0
            ? new GridLength(p) : new GridLength(1, GridUnitType.Star);
    }

    // ── paneller ──

    /// <summary>Çocuklar arasında sabit boşluk bırakan StackPanel (sonradan eklenenler dahil).</summary>
    internal sealed class AralikliYigin : StackPanel
    {
        /// <summary>
        /// The gap is placed only between consecutive visible children, never before the first or
        /// after the last.
        /// </summary>
        public double Aralik { get; set; }

        /// <summary>
        /// Measures each child with unlimited length along the stack, adds their lengths plus
        /// Aralik between visible ones, and keeps the largest cross size: three 20-high children
        /// with Aralik 5 report 70.
        /// </summary>
        protected override Size MeasureOverride(Size alan)
        {
            // Mantıksal kaydırmada (CanContentScroll) StackPanel'in kendi düzeni kullanılır.
            if (ScrollOwner != null) return base.MeasureOverride(alan);
            bool dikey = Orientation == Orientation.Vertical;
            var sinir = dikey ? new Size(alan.Width, double.PositiveInfinity) : new Size(double.PositiveInfinity, alan.Height);
            double ana = 0, yan = 0;
            int n = 0;
            foreach (UIElement c in InternalChildren)
            {
                if (c == null) continue;
                // Collapsed children are still measured but are left out of both the total and the
                // gap count.
                c.Measure(sinir);
                if (c.Visibility == Visibility.Collapsed) continue;
                if (n++ > 0) ana += Aralik;
                ana += dikey ? c.DesiredSize.Height : c.DesiredSize.Width;
                yan = Math.Max(yan, dikey ? c.DesiredSize.Width : c.DesiredSize.Height);
            }
            return dikey ? new Size(yan, ana) : new Size(ana, yan);
        }

        protected override Size ArrangeOverride(Size boyut)
        {
            // Under a scroll owner (logical scrolling) both passes defer to StackPanel, so Aralik
            // is not applied there.
            if (ScrollOwner != null) return base.ArrangeOverride(boyut);
            bool dikey = Orientation == Orientation.Vertical;
            double konum = 0;
            int n = 0;
            foreach (UIElement c in InternalChildren)
            {
                if (c == null) continue;
                // Collapsed children get an empty rect and no gap; visible ones get the full cross
                // size and their desired length, so positions match the measure pass.
                if (c.Visibility == Visibility.Collapsed) { c.Arrange(new Rect()); continue; }
                if (n++ > 0) konum += Aralik;
                if (dikey)
                {
                    c.Arrange(new Rect(0, konum, boyut.Width, c.DesiredSize.Height));
                    konum += c.DesiredSize.Height;
                }
                else
                {
                    c.Arrange(new Rect(konum, 0, c.DesiredSize.Width, boyut.Height));
                    konum += c.DesiredSize.Width;
                }
            }
            return boyut;
        }
    }

    /// <summary>
    /// Eşit genişlikte sütunlu ızgara. Genişlik daralınca sütun sayısı MinGenislik'e göre azalır;
    /// Dengeli'de öğeler satırlara eşit dağıtılır (5 öğe, 4 sütun → 3 + 2). Bir satırdakiler aynı yükseklikte.
    /// </summary>
    internal sealed class IzgaraPaneli : Panel
    {
        public int Sutun { get; set; } = 3;
        public double Bosluk { get; set; } = 12;
        public double MinGenislik { get; set; }
        public bool Dengeli { get; set; }

        /// <summary>
        /// Null and collapsed children are left out of both layout passes, so hidden items leave no
        /// empty cell.
        /// </summary>
        private List<UIElement> Gorunen() => InternalChildren.Cast<UIElement>().Where(c => c != null && c.Visibility != Visibility.Collapsed).ToList();

        /// <summary>
        /// Starts from Sutun. With a minimum width, the count is capped at how many minimum-width
        /// cells plus gaps fit, so width 700, MinGenislik 180 and gap 12 give floor(712 / 192) = 3.
        /// Dengeli then keeps the row count but spreads items evenly: 4 columns and 5 items give 2
        /// rows, then 3 columns, for rows of 3 and 2.
        /// </summary>
        private int SutunSayisi(double genislik, int adet)
        {
            int s = Math.Max(1, Sutun);
            if (MinGenislik > 0 && !double.IsInfinity(genislik))
                s = Math.Clamp((int)Math.Floor((genislik + Bosluk) / (MinGenislik + Bosluk)), 1, s);
            if (Dengeli && adet > 0)
            {
                s = Math.Min(s, adet);
                int satir = (adet + s - 1) / s;
                s = (adet + satir - 1) / satir;
            }
            return s;
        }

        protected override Size MeasureOverride(Size alan)
        {
            var ogeler = Gorunen();
            foreach (UIElement c in InternalChildren)
                if (c != null && c.Visibility == Visibility.Collapsed) c.Measure(new Size(0, 0));
            int s = SutunSayisi(alan.Width, ogeler.Count);
            // The cell width is the width left after the gaps, divided by the column count; with
            // infinite width, items measure unbounded and the panel reports the widest item times
            // the column count plus the gaps.
            double hucre = double.IsInfinity(alan.Width) ? double.PositiveInfinity : Math.Max(0, (alan.Width - Bosluk * (s - 1)) / s);
            var satirYukseklik = new List<double>();
            double enGenis = 0;
            for (int i = 0; i < ogeler.Count; i++)
            {
                ogeler[i].Measure(new Size(hucre, double.PositiveInfinity));
                int r = i / s;
                if (satirYukseklik.Count <= r) satirYukseklik.Add(0);
                // Each row's height is its tallest item, so all items in a row line up.
                satirYukseklik[r] = Math.Max(satirYukseklik[r], ogeler[i].DesiredSize.Height);
                enGenis = Math.Max(enGenis, ogeler[i].DesiredSize.Width);
            }
            double yukseklik = satirYukseklik.Sum() + Bosluk * Math.Max(0, satirYukseklik.Count - 1);
            double genislik = double.IsInfinity(alan.Width) ? enGenis * s + Bosluk * (s - 1) : alan.Width;
            return new Size(Math.Max(0, genislik), yukseklik);
        }

        protected override Size ArrangeOverride(Size boyut)
        {
            var ogeler = Gorunen();
            int s = SutunSayisi(boyut.Width, ogeler.Count);
            // Arrange recomputes the column count from the final width, which can differ from the
            // width seen in measure; each row takes the tallest DesiredSize in it, and rows are
            // separated by Bosluk.
            double hucre = Math.Max(0, (boyut.Width - Bosluk * (s - 1)) / s);
            double y = 0;
            for (int bas = 0; bas < ogeler.Count; bas += s)
            {
                var satir = ogeler.Skip(bas).Take(s).ToList();
                double h = satir.Max(o => o.DesiredSize.Height);
                // Item c of a row starts at c × (cell + gap), so with 200-wide cells and a 12 gap
                // the third item starts at 424.
                for (int c = 0; c < satir.Count; c++) satir[c].Arrange(new Rect(c * (hucre + Bosluk), y, hucre, h));
                y += h + Bosluk;
            }
            return boyut;
        }
    }
}
