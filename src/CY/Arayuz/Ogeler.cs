using System.Windows;
using System.Windows.Controls;

namespace CY.Arayuz;

/// <summary>Ui.Tablo'nun bir sütunu. genislik: "Auto", "*", "1.6*" ya da piksel ("34").</summary>
public sealed class TabloSutunu
{
    public TabloSutunu(string baslik, bool sayi = false, string genislik = "*", double minGenislik = 0, bool sarmala = false)
    {
        Baslik = baslik ?? "";
        Sayi = sayi;
        Genislik = string.IsNullOrWhiteSpace(genislik) ? "*" : genislik;
        MinGenislik = minGenislik;
        Sarmala = sarmala;
    }

    public string Baslik { get; }
    /// <summary>Sayı sütunu: başlık ve hücreler sağa yaslanır.</summary>
    public bool Sayi { get; }
    public string Genislik { get; }
    public double MinGenislik { get; }
    /// <summary>Uzun metin kısaltılmaz, satıra sarılır.</summary>
    public bool Sarmala { get; }

    public static implicit operator TabloSutunu(string baslik) => new(baslik);
}

/// <summary>Ui.Secim'in bir seçeneği: kaydedilen değer ve görünen etiket.</summary>
public sealed class SecimOgesi
{
    public SecimOgesi(string deger, string etiket, string? aciklama = null, string? renk = null)
    {
        Deger = deger;
        Etiket = etiket;
        Aciklama = aciklama;
        Renk = renk;
    }

    public string Deger { get; }
    public string Etiket { get; }
    /// <summary>Seçeneğin ipucu metni.</summary>
    public string? Aciklama { get; }
    /// <summary>Seçeneğin yazı rengi (kirmizi, yesil …).</summary>
    public string? Renk { get; }

    public override string ToString() => Etiket;
}

/// <summary>Ui.Form'da bir alanın satırda kapladığı pay.</summary>
public enum AlanGenisligi { UcteBir, Yarim, Dort, Tam }

/// <summary>Ui.OnayKutusu'nun sonucu: değeri bool olan onay kutusu.</summary>
public class OnayAlani : CheckBox
{
    public OnayAlani(string etiket, bool deger = false)
    {
        Content = etiket;
        IsChecked = deger;
        VerticalContentAlignment = VerticalAlignment.Center;
    }

    public bool Deger
    {
        get => IsChecked == true;
        set => IsChecked = value;
    }
}

/// <summary>Bir sayfanın ekran sunucusuna verdiği içerik: gövde, başlık, alt başlık ve başlık satırı düğmeleri.</summary>
public sealed class SayfaIcerigi
{
    public SayfaIcerigi(UIElement icerik, string? baslik = null)
    {
        Icerik = icerik;
        Baslik = baslik;
    }

    public UIElement Icerik { get; }
    public string? Baslik { get; }
    public string? AltBaslik { get; set; }
    public List<UIElement> Aksiyonlar { get; } = new();
}
