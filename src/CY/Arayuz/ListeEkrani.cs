/*
 * Builds the list page for one table by choosing columns and merging the optional filter, the
 * typed search and the behaviour's list condition into one query. It fetches the newest rows up to
 * a cap and draws them as a clickable table with per-row colours. Searching, clearing or removing
 * the filter only changes the instance fields and asks the main window to redraw, so Ciz rebuilds
 * everything from those fields each time. Users allowed to write get a new-record button whose
 * defaults come from the filter's plain equalities.
 */
using System.Windows;
using System.Windows.Input;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Bir tablonun listesi: tanımın liste sütunları (sanallar dahil), satır renkleri, arama kutusu, ListeKosul,
/// Gezgin.Liste'nin süzgeci, Yeni düğmesi; satıra tıklanınca kayıt ekranı. En çok 500 satır.
/// </summary>
internal sealed class ListeEkrani : AnaPencere.Ekran
{
    /// <summary>
    /// Row cap for one page; Ciz asks for one row more than this to tell whether more records
    /// exist.
    /// </summary>
    private const int Sinir = 500;
    private readonly string _tablo;
    private Kosul? _suzgec;
    /// <summary>
    /// Trimmed search text; empty means no search condition is added.
    /// </summary>
    private string _arama = "";

    public ListeEkrani(string tablo, Kosul? suzgec)
    {
        _tablo = tablo;
        _suzgec = suzgec;
    }

    public override string Anahtar => "t:" + _tablo;
    public override string Baslik(Uygulama app) => app.Tanim.Tablo(_tablo).Etiket;
    /// <summary>
    /// Any change in the same table marks this screen as affected, whatever the record id.
    /// </summary>
    public override bool Ilgili(string tablo, long id) => tablo == _tablo;

    /// <summary>
    /// A virtual field counts as numeric by its Bicim, so a virtual shown as Para gets the same
    /// numeric column treatment as a real Para field.
    /// </summary>
    private static bool Sayisal(AlanTanimi a)
        => (a.Tur == AlanTurleri.Sanal ? a.Bicim : a.Tur) is AlanTurleri.Tam or AlanTurleri.Ondalik or AlanTurleri.Para;

    public override object? Ciz(Uygulama app)
    {
        var t = app.Tanim.Tablo(_tablo);
        var sutunlar = t.Alanlar.Where(a => a.Listede).ToList();
        // With no field marked Listede, the first six fields that are neither Uzun nor Dosya are
        // shown instead.
        if (sutunlar.Count == 0) sutunlar = t.Alanlar.Where(a => a.Tur is not (AlanTurleri.Uzun or AlanTurleri.Dosya)).Take(6).ToList();
        // Search uses the first Metin field, preferring the visible columns and then any field of
        // the table; with none, no search box is drawn.
        var aramaAlani = sutunlar.Concat(t.Alanlar).FirstOrDefault(a => a.Tur == AlanTurleri.Metin);

        // Sınıf kısıtı (ListeKosul) en son eklenir: süzgeç ya da arama onu ezemez.
        var kosul = _suzgec ?? new Kosul();
        // The search condition key is the field name plus " ara", so searching "ali" in field "ad"
        // adds key "ad ara" with value "ali".
        if (_arama.Length > 0 && aramaAlani != null) kosul += new Kosul { [aramaAlani.Ad + " ara"] = _arama };
        kosul += app.Davranis.ListeKosulu(_tablo, app);
        // Asks for 501 rows, newest id first; if 501 come back, the last is dropped and fazla is
        // set, so 500 rows are shown with a subtitle saying there are more.
        var kayitlar = app.Listele(_tablo, kosul, "`id` DESC", Sinir + 1);
        bool fazla = kayitlar.Count > Sinir;
        if (fazla) kayitlar.RemoveAt(Sinir);

        var satirlar = kayitlar.Select(k => sutunlar.Select(a => Hucre(app, a, k[a.Ad])).ToArray()).ToList();
        // A colour rule that throws for one row gives that row no colour instead of breaking the
        // whole list.
        var renkler = kayitlar.Select(k =>
        {
            try { return app.Davranis.Renk(_tablo, k, app); }
            catch (Exception) { return null; }
        }).ToList();
        // Row clicks index into kayitlar, which stays aligned with satirlar and renkler because
        // all three come from the same list in the same order.
        var tablo = Ui.Tablo(
            sutunlar.Select((a, i) => new TabloSutunu(a.Etiket.Length > 0 ? a.Etiket : a.Ad, Sayisal(a), i == 0 ? "1.6*" : "*", 90)),
            satirlar, null, i => Gezgin.Ac(_tablo, kayitlar[i].Id),
            _arama.Length > 0 || _suzgec != null ? "Aramaya uyan kayıt yok." : "Henüz kayıt yok.", false, i => renkler[i], true);

        var ust = Ui.Yatay(10);
        if (aramaAlani != null)
        {
            var ara = Ui.Metin(null, _arama, (aramaAlani.Etiket.Length > 0 ? aramaAlani.Etiket : aramaAlani.Ad) + " içinde ara…");
            ara.Width = 320;
            // The search runs only on Enter or the button, never per keystroke.
            void Ara()
            {
                _arama = ara.Deger.Trim();
                Gezgin.Ana?.Ciz();
            }
            ara.Kutu.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) Ara();
            };
            ust.Children.Add(ara);
            ust.Children.Add(Ui.Buton("Ara", "ikincil", "ara", Ara));
            if (_arama.Length > 0) ust.Children.Add(Ui.Buton("Temizle", "hayalet", null, () => { _arama = ""; Gezgin.Ana?.Ciz(); }));
        }
        if (_suzgec != null)
        {
            // A key "field" reads "Label: value"; a key "field rest" reads "Label rest value",
            // with the label taken from the table definition when it has one.
            string Tanim(KeyValuePair<string, object?> x)
            {
                string alan = x.Key.Split(' ')[0];
                string etiket = t.Alan(alan) is { Etiket.Length: > 0 } a ? a.Etiket : alan;
                return etiket + (x.Key.Contains(' ') ? " " + x.Key[(alan.Length + 1)..] + " " : ": ") + app.Goster(_tablo, alan, x.Value);
            }
            ust.Children.Add(Ui.Rozet("Süzgeç · " + string.Join(", ", _suzgec.Select(Tanim)), "mavi"));
            ust.Children.Add(Ui.Buton("Süzgeci kaldır", "hayalet", null, () => { _suzgec = null; Gezgin.Ana?.Ciz(); }));
        }

        var s = new SayfaIcerigi(Ui.Dikey(14, ust, Ui.Kart(tablo)), t.Etiket)
        {
            AltBaslik = fazla ? $"{Sinir}'den çok kayıt; en yeni {Sinir} kayıt gösteriliyor, aramayla daraltın." : kayitlar.Count + " kayıt",
        };
        if (app.Kimlik.Izin(_tablo, "yaz"))
        {
            // Süzgeçteki eşitlikler yeni kaydın ön değerleri olur (örn. tür = ek ücret).
            var on = new Kayit();
            // Only keys without a space and values that are neither null nor a non-string
            // collection are copied, so operator conditions and list values never become defaults.
            foreach (var x in _suzgec ?? new Kosul())
                if (!x.Key.Contains(' ') && x.Value is not (null or System.Collections.IEnumerable and not string)) on[x.Key] = x.Value;
            s.Aksiyonlar.Add(Ui.Buton("Yeni kayıt", "ana", "ekle", () => Gezgin.YeniKayit(_tablo, on)));
        }
        return s;
    }

    /// <summary>Liste hücresi: seçim rozet, diğerleri app.Goster metni.</summary>
    private object? Hucre(Uygulama app, AlanTanimi a, object? v)
    {
        // Selection fields become a badge; other values become display text, and empty text yields
        // null so the cell stays blank.
        if (a.Tur == AlanTurleri.Secim) return Ui.SecimRozeti(app, _tablo, a.Ad, v);
        string s = app.Goster(_tablo, a.Ad, v);
        return s.Length > 0 ? s : null;
    }
}
