using System.Collections;
using System.Globalization;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Ekranlar arası geçiş: kayıt ekranı, yeni kayıt, sayfa, liste. Ekranları açık ana pencere gösterir;
/// ana pencere yokken (testler, başlangıç) çağrılar bir şey yapmaz.
/// </summary>
public static class Gezgin
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Ekranları gösteren ana pencere.</summary>
    internal static AnaPencere? Ana { get; set; }

    /// <summary>Kaydın ekranını açar.</summary>
    public static void Ac(string tablo, long id) => Ana?.Goster(new KayitEkrani(tablo, id, null));

    /// <summary>Yeni kayıt ekranı: tanımın varsayılanları, üstüne verilen değerler (anonim nesne: new { veli_id = 5 }).</summary>
    public static void YeniKayit(string tablo, object? onDegerler)
    {
        var k = new Kayit();
        foreach (var (a, v) in Ozellikler(onDegerler)) k[a] = v;
        Ana?.Goster(new KayitEkrani(tablo, null, k));
    }

    /// <summary>Sektör sayfasını açar; parametreler anonim nesneden okunur (new { sekme = "gelmeyen" }).</summary>
    public static void Sayfa(string ad, object? parametreler) => SayfaAc(ad, Parametreler(parametreler), null);

    /// <summary>Tablonun listesini açar; filtre anonim nesneden koşul olur (new { tur = "ek_ucret" }).</summary>
    public static void Liste(string tablo, object? filtre)
    {
        var k = new Kosul();
        foreach (var (a, v) in Ozellikler(filtre)) k[a] = v;
        Ana?.Goster(new ListeEkrani(tablo, k.Bos ? null : k));
    }

    /// <summary>Sayfa (kayıttan açılırken id ile: v = tablo, Id = kayıt).</summary>
    internal static void SayfaAc(string ad, Dictionary<string, string?> parametreler, long? id)
        => Ana?.Goster(new AnaPencere.SayfaEkrani(false, ad, parametreler, id));

    /// <summary>Nesnenin alan → değer çiftleri: Kayit/Kosul/sözlük olduğu gibi, diğerlerinde açık özellikler.</summary>
    internal static IEnumerable<(string Ad, object? Deger)> Ozellikler(object? o)
    {
        switch (o)
        {
            case null:
                yield break;
            case IEnumerable<KeyValuePair<string, object?>> ciftler:
                foreach (var (a, v) in ciftler) yield return (a, v);
                yield break;
            case IDictionary sozluk:
                foreach (DictionaryEntry e in sozluk) yield return (Convert.ToString(e.Key, Inv) ?? "", e.Value);
                yield break;
        }
        foreach (var p in o.GetType().GetProperties())
            if (p.CanRead && p.GetIndexParameters().Length == 0) yield return (p.Name, p.GetValue(o));
    }

    /// <summary>Anonim nesne → sayfa parametreleri (değerler kültürden bağımsız metin).</summary>
    internal static Dictionary<string, string?> Parametreler(object? o)
        => Ozellikler(o).GroupBy(x => x.Ad).ToDictionary(g => g.Key, g => Convert.ToString(g.Last().Deger, Inv));
}
