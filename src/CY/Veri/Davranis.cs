/*
 * Holds everything sector code registers at startup through the short registration methods, for
 * Uygulama and the screens to read later. Per-table hooks are kept as lists under the table name,
 * so several registrations for one table all run in registration order. Pages, reports, documents,
 * dashboards, operation names, operation conditions and the demo loader each have one slot per
 * key, and a later registration replaces an earlier one. Readers never get null: a table with no
 * hooks yields an empty list. Uygulama chains the before-save hooks, runs the after-save hooks
 * once the rows are written, brackets deletes with the delete hooks and applies computed fields to
 * every record it reads.
 */
using CY.Belge;

namespace CY.Veri;

/// <summary>Sektör kodunun kaydettiği davranışlar: kancalar, sanal alanlar, renkler, sayfalar, raporlar, belgeler, testler.</summary>
public sealed class Davranis
{
    /// <summary>
    /// Creates and stores the list the first time a table registers something.
    /// </summary>
    private static List<T> Liste<T>(Dictionary<string, List<T>> d, string tablo) => d.TryGetValue(tablo, out var l) ? l : d[tablo] = new();
    /// <summary>
    /// Returns a shared empty array without inserting, so reading for an unknown table does not add
    /// entries.
    /// </summary>
    private static IReadOnlyList<T> Oku<T>(Dictionary<string, List<T>> d, string tablo) => d.TryGetValue(tablo, out var l) ? l : Array.Empty<T>();

    private readonly Dictionary<string, List<(string Alan, Func<Uygulama, object?> Fn)>> _varsayilan = new();
    private readonly Dictionary<string, List<(string Alan, Func<Kayit, Uygulama, object?> Fn)>> _sanal = new();
    /// <summary>
    /// Each before-save hook gets the new record, the stored record (null on insert), the app and
    /// the copied item rows. It returns the record the next hook receives.
    /// </summary>
    private readonly Dictionary<string, List<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>>> _once = new();
    private readonly Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>>> _sonra = new();
    private readonly Dictionary<string, List<Action<Kayit, Uygulama>>> _silOnce = new(), _silSonra = new();
    private readonly Dictionary<string, List<Func<Kayit, Uygulama, string?>>> _renk = new();
    private readonly Dictionary<string, List<Func<Kayit, Uygulama, object?>>> _detay = new();
    private readonly Dictionary<string, List<Func<Uygulama, Kosul?>>> _listeKosul = new();
    /// <summary>
    /// One condition per table and operation number. A second registration overwrites the first.
    /// </summary>
    private readonly Dictionary<(string, int), Func<Kayit, Uygulama, bool>> _islemKosulu = new();

    public void Varsayilan(string tablo, string alan, Func<Uygulama, object?> f) => Liste(_varsayilan, tablo).Add((alan, f));
    public void Sanal(string tablo, string alan, Func<Kayit, Uygulama, object?> f) => Liste(_sanal, tablo).Add((alan, f));
    public void KaydetOnce(string tablo, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> f) => Liste(_once, tablo).Add(f);
    public void KaydetSonra(string tablo, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> f) => Liste(_sonra, tablo).Add(f);
    public void SilOnce(string tablo, Action<Kayit, Uygulama> f) => Liste(_silOnce, tablo).Add(f);
    public void SilSonra(string tablo, Action<Kayit, Uygulama> f) => Liste(_silSonra, tablo).Add(f);
    public void SatirRengi(string tablo, Func<Kayit, Uygulama, string?> f) => Liste(_renk, tablo).Add(f);
    public void DetayEk(string tablo, Func<Kayit, Uygulama, object?> f) => Liste(_detay, tablo).Add(f);
    public void ListeKosul(string tablo, Func<Uygulama, Kosul?> f) => Liste(_listeKosul, tablo).Add(f);
    public void IslemKosulu(string tablo, int islemNo, Func<Kayit, Uygulama, bool> f) => _islemKosulu[(tablo, islemNo)] = f;
    /// <summary>
    /// Panolar is sorted, so dashboards enumerate by ascending sira whatever the registration
    /// order.
    /// </summary>
    public void PanoOzel(int sira, Func<Uygulama, object?> f) => Panolar[sira] = f;
    public void Rapor(string ad, Func<Uygulama, SayfaBaglami, object?> f) => Raporlar[ad] = f;
    public void BelgeYaz(string ad, Action<BelgeYazici, Kayit, Uygulama> f) => Belgeler[ad] = f;
    public void Sayfa(string ad, Func<Uygulama, SayfaBaglami, object?> f) => Sayfalar[ad] = f;
    public void IslemAdi(string kod, string ad) => IslemAdlari[kod] = ad;
    /// <summary>
    /// Only one loader is kept. Calling Demo again replaces it.
    /// </summary>
    public void Demo(Action<Uygulama> f) => DemoYukleyici = f;
    public void Test(string ad, Action<Uygulama> f) => Testler.Add((ad, f));

    // — okuyanlar: Uygulama ve ekranlar —
    public SortedDictionary<int, Func<Uygulama, object?>> Panolar { get; } = new();
    /// <summary>
    /// Reports and pages share one delegate shape and are looked up by name. A repeated name
    /// overwrites the earlier one.
    /// </summary>
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> Raporlar { get; } = new();
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> Belgeler { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> Sayfalar { get; } = new();
    public Dictionary<string, string> IslemAdlari { get; } = new();
    /// <summary>
    /// Stays null when no demo loader was registered. Only Demo can set it.
    /// </summary>
    public Action<Uygulama>? DemoYukleyici { get; private set; }
    /// <summary>
    /// Keeps registration order and allows repeated names.
    /// </summary>
    public List<(string Ad, Action<Uygulama> Fn)> Testler { get; } = new();

    public IReadOnlyList<(string Alan, Func<Uygulama, object?> Fn)> Varsayilanlar(string tablo) => Oku(_varsayilan, tablo);
    public IReadOnlyList<(string Alan, Func<Kayit, Uygulama, object?> Fn)> Sanallar(string tablo) => Oku(_sanal, tablo);
    public IReadOnlyList<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>> Onceler(string tablo) => Oku(_once, tablo);
    public IReadOnlyList<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>> Sonralar(string tablo) => Oku(_sonra, tablo);
    public IReadOnlyList<Action<Kayit, Uygulama>> SilOnceler(string tablo) => Oku(_silOnce, tablo);
    public IReadOnlyList<Action<Kayit, Uygulama>> SilSonralar(string tablo) => Oku(_silSonra, tablo);
    public IReadOnlyList<Func<Kayit, Uygulama, object?>> Detaylar(string tablo) => Oku(_detay, tablo);

    /// <summary>Satırın renk adı (ilk null olmayan) ya da null.</summary>
    public string? Renk(string tablo, Kayit k, Uygulama app) => Oku(_renk, tablo).Select(f => f(k, app)).FirstOrDefault(r => r != null);

    /// <summary>Liste ekranının ek koşulu (ListeKosul'ların birleşimi).</summary>
    public Kosul ListeKosulu(string tablo, Uygulama app) => Oku(_listeKosul, tablo).Select(f => f(app)).Where(k => k != null).Aggregate(new Kosul(), (a, b) => a + b!);

    /// <summary>Kayıt işlemi (tanımdaki sırayla islemNo) bu kayıtta sunulur mu.</summary>
    public bool IslemUygun(string tablo, int islemNo, Kayit k, Uygulama app) => !_islemKosulu.TryGetValue((tablo, islemNo), out var f) || f(k, app);
}
