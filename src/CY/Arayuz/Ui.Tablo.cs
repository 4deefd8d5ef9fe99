/*
 * Builds tables, grids, definition lists and form rows from plain WPF Grid layouts. Tablo turns
 * column definitions and row arrays into one Grid. Each logical row adds a RowDefinition and a
 * full-width background through Zemin, then one bordered cell per non-null value through Hucre,
 * with both sharing the satirNo counter, so the header, empty message, body rows and total row are
 * numbered in that order. Hover colouring and the row click are wired on every piece of a row.
 * With yatayKaydir the grid is wrapped in a ScrollViewer that enforces a minimum width and passes
 * mouse-wheel input upward. Form packs fields into rows of 12 shares.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace CY.Arayuz;

public static partial class Ui
{
    /// <summary>
    /// Tablo. Hücreler metin, UIElement ya da null (boş hücre). onSatir: satıra tıklanınca satırın sırasıyla çağrılır
    /// (hücredeki düğme/bağlantı tıklamaları satıra geçmez). altSatir: kalın toplam satırı. bosMetin: satır yokken görünür.
    /// zebra: satırlar dönüşümlü zeminli. satirRengi: satır sırası → renk adı (kirmizi, sari …) ya da null, satırın zeminini boyar.
    /// yatayKaydir: sütunlar en az genişliklerine sığmazsa tablo yatay kaydırılır.
    /// </summary>
    public static UIElement Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<object?[]> satirlar, object?[]? altSatir = null,
        Action<int>? onSatir = null, string? bosMetin = null, bool zebra = false, Func<int, string?>? satirRengi = null, bool yatayKaydir = false)
    {
        // Null columns are dropped, and an empty list gets one untitled column, so n is never zero
        // and the column spans stay valid.
        var sut = (sutunlar ?? Array.Empty<TabloSutunu>()).Where(s => s != null).ToList();
        if (sut.Count == 0) sut.Add(new TabloSutunu(""));
        int n = sut.Count;
        var g = new Grid();
        foreach (var s in sut)
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = UiCizim.Genislik(s.Genislik), MinWidth = Math.Max(0, s.MinGenislik) });

        int satirNo = 0;
        // Zemin must run before the cells of its row: it adds the RowDefinition for the current
        // satirNo and inserts the background first, so cells added afterwards draw above it.
        // Callers advance satirNo themselves.
        Border Zemin(string? firca, Thickness kenar)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var z = new Border { BorderThickness = kenar, Background = Brushes.Transparent };
            if (firca != null) z.SetResourceReference(Border.BackgroundProperty, firca);
            z.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            Grid.SetRow(z, satirNo);
            Grid.SetColumnSpan(z, n);
            g.Children.Add(z);
            return z;
        }
        // Only elements still at Stretch are realigned, so alignment set by the caller survives;
        // number columns right-align both the element and a TextBlock's text.
        FrameworkElement Hucre(UIElement oge, int sutun, bool baslik)
        {
            var s = sut[sutun];
            if (oge is FrameworkElement fe)
            {
                if (fe.HorizontalAlignment == HorizontalAlignment.Stretch)
                    fe.HorizontalAlignment = s.Sayi ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                if (fe.VerticalAlignment == VerticalAlignment.Stretch) fe.VerticalAlignment = VerticalAlignment.Center;
                if (fe is TextBlock t && s.Sayi) t.TextAlignment = TextAlignment.Right;
            }
            // The transparent background makes the whole padded cell respond to hover and clicks,
            // not only the text.
            var h = new Border
            {
                Padding = baslik ? new Thickness(10, 6, 10, 6) : new Thickness(10, 8, 10, 8),
                Background = Brushes.Transparent,
                Child = oge,
            };
            Grid.SetRow(h, satirNo);
            Grid.SetColumn(h, sutun);
            g.Children.Add(h);
            return h;
        }
        // Bold and the tooltip apply only to TextBlocks built here from non-UIElement values,
        // never to a caller's element. The tooltip is added above 40 characters in a non-wrapping
        // column, where the text may be cut off with an ellipsis.
        UIElement? Deger(object? v, int sutun, bool kalin)
        {
            var o = UiCizim.Oge(v, sut[sutun].Sarmala);
            if (o is TextBlock t && v is not UIElement)
            {
                if (kalin) t.FontWeight = FontWeights.Bold;
                if (!sut[sutun].Sarmala && t.Text.Length > 40) t.ToolTip = t.Text;
            }
            return o;
        }

        // başlık (hiçbir sütunun başlığı yoksa çizilmez)
        if (sut.Any(s => s.Baslik.Length > 0))
        {
            // The header row gets only a bottom line; columns with an empty title leave their
            // header cell empty.
            Zemin(null, new Thickness(0, 0, 0, 1));
            for (int c = 0; c < n; c++)
            {
                if (sut[c].Baslik.Length == 0) continue;
                var t = UiCizim.Metin(sut[c].Baslik, 12.5, true, false, false);
                t.FontWeight = FontWeights.SemiBold;
                Hucre(t, c, true);
            }
            satirNo++;
        }

        // satırlar
        // Satırın sırası verilen listedeki sırasıdır (null satır atlanır ama sırayı kaydırmaz).
        var liste = (satirlar ?? Array.Empty<object?[]>()).Select((r, sira) => (Hucreler: r, Sira: sira)).Where(x => x.Hucreler != null).ToList();
        // With no rows, one spanning message row is added; the default text is used when bosMetin
        // is null or empty.
        if (liste.Count == 0)
        {
            Zemin(null, new Thickness(0, 0, 0, 1));
            var bos = UiCizim.Metin(string.IsNullOrEmpty(bosMetin) ? "Kayıt bulunamadı." : bosMetin, 13.5, true, false, true);
            bos.TextAlignment = TextAlignment.Center;
            var h = new Border { Padding = new Thickness(10, 18, 10, 18), Child = bos };
            Grid.SetRow(h, satirNo);
            Grid.SetColumnSpan(h, n);
            g.Children.Add(h);
            satirNo++;
        }
        for (int i = 0; i < liste.Count; i++)
        {
            // Sira is the index in the original sequence, taken before null rows were filtered
            // out: for rows [a, null, b], b is drawn second, but satirRengi and onSatir receive 2.
            string? renk = satirRengi?.Invoke(liste[i].Sira);
            // A satirRengi colour wins over zebra striping; zebra uses i, the position among drawn
            // rows, so skipped null rows do not break the alternation.
            string? firca = renk != null ? Tema.Renk(renk).Acik : zebra && i % 2 == 1 ? "CardAltBrush" : null;
            var zemin = Zemin(firca, new Thickness(0, 0, 0, 1));
            // Collects the background and every cell so hover and click handlers can go on each;
            // clicks in gaps between cells land on the background.
            var parcalar = new List<FrameworkElement> { zemin };
            var r = liste[i].Hucreler;
            // Values beyond the column count are ignored, short rows leave the trailing columns
            // empty, and null values produce no cell.
            for (int c = 0; c < Math.Min(n, r.Length); c++)
            {
                var o = Deger(r[c], c, false);
                if (o != null) parcalar.Add(Hucre(o, c, false));
            }
            if (onSatir != null)
            {
                // Copied into a local so each row's handlers keep their own index; the shared loop
                // variable i would have moved on by the time a click arrives.
                int sira = liste[i].Sira;
                // After hover the row returns to its own brush, or to transparent when it has
                // none.
                void Boya(bool uzerinde)
                {
                    if (uzerinde) zemin.SetResourceReference(Border.BackgroundProperty, "HoverBrush");
                    else if (firca != null) zemin.SetResourceReference(Border.BackgroundProperty, firca);
                    else zemin.Background = Brushes.Transparent;
                }
                foreach (var p in parcalar)
                {
                    p.Cursor = Cursors.Hand;
                    p.MouseEnter += (_, _) => Boya(true);
                    p.MouseLeave += (_, _) => Boya(false);
                    // A button or link inside a cell marks the mouse-up as handled, so the check
                    // keeps that click from also choosing the row; marking it handled here means
                    // outer handlers do not react to the row click.
                    p.MouseLeftButtonUp += (_, e) =>
                    {
                        if (e.Handled) return;
                        e.Handled = true;
                        onSatir(sira);
                    };
                }
            }
            satirNo++;
        }

        // alt (toplam) satırı
        if (altSatir != null)
        {
            // The total row uses the alternate card brush and a top line instead of a bottom one,
            // and its values are bold.
            Zemin("CardAltBrush", new Thickness(0, 1, 0, 0));
            for (int c = 0; c < Math.Min(n, altSatir.Length); c++)
            {
                var o = Deger(altSatir[c], c, true);
                if (o != null) Hucre(o, c, false);
            }
            satirNo++;
        }

        // Without horizontal scrolling, the bare grid is returned and sizes to its container.
        if (!yatayKaydir) return g;

        // Yatay kaydırma: tablo görünür genişliği doldurur, ama sütunların en az genişliğinin altına inmez.
        double enAz = 0;
        // The minimum width adds up fixed column widths, the larger of MinGenislik and 90 for star
        // columns, and for Auto columns the widest single-column child measured at unlimited size.
        // For example, columns 120, * and Auto with a widest cell of 60 give 120 + 90 + 60 = 270.
        for (int c = 0; c < n; c++)
        {
            var w = g.ColumnDefinitions[c].Width;
            if (w.IsAbsolute) enAz += w.Value;
            else if (w.IsStar) enAz += Math.Max(sut[c].MinGenislik, 90);
            else
            {
                double enGenis = 0;
                foreach (UIElement e in g.Children)
                {
                    // Spanning elements such as row backgrounds and the empty message are skipped
                    // so they do not widen an Auto column.
                    if (Grid.GetColumn(e) != c || Grid.GetColumnSpan(e) != 1) continue;
                    e.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    enGenis = Math.Max(enGenis, e.DesiredSize.Width);
                }
                enAz += enGenis;
            }
        }
        g.MinWidth = enAz;
        var sv = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = g,
        };
        // Binding Width to the viewport makes the grid fill the visible area, while MinWidth stops
        // it from shrinking below enAz; below that width the scroll bar appears.
        g.SetBinding(FrameworkElement.WidthProperty, new Binding(nameof(ScrollViewer.ViewportWidth)) { Source = sv });
        // İç kaydırıcı tekerleği yutmasın: sayfa dikey kaydırılmaya devam etsin.
        sv.PreviewMouseWheel += (_, e) =>
        {
            // The wheel event is handled here so the ScrollViewer does not consume it, and a fresh
            // MouseWheel event is raised on the visual parent so an outer scroller still scrolls
            // the page.
            if (e.Handled) return;
            e.Handled = true;
            if (VisualTreeHelper.GetParent(sv) is UIElement ust)
                ust.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent, Source = sv });
        };
        return sv;
    }

    /// <summary>Eşit sütunlu ızgara (kartlar, istatistikler). minGenislik verilirse dar ekranda sütun sayısı azalır.</summary>
    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun, int bosluk = 12, int minGenislik = 0)
        => UiCizim.Izgara(ogeler, sutun, bosluk, minGenislik, false);

    /// <summary>Öğeleri satırlara eşit dağıtan ızgara (5 öğe, 4 sütun → 3 + 2).</summary>
    public static UIElement DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun = 4, int bosluk = 12, int minGenislik = 180)
        => UiCizim.Izgara(ogeler, sutun, bosluk, minGenislik, true);

    /// <summary>Etiket → değer listesi; sutun kadar çift yan yana. Değer metin ya da UIElement; null değer "—".</summary>
    public static UIElement TanimListesi(IEnumerable<KeyValuePair<string, object>> satirlar, int sutun = 1)
    {
        // There is at least one pair, and each pair is an Auto label column plus a star value
        // column, so sutun 2 gives four columns.
        int s = Math.Max(1, sutun);
        var g = new Grid();
        for (int c = 0; c < s; c++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        int i = 0;
        foreach (var kv in satirlar ?? Array.Empty<KeyValuePair<string, object>>())
        {
            // Item i goes to row i / s and label column (i % s) * 2, so with two pairs item 3
            // lands in row 1, columns 2 and 3. A RowDefinition is added whenever an item starts a
            // new row.
            int r = i / s, c = i % s * 2;
            if (c == 0) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var etiket = UiCizim.Metin(kv.Key ?? "", 13, true, false, true);
            // Labels after the first pair get a 24-unit left gap that separates the pairs.
            etiket.Margin = new Thickness(c == 0 ? 0 : 24, 4, 16, 4);
            etiket.MaxWidth = 260;
            etiket.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(etiket, r);
            Grid.SetColumn(etiket, c);
            g.Children.Add(etiket);
            object? v = kv.Value;
            // Null values and empty strings both show "—"; other values go through Oge with
            // wrapping on.
            var deger = UiCizim.Oge(v is string str && str.Length == 0 ? "—" : v, true) ?? UiCizim.Metin("—", 13.5, true, false, false);
            if (deger is FrameworkElement fe)
            {
                // Margin and alignment are filled in only where the element still has its
                // defaults, so caller settings win.
                if (fe.Margin == default) fe.Margin = new Thickness(0, 4, 0, 4);
                if (fe.HorizontalAlignment == HorizontalAlignment.Stretch) fe.HorizontalAlignment = HorizontalAlignment.Left;
                if (fe.VerticalAlignment == VerticalAlignment.Stretch) fe.VerticalAlignment = VerticalAlignment.Center;
            }
            Grid.SetRow(deger, r);
            Grid.SetColumn(deger, c + 1);
            g.Children.Add(deger);
            i++;
        }
        return g;
    }

    /// <summary>
    /// Form: alanları satırlara dizer; her alan genişliği kadar pay alır (Dort ¼, UcteBir ⅓, Yarim ½, Tam satır).
    /// Sığmayan alan yeni satıra geçer.
    /// </summary>
    public static UIElement Form(params (UIElement Alan, AlanGenisligi Genislik)[] alanlar)
    {
        // A row holds 12 shares: Dort takes 3, UcteBir 4, Yarim 6, and anything else the full 12.
        const int Tam = 12;
        const double Bosluk = 14;
        var govde = UiCizim.Yigin(Orientation.Vertical, 12, Array.Empty<UIElement>());
        var satir = new List<(UIElement Alan, int Pay)>();
        // Bitir turns the pending fields into one Grid row: star columns weighted by share,
        // separated by fixed 14-unit gap columns, plus a filler column when the shares add up to
        // less than 12 so that a half field stays half width. Yarim + Dort gives 6*, 14, 3*, 14,
        // 3*.
        void Bitir()
        {
            if (satir.Count == 0) return;
            var g = new Grid();
            int toplam = 0;
            for (int i = 0; i < satir.Count; i++)
            {
                if (i > 0) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Bosluk) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(satir[i].Pay, GridUnitType.Star) });
                toplam += satir[i].Pay;
                // Fields align to the bottom so the inputs line up even when only some of them
                // have labels.
                var kap = new Border { Child = satir[i].Alan, VerticalAlignment = VerticalAlignment.Bottom };
                Grid.SetColumn(kap, g.ColumnDefinitions.Count - 1);
                g.Children.Add(kap);
            }
            if (toplam < Tam)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Bosluk) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Tam - toplam, GridUnitType.Star) });
            }
            govde.Children.Add(g);
            satir.Clear();
        }
        int dolu = 0;
        foreach (var (alan, genislik) in alanlar ?? Array.Empty<(UIElement, AlanGenisligi)>())
        {
            if (alan == null) continue;
            int pay = genislik switch { AlanGenisligi.Dort => 3, AlanGenisligi.UcteBir => 4, AlanGenisligi.Yarim => 6, _ => Tam };
            // A field that would push the row past 12 closes the current row first, so Yarim,
            // Yarim, Dort gives rows of 6+6 and 3.
            if (dolu + pay > Tam) { Bitir(); dolu = 0; }
            satir.Add((alan, pay));
            dolu += pay;
        }
        // Flushes the last partial row; null fields are skipped without taking any space.
        Bitir();
        return govde;
    }
}
