using System.IO;
using System.Runtime.CompilerServices;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Programın başlangıcı. --test kayıtlı testleri yürütür (WPF'siz); --ekran &lt;klasör&gt; demo ekranlarının
/// görüntülerini kaydeder; aksi hâlde kurulum/giriş ekranı ve ana pencere açılır.
/// </summary>
public static partial class Baslat
{
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        if (args.Contains("--test")) return TestleriCalistir(sektor, Console.Out);
        return ArayuzuCalistir(sektor, args);
    }

    /// <summary>Kullanıcının veri klasörü (Marka.AsciiAd adıyla).</summary>
    public static string VeriKlasoru(ArayuzSektoru sektor)
    {
        string k = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), sektor.Marka.AsciiAd);
        Directory.CreateDirectory(k);
        return k;
    }

    /// <summary>Sektörün tanımı ve davranışlarıyla uygulamayı açar; yeni veritabanı şemayla ve sektör ayarlarıyla kurulur.</summary>
    public static Uygulama UygulamaAc(ArayuzSektoru sektor, string veritabani, string veriKlasoru)
        => Uygulama.Ac(sektor.GetType().Assembly, sektor.Marka.AsciiAd + ".json", sektor.Davranislar, veritabani, veriKlasoru);

    /// <summary>İlk kurulum: kurum adı ve müdür kullanıcısı; müdür olarak oturum açar.</summary>
    public static void Kurulum(Uygulama app, string firma, string adSoyad, string eposta, string sifre)
    {
        if (firma.Trim().Length == 0) throw new Hata("Kurum adı gerekli.");
        app.Db.Islem(() =>
        {
            app.AyarYaz("firma_adi", firma.Trim());
            app.KullaniciOlustur(adSoyad, eposta, sifre, "mudur");
        });
        app.Giris(eposta, sifre);
    }

    public const string DemoEposta = "mudur@demo.local", DemoSifre = "Demo1234";

    /// <summary>Demo verisini yeni bir veritabanına yükler ve demo müdürüyle oturum açar.</summary>
    public static Uygulama DemoAc(ArayuzSektoru sektor, string veritabani, string veriKlasoru)
    {
        if (veritabani != ":memory:" && File.Exists(veritabani)) File.Delete(veritabani);
        var app = UygulamaAc(sektor, veritabani, veriKlasoru);
        app.Db.Islem(() =>
        {
            app.Davranis.DemoYukleyici?.Invoke(app);
            app.AyarYaz("firma_adi", sektor.DemoFirmaAdi);
            app.KullaniciOlustur("Demo Müdür", DemoEposta, DemoSifre, "mudur");
        });
        app.Giris(DemoEposta, DemoSifre);
        return app;
    }

    /// <summary>Her testi kendi yeni veritabanında yürütür; sonunda "N passed, N failed" yazar, başarısız sayısını döndürür.</summary>
    public static int TestleriCalistir(ArayuzSektoru sektor, TextWriter cikti)
    {
        int gecen = 0, kalan = 0;
        var davranis = new Davranis();
        sektor.Davranislar(davranis);
        var tanim = SektorTanimi.Yukle(sektor.GetType().Assembly, sektor.Marka.AsciiAd + ".json");
        foreach (var (ad, fn) in davranis.Testler)
        {
            string klasor = Path.Combine(Path.GetTempPath(), sektor.Marka.AsciiAd + "-test-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(klasor);
            try
            {
                using var app = new Uygulama(tanim, davranis, ":memory:", klasor);
                fn(app);
                gecen++;
                cikti.WriteLine("PASS  " + ad);
            }
            catch (Exception e)
            {
                kalan++;
                cikti.WriteLine("FAIL  " + ad + ": " + e.Message);
            }
            finally
            {
                try { Directory.Delete(klasor, true); } catch (IOException) { }
            }
        }
        cikti.WriteLine(gecen.ToString(System.Globalization.CultureInfo.InvariantCulture) + " passed, " + kalan.ToString(System.Globalization.CultureInfo.InvariantCulture) + " failed");
        return kalan;
    }

    /// <summary>WPF'li yol ayrı bir yöntemde: --test yolunda WPF türleri yüklenmez.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int ArayuzuCalistir(ArayuzSektoru sektor, string[] args) => Pencereler.Calistir(sektor, args);
}
