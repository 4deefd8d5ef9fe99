using CY.Veri;

namespace CY.Arayuz;

public static class ArayuzUzantilari
{
    /// <summary>Sayfa parametresini yazar; zincirleme için bağlamı döndürür (…Parametre("sinif", id).Yenile()).</summary>
    public static SayfaBaglami Parametre(this SayfaBaglami b, string ad, string deger)
    {
        b.Parametreler[ad] = deger;
        return b;
    }
}
