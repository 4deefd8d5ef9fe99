/*
 * Builds the screen for one row of a table. It takes the record by id, or for a new record takes
 * the behaviour defaults and puts the given initial values over them. It then lays out one
 * Duzenleyici per field, an optional grid of line rows, and the operation, delete and save buttons
 * plus detail cards, and returns all of it as a SayfaIcerigi. Each Duzenleyici pairs a WPF element
 * with a function that reads its value back. Kaydet calls those functions inside
 * KayitIslemleri.Dene, so a Hata thrown while parsing aborts the save and becomes a notification.
 * The refler dictionary is shared by the form and the line grid, so each reference table is listed
 * once per drawing.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Kayıt ekranı: her alan türü için düzenleyici, kalem satırları (düzenlenebilir tablo), Kaydet / Sil, tanımın
/// kayıt işlemleri (sayfa ya da belge; IslemKosulu'nun izin verdikleri) ve DetayEk bölümleri.
/// </summary>
internal sealed class KayitEkrani : AnaPencere.Ekran
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly string _tablo;
    private readonly long? _id;
    /// <summary>
    /// Initial values for a new record; Ciz reads them only when _id is null, after the defaults,
    /// so they win on the same key.
    /// </summary>
    private readonly Kayit? _ilk;

    /// <param name="id">null: yeni kayıt (varsayılanlar, üstüne ilk değerler).</param>
    public KayitEkrani(string tablo, long? id, Kayit? ilk)
    {
        _tablo = tablo;
        _id = id;
        _ilk = ilk;
    }

    /// <summary>
    /// Depends only on the table, so a new-record screen and any record screen of that table yield
    /// the same key.
    /// </summary>
    public override string Anahtar => "t:" + _tablo;
    public override string Baslik(Uygulama app) => app.Tanim.Tablo(_tablo).Etiket;
    /// <summary>
    /// A new-record screen never matches. id 0 matches every record of the table, as with
    /// KayitIslemleri.Duyur(tablo): a screen for record 7 of table x matches (x, 0) and (x, 7) but
    /// not (x, 8).
    /// </summary>
    public override bool Ilgili(string tablo, long id) => _id != null && tablo == _tablo && (id == 0 || id == _id);

    /// <summary>Formda salt okunur: otomatik numara, sanal alan ve kancanın doldurduğu (Otomatik) alanlar.</summary>
    private static bool Salt(AlanTanimi a) => a.Otomatik || a.Tur is AlanTurleri.OtoNo or AlanTurleri.Sanal;

    public override object? Ciz(Uygulama app)
    {
        var t = app.Tanim.Tablo(_tablo);
        // Read permission is checked before the record is loaded, so a forbidden user gets only
        // the warning page.
        if (!app.Kimlik.Izin(_tablo, "oku")) return new SayfaIcerigi(Ui.Uyari("Rolünüz " + t.Etiket + " kayıtlarını görmeye izin vermiyor.", "uyari"), t.Etiket);
        Kayit k;
        if (_id is long id)
        {
            // The record is fetched again on every drawing, so a redraw after another screen's
            // change shows current data.
            var bulunan = app.Bul(_tablo, id);
            if (bulunan == null) return new SayfaIcerigi(Ui.Bos("Kayıt bulunamadı; silinmiş olabilir.", "ara"), t.Etiket);
            k = bulunan;
        }
        else
        {
            k = new Kayit();
            // Default functions run at draw time with app. The _ilk loop then overwrites: default
            // veli_id 1 with _ilk veli_id 5 gives 5.
            foreach (var (alan, f) in app.Davranis.Varsayilanlar(_tablo)) k[alan] = f(app);
            foreach (var (alan, v) in _ilk ?? new Kayit()) k[alan] = v;
        }
        // Without write permission every editor is read-only, and no save, delete or row
        // add/remove is offered.
        bool yaz = app.Kimlik.Izin(_tablo, "yaz");
        // Reference options cached per referenced table name and shared with the line grid's
        // editors.
        var refler = new Dictionary<string, List<SecimOgesi>>();

        var alanlar = new List<(AlanTanimi A, Duzenleyici D)>();
        // Virtual fields are shown only for existing records.
        foreach (var a in t.Alanlar.Where(a => a.Tur != AlanTurleri.Sanal || _id != null))
            alanlar.Add((a, Duzenleyici.Olustur(app, _tablo, a, k[a.Ad], !yaz || Salt(a), true, refler, _id == null)));
        var govde = Ui.Dikey(16);
        if (!yaz) govde.Children.Add(Ui.Uyari("Bu kaydı yalnızca görüntüleyebilirsiniz.", "bilgi"));
        // Wide editors take a full form row, all others a third.
        govde.Children.Add(Ui.Kart(Ui.Form(alanlar.Select(x => ((UIElement)x.D.Oge, x.D.Genis ? AlanGenisligi.Tam : AlanGenisligi.UcteBir)).ToArray())));

        // Stays returning null unless the user can write and the table has lines, so Kaydet then
        // passes null rather than a row list to app.Kaydet.
        Func<List<Kayit>?> kalemler = () => null;
        // With write permission the line grid is shown even when the line table itself is not
        // readable.
        if (t.Kalem != null && (yaz || app.Kimlik.Izin(t.Kalem, "oku")))
        {
            var (kart, oku) = KalemTablosu(app, t, _id is long i ? app.Kalemler(_tablo, i) : new List<Kayit>(), yaz, refler);
            govde.Children.Add(kart);
            if (yaz) kalemler = oku;
        }

        var aksiyonlar = new List<UIElement>();
        if (_id is long rid)
        {
            // The index i, not the operation object, identifies the operation to IslemUygun, so
            // the order of t.Islemler matters. A condition that throws hides the button.
            for (int i = 0; i < t.Islemler.Count; i++)
            {
                var islem = t.Islemler[i];
                bool uygun;
                try { uygun = app.Davranis.IslemUygun(_tablo, i, k, app); }
                catch (Exception) { uygun = false; }
                if (!uygun) continue;
                // When both are set, Sayfa wins over Belge. The page gets v = this table's name
                // and the record id.
                if (islem.Sayfa is { Length: > 0 } sayfa)
                    aksiyonlar.Add(Ui.Buton(islem.Etiket, "ikincil", islem.Ikon, () => Gezgin.SayfaAc(sayfa, new() { ["v"] = _tablo }, rid)));
                else if (islem.Belge is { Length: > 0 } belge)
                    aksiyonlar.Add(Ui.Buton(islem.Etiket, "ikincil", islem.Ikon, () => KayitIslemleri.Dene(app, () => Ileti.Baglanti(BelgeYazici.Yaz(app, belge, k)))));
            }
            // Delete exists only for saved records and writers.
            if (yaz) aksiyonlar.Add(Ui.Buton("Sil", "tehlike", "sil", () => Sil(app, rid)));

            foreach (var f in app.Davranis.Detaylar(_tablo))
            {
                object? ek;
                // A failing detail function yields an error card; results that are not a
                // UIElement, null included, add nothing.
                try { ek = f(k, app); }
                catch (Exception e) { ek = Ui.Uyari(AnaPencere.HataMetni(e), "hata"); }
                if (ek is UIElement u) govde.Children.Add(Ui.Kart(u));
            }
        }
        if (yaz)
        {
            void Kaydet()
            {
                long? yeniId = _id;
                // Dene catches only Hata, so a field parser's Hata (see SaatCoz) or one from
                // app.Kaydet leaves tamam false and the screen untouched. kalemler() runs inside
                // the same call, so line-row parse errors are caught the same way.
                bool tamam = KayitIslemleri.Dene(app, () =>
                {
                    var y = new Kayit();
                    foreach (var (a, d) in alanlar)
                    {
                        if (!d.Salt) y[a.Ad] = d.Oku();
                        // Yeni kayıtta salt okunur alanların verilen/varsayılan değerleri de gider.
                        else if (_id == null && a.Tur != AlanTurleri.Sanal && k[a.Ad] != null) y[a.Ad] = k[a.Ad];
                    }
                    // For a new record _id is null and the returned id is taken as the record's
                    // id.
                    yeniId = app.Kaydet(_tablo, y, _id, kalemler());
                });
                // Nothing is reopened when the save failed or yielded no id.
                if (!tamam || yeniId is not long kid) return;
                app.Bildir("basari", t.Etiket + " kaydedildi.");
                // Reopens the saved record as a fresh screen, so a new record turns into its edit
                // screen.
                Gezgin.Ana?.Goster(new KayitEkrani(_tablo, kid, null), false);
            }
            aksiyonlar.Add(Ui.Buton("Kaydet", "ana", "kaydet", Kaydet));
        }

        // Title is the display name for a saved record, otherwise "Yeni kayıt". For record 42 the
        // subtitle reads "Etiket · #42".
        var s = new SayfaIcerigi(govde, _id is long n ? app.GorunumAdi(_tablo, n) : "Yeni kayıt")
        {
            AltBaslik = t.Etiket + (_id is long m ? " · #" + m.ToString(Inv) : ""),
        };
        s.Aksiyonlar.AddRange(aksiyonlar);
        return s;
    }

    private void Sil(Uygulama app, long id)
    {
        string ad = app.GorunumAdi(_tablo, id);
        // The dialog's default answer is No, so only an explicit Yes deletes.
        if (MessageBox.Show("“" + ad + "” silinsin mi? Bu işlem geri alınamaz.", "Kaydı sil",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        if (!KayitIslemleri.Dene(app, () => app.Sil(_tablo, id))) return;
        app.Bildir("basari", "“" + ad + "” silindi.");
        // After deleting, the unfiltered list of the table is shown.
        Gezgin.Ana?.Goster(new ListeEkrani(_tablo, null), false);
    }

    /// <summary>Kalem satırları: her satırda aynı düzenleyiciler, Satır ekle / kaldır; ana kayda bağlanan sütun gizli.</summary>
    private (UIElement Kart, Func<List<Kayit>?> Oku) KalemTablosu(Uygulama app, TabloTanimi t, List<Kayit> mevcut, bool yaz, Dictionary<string, List<SecimOgesi>> refler)
    {
        var kt = app.Tanim.Tablo(t.Kalem!);
        // The column linking a row to its parent is left out; it comes with each row's original
        // record instead.
        var alanlar = kt.Alanlar.Where(a => a.Ad != t.KalemBag && (a.Tur != AlanTurleri.Sanal || _id != null)).ToList();
        // Asil is the row's original record, Ed its editors, Izgara its grid; the grid's identity
        // is what removal matches on.
        var satirlar = new List<(Kayit Asil, List<(AlanTanimi A, Duzenleyici D)> Ed, Grid Izgara)>();
        var liste = Ui.Dikey(6);

        // Her satır ayrı ızgara; sütunlar yalnız yıldız genişlikli olduğundan satırlar hizalı kalır.
        Grid Izgara(IEnumerable<UIElement> hucreler)
        {
            var g = new Grid();
            // Star widths per type: Bayrak 0.6, numeric and time 0.8, Ref and Uzun 1.6, others
            // 1.1. For Ref, Tam and Metin the columns split the free width 1.6 : 0.8 : 1.1.
            foreach (var a in alanlar)
                g.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(a.Tur switch
                    {
                        AlanTurleri.Bayrak => 0.6, AlanTurleri.Tam or AlanTurleri.Ondalik or AlanTurleri.Para or AlanTurleri.Saat => 0.8,
                        AlanTurleri.Ref or AlanTurleri.Uzun => 1.6, _ => 1.1,
                    }, GridUnitType.Star),
                });
            // Extra 48 px column for the remove button, or 0 when read-only, so header and rows
            // keep the same column set.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(yaz ? 48 : 0) });
            int c = 0;
            // Cells fill columns left to right; the header row leaves the last column empty.
            foreach (var h in hucreler)
            {
                if (h is FrameworkElement f) f.Margin = new Thickness(0, 0, 6, 0);
                Grid.SetColumn(h, c++);
                g.Children.Add(h);
            }
            return g;
        }
        // Header row of field labels, built with the same column layout as the data rows.
        liste.Children.Add(Izgara(alanlar.Select(a =>
        {
            var b = Ui.Yazi(a.Etiket.Length > 0 ? a.Etiket : a.Ad, true, 12.5, true);
            b.ToolTip = b.Text;
            return (UIElement)b;
        })));
        void Ekle(Kayit asil)
        {
            // A row without an id is treated as new, so its automatic fields show "Kayıtta
            // verilir".
            var ed = alanlar.Select(a => (a, Duzenleyici.Olustur(app, kt.Ad, a, asil[a.Ad], !yaz || Salt(a), false, refler, !asil.Var("id")))).ToList();
            var hucreler = ed.Select(x => (UIElement)x.Item2.Oge).ToList();
            // g is captured before assignment; the remove click can only run after the grid is
            // built, when g is set.
            Grid? g = null;
            if (yaz) hucreler.Add(Ui.Buton("✕", "hayalet", "sil", () =>
            {
                // Dropping the row from satirlar keeps Oku from returning it.
                satirlar.RemoveAll(s => s.Izgara == g);
                liste.Children.Remove(g);
            }, "Satırı kaldır"));
            g = Izgara(hucreler);
            satirlar.Add((asil, ed, g));
            liste.Children.Add(g);
        }
        foreach (var k in mevcut) Ekle(k);

        // Each row starts from asil.Kopya() and only editable fields are overwritten, so hidden
        // and read-only columns keep the row's original values.
        List<Kayit>? Oku()
        {
            var sonuc = new List<Kayit>();
            foreach (var (asil, ed, _) in satirlar)
            {
                var y = asil.Kopya();
                foreach (var (a, d) in ed.Where(x => !x.D.Salt)) y[a.Ad] = d.Oku();
                // Hiçbir şey yazılmamış yeni satır atlanır.
                if (y.Id == 0 && ed.Where(x => !x.D.Salt).All(x => Cevir.Bos(y[x.A.Ad]))) continue;
                sonuc.Add(y);
            }
            return sonuc;
        }

        // Defaults apply to a new row too. A Hata from them only warns, and the row is still added
        // with whatever was set.
        UIElement? ekle = yaz ? Ui.Buton("Satır ekle", "ikincil", "ekle", () =>
        {
            var y = new Kayit();
            try
            {
                foreach (var (alan, f) in app.Davranis.Varsayilanlar(kt.Ad)) y[alan] = f(app);
            }
            catch (Hata h) { app.Bildir("uyari", h.Message); }
            Ekle(y);
        }) : null;
        // The "Satır yok." message is used only when there are no rows and nothing can be added.
        UIElement icerik = mevcut.Count == 0 && !yaz ? Ui.Bos("Satır yok.") : liste;
        return (Ui.Kart(icerik, kt.Etiket.Length > 0 ? kt.Etiket : kt.Ad, ekle), Oku);
    }

    // ═══════════════════ alan düzenleyicileri ═══════════════════

    /// <summary>Bir alanın düzenleyicisi: öğe (etiketli ya da tablo hücresi) ve girilen değeri okuyan işlev.</summary>
    internal sealed class Duzenleyici
    {
        private Duzenleyici(FrameworkElement oge, Func<object?> oku, bool salt, bool genis)
        {
            Oge = oge;
            Oku = oku;
            Salt = salt;
            Genis = genis;
        }

        public FrameworkElement Oge { get; }
        public Func<object?> Oku { get; }
        public bool Salt { get; }
        /// <summary>Formda tam satır kaplar (uzun metin, çoklu seçim, dosya).</summary>
        public bool Genis { get; }

        /// <param name="etiketli">true: formdaki etiketli alan; false: kalem tablosu hücresi.</param>
        /// <param name="yeni">Kayıt henüz yok (otomatik alanlar "kayıtta verilir" gösterir).</param>
        public static Duzenleyici Olustur(Uygulama app, string tablo, AlanTanimi a, object? v, bool salt, bool etiketli, Dictionary<string, List<SecimOgesi>> refler, bool yeni)
        {
            string ad = a.Etiket.Length > 0 ? a.Etiket : a.Ad;
            // The required marker appears only on editable fields; cells in the line grid get no
            // label at all.
            string? etiket = etiketli ? ad + (a.Zorunlu && !salt ? " *" : "") : null;
            // Only form fields can be wide; grid cells never are.
            bool genis = etiketli && a.Tur is AlanTurleri.Uzun or AlanTurleri.Coklu or AlanTurleri.Dosya;
            Duzenleyici Yap(FrameworkElement oge, Func<object?> oku) => new(oge, oku, salt, genis);

            // File fields come before the read-only check, so they keep their own view, where Aç
            // stays and Seç/Kaldır are hidden.
            if (a.Tur == AlanTurleri.Dosya) return Yap(Dosya(app, etiket, v, salt, out var dosya), () => dosya());
            // Read-only editors hand back the value they were given, unchanged.
            if (salt) return Yap(Etiketli(etiket, SaltKutu(app, tablo, a, v, yeni)), () => v);
            string metin = Cevir.Metin(v);
            switch (a.Tur)
            {
                case AlanTurleri.Secim:
                {
                    var s = Ui.Secim(etiket, (a.Secenekler ?? new()).Select(x => new SecimOgesi(x.Key, x.Value, null, a.Renkler?.GetValueOrDefault(x.Key))), null, "—");
                    // A stored code missing from the options gets its own item, so saving does not
                    // drop it.
                    if (metin.Length > 0 && a.Secenekler?.ContainsKey(metin) != true) s.Kutu.Items.Add(new ComboBoxItem { Content = metin, Tag = metin });
                    s.SeciliDeger = metin;
                    return Yap(s, () => s.SeciliDeger);
                }
                case AlanTurleri.Ref:
                {
                    var secenekler = RefSecenekleri(app, a.RefTablo ?? "", refler);
                    // The reference is shown and read back as an invariant integer string.
                    string kod = metin.Length > 0 ? Cevir.Tam(v).ToString(Inv) : "";
                    // A referenced record outside the listed options, such as one beyond the
                    // newest 1000, is appended with its display name.
                    if (kod.Length > 0 && secenekler.All(x => x.Deger != kod))
                        secenekler = secenekler.Append(new SecimOgesi(kod, app.GorunumAdi(a.RefTablo ?? "", Cevir.Tam(v)))).ToList();
                    var s = Ui.Secim(etiket, secenekler, kod, "—");
                    // No selection, or text that is not an integer, reads as null.
                    return Yap(s, () => long.TryParse(s.SeciliDeger, NumberStyles.Integer, Inv, out var id) ? (object)id : null);
                }
                case AlanTurleri.Bayrak:
                {
                    // Checked when Cevir.Bos says the value is non-empty; read back as 1L or 0L.
                    var o = Ui.OnayKutusu(etiket ?? "", !Cevir.Bos(v));
                    o.MinHeight = 34;
                    o.VerticalContentAlignment = VerticalAlignment.Center;
                    return Yap(o, () => o.Deger ? 1L : 0L);
                }
                case AlanTurleri.Tam or AlanTurleri.Ondalik or AlanTurleri.Para:
                {
                    bool tam = a.Tur == AlanTurleri.Tam, para = a.Tur == AlanTurleri.Para;
                    // Decimal places are 0 for Tam, 2 for Para, 4 for Ondalik. The ₺ sign is shown
                    // only in the form.
                    var n = Ui.Sayi(etiket, metin.Length > 0 ? Cevir.Ondalik(v) : null, tam ? 0 : para ? 2 : 4, para && etiketli ? "₺" : null, false, null, null, null, null);
                    if (a.Tur == AlanTurleri.Ondalik) n.SabitBasamak = false;
                    // Tam is returned as long, with the (long) cast dropping any fraction; an
                    // empty box reads as null.
                    return Yap(n, () => n.Deger is decimal d ? tam ? (object)(long)d : d : null);
                }
                case AlanTurleri.Tarih:
                {
                    var d = Ui.Tarih(etiket, Cevir.Tarih(v));
                    // Dates are read back as yyyy-MM-dd text.
                    return Yap(d, () => d.Deger?.ToString("yyyy-MM-dd", Inv));
                }
                case AlanTurleri.Saat:
                {
                    // A stored "08:30:00" is shown as "08:30". Text whose third character is not
                    // ':' is shown as is.
                    var m = Ui.Metin(etiket, metin.Length >= 5 && metin[2] == ':' ? metin[..5] : metin, "SS:dd");
                    return Yap(m, () => SaatCoz(m.Deger, ad));
                }
                case AlanTurleri.TarihSaat:
                {
                    // Parsable values are shown as dd.MM.yyyy HH:mm; anything else is shown raw
                    // for the user to correct.
                    var m = Ui.Metin(etiket, Cevir.Tarih(metin) is DateTime ts ? ts.ToString("dd.MM.yyyy HH:mm", Inv) : metin, "gg.aa.yyyy SS:dd");
                    return Yap(m, () => TarihSaatCoz(m.Deger, ad));
                }
                case AlanTurleri.Coklu:
                {
                    // Stored as comma-separated codes: "a, b" gives ["a","b"]. Unknown codes get a
                    // checkbox labelled with the code itself.
                    var secili = metin.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                    var kutular = (a.Secenekler ?? new()).Select(x => (x.Key, x.Value))
                        .Concat(secili.Where(x => a.Secenekler?.ContainsKey(x) != true).Select(x => (x, x)))
                        .Select(x => (Kod: x.Item1, Kutu: Ui.OnayKutusu(x.Item2, secili.Contains(x.Item1)))).ToList();
                    var p = new WrapPanel();
                    foreach (var x in kutular)
                    {
                        x.Kutu.Margin = new Thickness(0, 4, 16, 4);
                        p.Children.Add(x.Kutu);
                    }
                    // Checked codes are joined in checkbox order; none checked reads as null
                    // rather than "".
                    return Yap(Etiketli(etiket, p), () => string.Join(",", kutular.Where(x => x.Kutu.Deger).Select(x => x.Kod)) is { Length: > 0 } j ? j : null);
                }
                case AlanTurleri.Uzun:
                {
                    var m = Ui.Metin(etiket, metin);
                    m.Kutu.AcceptsReturn = true;
                    m.Kutu.TextWrapping = TextWrapping.Wrap;
                    m.Kutu.MinHeight = etiketli ? 76 : 34;
                    m.Kutu.VerticalContentAlignment = VerticalAlignment.Top;
                    // Only trailing whitespace is cut, so leading indentation in long text
                    // survives; the default case trims both ends.
                    return Yap(m, () => m.Deger.TrimEnd());
                }
                default:
                {
                    var m = Ui.Metin(etiket, metin);
                    return Yap(m, () => m.Deger.Trim());
                }
            }
        }

        private static FrameworkElement Etiketli(string? etiket, FrameworkElement ic)
        {
            if (etiket == null) return ic;
            var t = Ui.Yazi(etiket, true, 12.5);
            t.FontWeight = FontWeights.SemiBold;
            return Ui.Dikey(5, t, ic);
        }

        /// <summary>Salt okunur değer: app.Goster metni (seçim rozet olarak) gri bir kutuda.</summary>
        private static FrameworkElement SaltKutu(Uygulama app, string tablo, AlanTanimi a, object? v, bool yeni)
        {
            UIElement ic;
            string s = app.Goster(tablo, a.Ad, v);
            if (a.Tur == AlanTurleri.Secim && s.Length > 0) ic = Ui.SecimRozeti(app, tablo, a.Ad, v);
            else
            {
                // Kancanın ürettiği metinler (örn. teslim PIN'i) tabloyu yazamayana maskeli görünür.
                if (a.Otomatik && a.Tur == AlanTurleri.Metin && s.Length > 0) s = app.KvkkMetin(tablo, a.Ad, s);
                bool bos = s.Length == 0;
                // "Kayıtta verilir" is shown only on a new record for automatic or auto-number
                // fields; other empty values show a dash.
                ic = Ui.Yazi(bos ? (yeni && (a.Otomatik || a.Tur == AlanTurleri.OtoNo) ? "Kayıtta verilir" : "—") : s, bos, 13.5, false, true);
            }
            var k = new Border { Child = ic, Padding = new Thickness(9, 7, 9, 7), MinHeight = 34, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1) };
            k.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
            k.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            return k;
        }

        /// <summary>Bağlı tablonun kayıtları (görünüm adıyla, ada göre sıralı); kullanici için kullanıcı tablosu.</summary>
        private static List<SecimOgesi> RefSecenekleri(Uygulama app, string refTablo, Dictionary<string, List<SecimOgesi>> onbellek)
        {
            // A reference table is listed at most once per drawing.
            if (onbellek.TryGetValue(refTablo, out var l)) return l;
            // The user table is read with a direct query of id and ad_soyad. Other tables take the
            // 1000 highest ids with their display names.
            var ciftler = refTablo == "kullanici"
                ? app.Db.Satirlar("SELECT `id`, `ad_soyad` FROM `kullanici`").Select(r => (r.Id, Ad: r.Metin("ad_soyad")))
                : app.Listele(refTablo, null, "`id` DESC", 1000).Select(r => (r.Id, Ad: app.GorunumAdi(refTablo, r.Id)));
            // Options are sorted by name with the Turkish culture, ignoring case.
            return onbellek[refTablo] = ciftler.OrderBy(x => x.Ad, StringComparer.Create(UiCizim.TrKultur, true))
                .Select(x => new SecimOgesi(x.Id.ToString(Inv), x.Ad)).ToList();
        }

        private static string? SaatCoz(string metin, string ad)
        {
            string s = metin.Trim();
            if (s.Length == 0) return null;
            // Accepts ':' or '.' and one or two hour digits but exactly two minute digits. "8.30"
            // gives "08:30"; "8.5" and "24:00" throw.
            var m = Regex.Match(s, @"^(\d{1,2})[:.](\d{2})$");
            if (m.Success && int.Parse(m.Groups[1].Value, Inv) is int sa and < 24 && int.Parse(m.Groups[2].Value, Inv) is int dk and < 60)
                return sa.ToString("00", Inv) + ":" + dk.ToString("00", Inv);
            // The Hata carries the field label so the save notification names the field.
            throw new Hata(ad + ": saati SS:dd biçiminde yazın (örn. 08:30).");
        }

        private static string? TarihSaatCoz(string metin, string ad)
        {
            string s = metin.Trim();
            if (s.Length == 0) return null;
            // Anything Cevir.Tarih accepts is stored as yyyy-MM-dd HH:mm:ss; empty text stores
            // null.
            if (Cevir.Tarih(s) is DateTime d) return d.ToString("yyyy-MM-dd HH:mm:ss", Inv);
            throw new Hata(ad + ": tarih ve saati gg.aa.yyyy SS:dd biçiminde yazın (örn. 05.03.2025 14:30).");
        }

        /// <summary>Dosya alanı: veri klasörüne kopyalanan dosyanın adı; resimse önizlemesi. Seç / Aç / Kaldır.</summary>
        private static FrameworkElement Dosya(Uygulama app, string? etiket, object? v, bool salt, out Func<object?> oku)
        {
            // deger is the editor's state: the current stored file name, which the buttons change
            // and oku returns.
            string? deger = Cevir.Metin(v) is { Length: > 0 } d ? d : null;
            var resim = new Image { MaxHeight = 140, MaxWidth = 240, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
            var yazi = Ui.Yazi("", true, 12.5);
            yazi.VerticalAlignment = VerticalAlignment.Center;
            var satir = Ui.Yatay(8, yazi);
            Button? ac = null;
            void Guncelle()
            {
                // The name is resolved to a path on every update. A name that no longer resolves
                // shows "(dosya bulunamadı)" and hides Aç.
                string? yol = app.DosyaYolu(deger);
                yazi.Text = deger == null ? "Dosya yok" : yol ?? deger + " (dosya bulunamadı)";
                // A preview is made only for image extensions; other files show just the path.
                resim.Source = yol != null && Path.GetExtension(yol).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif" or ".tif" or ".tiff" ? Yukle(yol) : null;
                resim.Visibility = resim.Source == null ? Visibility.Collapsed : Visibility.Visible;
                if (ac != null) ac.Visibility = yol == null ? Visibility.Collapsed : Visibility.Visible;
            }
            ac = Ui.Buton("Aç", "hayalet", null, () =>
            {
                if (app.DosyaYolu(deger) is { } yol) Ileti.Baglanti(yol);
            });
            satir.Children.Add(ac);
            if (!salt)
            {
                satir.Children.Add(Ui.Buton("Dosya seç…", "ikincil", "dosya", () =>
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Resimler|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Tüm dosyalar|*.*" };
                    if (dlg.ShowDialog() != true) return;
                    // If adding fails, deger keeps its previous value and the view is refreshed
                    // unchanged.
                    try { deger = app.DosyaEkle(dlg.FileName); }
                    catch (Exception e) { app.Bildir("hata", "Dosya eklenemedi: " + e.Message); }
                    Guncelle();
                }));
                // Removing only clears the stored name; the copied file is not touched here.
                satir.Children.Add(Ui.Buton("Kaldır", "hayalet", null, () => { deger = null; Guncelle(); }));
            }
            // First update runs after ac is assigned, so the Aç button's visibility is set from
            // the start.
            Guncelle();
            oku = () => deger;
            return Etiketli(etiket, Ui.Dikey(8, resim, satir));
        }

        private static BitmapImage? Yukle(string yol)
        {
            try
            {
                var b = new BitmapImage();
                b.BeginInit();
                // OnLoad reads the whole file during EndInit, so the image does not hold the file
                // open afterwards.
                b.CacheOption = BitmapCacheOption.OnLoad;
                // Decoding at 280 px, twice the 140 px display height, keeps memory small for
                // large photos.
                b.DecodePixelHeight = 280;
                b.UriSource = new Uri(yol);
                b.EndInit();
                // Frozen so the image is read-only and usable from any thread. Any load failure
                // yields null, meaning no preview.
                b.Freeze();
                return b;
            }
            catch (Exception) { return null; }
        }
    }
}
