using CY.Arayuz;
using CY.Veri;
using MinikGunce;

namespace MinikGunce.Tests;

/// <summary>Uygulamayı Baslat'ın kurduğu gibi açar: MinikGunceSektoru'nun davranışları kayıtlı, yeni bellek içi veritabanı.</summary>
internal static class Ortak
{
    public static Uygulama Yeni() => Baslat.UygulamaAc(new MinikGunceSektoru(), ":memory:", Klasor());

    public static string Klasor()
    {
        string k = Path.Combine(Path.GetTempPath(), "mg-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(k);
        return k;
    }

    /// <summary>Demo yüklü uygulama; her test sınıfı bir kez yükler.</summary>
    public static Uygulama Demo() => Baslat.DemoAc(new MinikGunceSektoru(), ":memory:", Klasor());
}
