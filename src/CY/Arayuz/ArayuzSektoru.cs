using CY.Veri;

namespace CY.Arayuz;

/// <summary>Ürünün kimliği: ad, renk, sürüm, giriş ekranı maddeleri ("ikon|metin").</summary>
public sealed class Marka
{
    public string Ad { get; set; } = "";
    /// <summary>Dosya ve klasör adı (veri klasörü, tanım dosyası &lt;AsciiAd&gt;.json).</summary>
    public string AsciiAd { get; set; } = "";
    public string UrunKodu { get; set; } = "";
    public string Sektor { get; set; } = "";
    public string Slogan { get; set; } = "";
    public string Renk { get; set; } = "#2563eb";
    public string Ikon { get; set; } = "";
    public string Surum { get; set; } = "";
    public string[] GirisMaddeleri { get; set; } = Array.Empty<string>();
}

/// <summary>--ekran için bir ekran görüntüsü: hedef "s:sayfa" (parametre anonim nesne) ya da "v:tablo" (parametre kayıt id).</summary>
public sealed class EkranSenaryosu
{
    public EkranSenaryosu(string ad, string hedef, object? parametre)
    {
        Ad = ad;
        Hedef = hedef;
        Parametre = parametre;
    }

    public string Ad { get; }
    public string Hedef { get; }
    public object? Parametre { get; }
}

/// <summary>Bir sektörün çerçeveye verdiği her şey: marka, davranışlar, ekran senaryoları.</summary>
public abstract class ArayuzSektoru
{
    public abstract Marka Marka { get; }
    public virtual string GirisBasligi => Marka.Slogan;
    public virtual string FirmaEtiketi => "Firma";
    public virtual string FirmaOrnegi => "";
    public virtual string DemoFirmaAdi => "Demo";
    public virtual void Davranislar(Davranis d) { }
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => Array.Empty<EkranSenaryosu>();
}
