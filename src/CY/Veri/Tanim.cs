using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CY.Veri;

/// <summary>Sektör tanım dosyası (örn. MinikGunce.json): tablolar, alanlar, roller, sayfa/rapor/pano adları, sektör ayarları.</summary>
public sealed class SektorTanimi
{
    public Dictionary<string, TabloTanimi> Tablolar { get; set; } = new();
    public Dictionary<string, RolTanimi> Roller { get; set; } = new();
    public Dictionary<string, SayfaTanimi> Sayfalar { get; set; } = new();
    public Dictionary<string, SayfaTanimi> Raporlar { get; set; } = new();
    public Dictionary<string, string> Pano { get; set; } = new();
    public List<AyarTanimi> Ayarlar { get; set; } = new();

    public TabloTanimi Tablo(string ad) => Tablolar.TryGetValue(ad, out var t) ? t : throw new Hata("Tanımsız tablo: " + ad);

    /// <summary>Derlemeye gömülü tanım dosyasını okur.</summary>
    public static SektorTanimi Yukle(Assembly derleme, string dosyaAdi)
    {
        string? ad = derleme.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith(dosyaAdi, StringComparison.OrdinalIgnoreCase))
            ?? throw new Hata("Sektör tanım dosyası bulunamadı: " + dosyaAdi);
        using var akis = derleme.GetManifestResourceStream(ad)!;
        var tanim = JsonSerializer.Deserialize<SektorTanimi>(akis, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        }) ?? new SektorTanimi();
        foreach (var (tabloAd, t) in tanim.Tablolar)
        {
            t.Ad = tabloAd;
            foreach (var a in t.Alanlar) a.Tablo = tabloAd;
        }
        return tanim;
    }
}

public sealed class TabloTanimi
{
    [JsonIgnore] public string Ad { get; set; } = "";
    public string Etiket { get; set; } = "";
    /// <summary>Görünüm adı şablonu, örn. "{ad} {soyad}".</summary>
    public string? Gorunum { get; set; }
    /// <summary>Satır (kalem) tablosu, örn. cocuk → cocuk_yakin.</summary>
    public string? Kalem { get; set; }
    /// <summary>Kalem tablosunda ana kayda bağlanan alan, örn. cocuk_id.</summary>
    public string? KalemBag { get; set; }
    /// <summary>Yalnız başka bir tablonun kalem tablosu mu (menüde ayrı gösterilmez).</summary>
    public bool KalemTablosu { get; set; }
    public List<AlanTanimi> Alanlar { get; set; } = new();
    public List<IslemTanimi> Islemler { get; set; } = new();

    public AlanTanimi? Alan(string ad) => Alanlar.FirstOrDefault(a => a.Ad == ad);
    /// <summary>Veritabanında sütunu olan alanlar (sanal alanlar hariç).</summary>
    public IEnumerable<AlanTanimi> Gercek => Alanlar.Where(a => a.Tur != AlanTurleri.Sanal);
}

public static class AlanTurleri
{
    public const string Metin = "metin", Uzun = "uzun", Tam = "tam", Ondalik = "ondalik", Para = "para", Tarih = "tarih",
        Saat = "saat", TarihSaat = "tarihsaat", Bayrak = "bayrak", Secim = "secim", Coklu = "coklu", Ref = "ref",
        Dosya = "dosya", OtoNo = "otono", Sanal = "sanal";

    public static bool Sayisal(string tur) => tur is Tam or Ondalik or Para or Bayrak or Ref;
}

public sealed class AlanTanimi
{
    [JsonIgnore] public string Tablo { get; set; } = "";
    public string Ad { get; set; } = "";
    public string Etiket { get; set; } = "";
    /// <summary>AlanTurleri'nden biri.</summary>
    public string Tur { get; set; } = AlanTurleri.Metin;
    /// <summary>Seçenekler: kod → etiket (sırası korunur).</summary>
    public Dictionary<string, string>? Secenekler { get; set; }
    /// <summary>Seçenek rozet renkleri: kod → renk adı (kirmizi, sari, yesil, mavi, turuncu, mor, gri, ana).</summary>
    public Dictionary<string, string>? Renkler { get; set; }
    /// <summary>ref alanının gösterdiği tablo.</summary>
    public string? RefTablo { get; set; }
    public bool Zorunlu { get; set; }
    public bool Listede { get; set; }
    /// <summary>Kancanın doldurduğu alan: formda salt okunur gösterilir.</summary>
    public bool Otomatik { get; set; }
    /// <summary>Sanal alanın gösterim türü (tam, ondalik, para, metin, bayrak).</summary>
    public string? Bicim { get; set; }
}

public sealed class IslemTanimi
{
    public string Etiket { get; set; } = "";
    /// <summary>Açılacak sayfa (v = tablo, Id = kayıt).</summary>
    public string? Sayfa { get; set; }
    /// <summary>Yazdırılacak belge (d.BelgeYaz adı).</summary>
    public string? Belge { get; set; }
    public string? Ikon { get; set; }
}

/// <summary>Sayfa ya da rapor: menüdeki adı ve dayandığı tablo (menüde yalnız o tabloyu okuyabilene gösterilir).</summary>
public sealed class SayfaTanimi
{
    public string Etiket { get; set; } = "";
    public string? Tablo { get; set; }
}

public sealed class RolTanimi
{
    public string Etiket { get; set; } = "";
    public bool Yonetici { get; set; }
    /// <summary>Okuyabildiği tablolar; "*" hepsi.</summary>
    public List<string> Oku { get; set; } = new();
    /// <summary>Yazabildiği tablolar; "*" hepsi.</summary>
    public List<string> Yaz { get; set; } = new();
}

public sealed class AyarTanimi
{
    public string Anahtar { get; set; } = "";
    public string Etiket { get; set; } = "";
    /// <summary>metin; sayısal ayarlar para, ondalik ya da tam (ayarlar ekranı sayı alanı gösterir, değer kültürden bağımsız saklanır).</summary>
    public string Tur { get; set; } = AlanTurleri.Metin;
    public string? Varsayilan { get; set; }
}
