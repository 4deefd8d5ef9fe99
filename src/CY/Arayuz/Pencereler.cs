/*
 * Runs the WPF side of the program. Calistir applies the theme and then either renders demo
 * screenshots and exits, or opens the database in the data folder and shows a setup or login
 * window. Because the application only shuts down explicitly, every path that ends the session
 * must itself dispose the open Uygulama and call Shutdown. The login window hands the opened
 * Uygulama, which may be a freshly built demo, to a callback that creates the main window; logging
 * out loops back to a new login window on that same Uygulama.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Programın WPF yolu: uygulama, veri klasörü, ilk kurulum ya da giriş ekranı (ikisinde de demo), ana pencere;
/// --ekran &lt;klasör&gt; demo ekranlarının görüntülerini kaydeder.
/// </summary>
public static class Pencereler
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        // Closing the login window to open the main one must not end the process, so shutdown is
        // left to the explicit calls below.
        var wpf = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Tema.Uygula(wpf.Resources, sektor.Marka.Renk);
        int e = Array.IndexOf(args, "--ekran");
        // The screenshot path returns before the exception handler and message loop are set up;
        // with no argument after --ekran the folder "ekranlar" is used.
        if (e >= 0) return Ekranlar(sektor, e + 1 < args.Length ? args[e + 1] : "ekranlar");

        // Unhandled UI exceptions are shown and marked handled so the program keeps running; Hata
        // appears as a warning, anything else as an error.
        wpf.DispatcherUnhandledException += (_, h) =>
        {
            MessageBox.Show(AnaPencere.HataMetni(h.Exception), sektor.Marka.Ad, MessageBoxButton.OK,
                h.Exception is Hata ? MessageBoxImage.Warning : MessageBoxImage.Error);
            h.Handled = true;
        };
        string klasor = Baslat.VeriKlasoru(sektor);
        Uygulama app;
        try
        {
            app = Baslat.UygulamaAc(sektor, Path.Combine(klasor, "veri.db"), klasor);
        }
        catch (Exception h)
        {
            MessageBox.Show("Veritabanı açılamadı: " + h.Message, sektor.Marka.Ad, MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1, without ever starting the message loop.
            return 1;
        }
        // Giriş penceresi; ana pencere "Oturumu kapat" ile kapanınca aynı veritabanında (demoda demo.db) yeniden açılır.
        void GirisAc(Uygulama acik, bool demoda)
        {
            // The callback's Uygulama can differ from acik when the user opened the demo, and the
            // demo flag travels with it.
            var giris = GirisPenceresi(sektor, acik, klasor, demoda, (acilan, demo) =>
            {
                var ana = new AnaPencere(sektor, acilan);
                ana.Closed += (_, _) =>
                {
                    // Logging out clears the current user and reopens login on the same Uygulama,
                    // so a demo session returns to the demo login.
                    if (ana.OturumKapatildi)
                    {
                        acilan.Kimlik.Kullanici = null;
                        GirisAc(acilan, demo);
                        return;
                    }
                    // Any other close of the main window ends the program, disposing the database
                    // first.
                    acilan.Dispose();
                    wpf.Shutdown(0);
                };
                wpf.MainWindow = ana;
                ana.Show();
            });
            giris.Closed += (_, _) =>
            {
                // A successful login sets MainWindow to the main window before this window closes,
                // so only closing without logging in disposes and shuts down; this also avoids
                // disposing twice after the demo path already disposed the old Uygulama.
                if (wpf.MainWindow is AnaPencere) return;
                acik.Dispose();
                wpf.Shutdown(0);
            };
            wpf.MainWindow = giris;
            giris.Show();
        }
        GirisAc(app, false);
        // Blocks until Shutdown is called and returns its exit code.
        return wpf.Run();
    }

    // ═══════════════════ kurulum ve giriş ═══════════════════

    /// <summary>Solda marka, sağda ilk kurulum (kullanıcı yoksa) ya da giriş formu ve demo seçeneği (demodayken yok).</summary>
    /// <param name="acildi">Oturum açılan uygulama ve demo mu.</param>
    private static Window GirisPenceresi(ArayuzSektoru sektor, Uygulama app, string klasor, bool demoda, Action<Uygulama, bool> acildi)
    {
        var m = sektor.Marka;
        var w = new Window
        {
            Title = m.Ad, Width = 1040, Height = 680, MinWidth = 820, MinHeight = 600,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        w.SetResourceReference(Control.BackgroundProperty, "BackgroundBrush");

        TextBlock Beyaz(string metin, double boyut, FontWeight kalinlik, double saydamlik = 1) => new()
        {
            Text = metin, FontSize = boyut, FontWeight = kalinlik, TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.White, Opacity = saydamlik,
        };
        // sol: marka
        var sol = new StackPanel { Margin = new Thickness(48, 52, 44, 24) };
        sol.Children.Add(Beyaz(m.Ad, 32, FontWeights.Bold));
        sol.Children.Add(Beyaz(m.Slogan, 14, FontWeights.Normal, 0.85));
        var baslik = Beyaz(sektor.GirisBasligi, 21, FontWeights.SemiBold);
        baslik.Margin = new Thickness(0, 40, 0, 20);
        sol.Children.Add(baslik);
        foreach (var madde in m.GirisMaddeleri)
        {
            // A rounded square of white at alpha 0x33 marks each bullet on the accent background.
            var yer = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(7), Background = new SolidColorBrush(Color.FromArgb(0x33, 0xff, 0xff, 0xff)), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
            var satir = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            satir.Children.Add(yer);
            // Only the text after the first '|' is shown; an item "a|Text" shows "Text", and an
            // item without '|' is shown whole.
            satir.Children.Add(Beyaz(madde.Contains('|') ? madde[(madde.IndexOf('|') + 1)..] : madde, 14, FontWeights.Normal, 0.95));
            sol.Children.Add(satir);
        }
        var surum = Beyaz(m.Sektor + " · Sürüm " + m.Surum, 12, FontWeights.Normal, 0.75);
        surum.Margin = new Thickness(48, 0, 44, 24);
        var solKutu = new DockPanel();
        DockPanel.SetDock(surum, Dock.Bottom);
        solKutu.Children.Add(surum);
        solKutu.Children.Add(new ScrollViewer { Content = sol, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var solCerceve = new Border { Child = solKutu };
        solCerceve.SetResourceReference(Border.BackgroundProperty, "AccentBrush");

        // sağ: form
        var mesaj = new ContentControl();
        void HataGoster(string metin) => mesaj.Content = Ui.Uyari(metin, "hata");
        // Assigned in both branches below; the main button and the window-wide Enter key both run
        // it.
        Action birincil;
        void Ac(Uygulama acilan, bool demo)
        {
            // The callback runs before Close so MainWindow already points at the main window when
            // the Closed handler checks it.
            acildi(acilan, demo);
            w.Close();
        }
        var form = Ui.Dikey(14);
        // An empty kullanici table means first run, so the setup form replaces the login form.
        bool kurulum = app.Db.DegerTam("SELECT COUNT(*) FROM `kullanici`") == 0;
        if (kurulum)
        {
            var firma = Ui.Metin(sektor.FirmaEtiketi, null, sektor.FirmaOrnegi);
            var ad = Ui.Metin("Müdürün adı soyadı", null, "Örn. Ayşe Yılmaz");
            var eposta = Ui.Metin("E-posta", null, "ornek@kurum.com");
            var sifre = Ui.Sifre("Şifre (en az 6 karakter)");
            var tekrar = Ui.Sifre("Şifre (tekrar)");
            birincil = () =>
            {
                try
                {
                    // Only Hata is caught and shown inline; other exceptions reach the
                    // application-wide handler.
                    if (sifre.Deger != tekrar.Deger) throw new Hata("Şifreler aynı değil.");
                    Baslat.Kurulum(app, firma.Deger, ad.Deger, eposta.Deger, sifre.Deger);
                    Ac(app, demoda);
                }
                catch (Hata h) { HataGoster(h.Message); }
            };
            form.Children.Add(Ui.Baslik("İlk kurulum", 1));
            form.Children.Add(Ui.Yazi("Kurumunuzu ve müdür hesabını oluşturun; sonra diğer kullanıcıları ekleyebilirsiniz.", true, 13.5, false, true));
            foreach (var alan in new UIElement[] { firma, ad, eposta, sifre, tekrar }) form.Children.Add(alan);
            form.Children.Add(mesaj);
            form.Children.Add(Ui.Buton("Kurulumu tamamla", "ana", "onay", () => birincil()));
        }
        else
        {
            var eposta = Ui.Metin("E-posta", null, "ornek@kurum.com");
            var sifre = Ui.Sifre("Şifre");
            birincil = () =>
            {
                if (app.Giris(eposta.Deger, sifre.Deger)) Ac(app, demoda);
                else HataGoster("E-posta ya da şifre hatalı.");
            };
            form.Children.Add(Ui.Baslik("Giriş", 1));
            // The firm name from settings is shown above the login fields only when it is not
            // empty.
            string firma = Cevir.Metin(app.Ayar("firma_adi", null));
            if (firma.Length > 0) form.Children.Add(Ui.Yazi(firma, true, 13.5, false, true));
            form.Children.Add(eposta);
            form.Children.Add(sifre);
            form.Children.Add(mesaj);
            form.Children.Add(Ui.Buton("Giriş yap", "ana", "giris", () => birincil()));
            w.Loaded += (_, _) => eposta.Kutu.Focus();
        }

        // Builds demo.db with its own subfolder inside the data folder, and disposes the real
        // database only after the demo opened, so a failure leaves the current login window
        // usable.
        void Demo()
        {
            w.Cursor = Cursors.Wait;
            try
            {
                string demoKlasor = Path.Combine(klasor, "demo");
                Directory.CreateDirectory(demoKlasor);
                var demo = Baslat.DemoAc(sektor, Path.Combine(klasor, "demo.db"), demoKlasor);
                app.Dispose();
                Ac(demo, true);
            }
            catch (Exception h) { HataGoster("Demo açılamadı: " + AnaPencere.HataMetni(h)); }
            finally { w.Cursor = null; }
        }
        // Inside the demo the demo offer is hidden.
        if (!demoda)
        {
            var ayrac = new Border { Height = 1, Margin = new Thickness(0, 10, 0, 0) };
            ayrac.SetResourceReference(Border.BackgroundProperty, "LineBrush");
            form.Children.Add(ayrac);
            form.Children.Add(Ui.Kalin("Önce denemek ister misiniz?"));
            form.Children.Add(Ui.Yazi("Demo, örnek verilerle (" + sektor.DemoFirmaAdi + ") kendi veritabanında açılır; gerçek kayıtlarınıza dokunmaz ve her açılışta yeniden kurulur.", true, 12.5, false, true));
            var demoDugme = Ui.Buton("Demoyu aç", "ikincil", "demo", Demo);
            demoDugme.HorizontalAlignment = HorizontalAlignment.Left;
            form.Children.Add(demoDugme);
        }
        form.MaxWidth = 400;
        form.Margin = new Thickness(48, 32, 48, 32);
        form.VerticalAlignment = VerticalAlignment.Center;

        var kok = new Grid();
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var sag = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(sag, 1);
        kok.Children.Add(solCerceve);
        kok.Children.Add(sag);
        w.Content = kok;
        // Enter anywhere submits the form, except when a button has focus, which is left to handle
        // Enter itself.
        w.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || e.OriginalSource is Button) return;
            e.Handled = true;
            birincil();
        };
        return w;
    }

    // ═══════════════════ --ekran ═══════════════════

    /// <summary>Demoyu geçici bir veritabanına yükler, müdürle girer ve her ekran senaryosunu PNG olarak kaydeder.</summary>
    private static int Ekranlar(ArayuzSektoru sektor, string hedef)
    {
        hedef = Path.GetFullPath(hedef);
        Directory.CreateDirectory(hedef);
        // A unique temporary folder per run, using the first 8 hex characters of a new Guid.
        string gecici = Path.Combine(Path.GetTempPath(), sektor.Marka.AsciiAd + "-ekran-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(gecici);
        try
        {
            using var app = Baslat.DemoAc(sektor, Path.Combine(gecici, "demo.db"), gecici);
            // The main window's content tree is detached so PngYaz can lay it out at a fixed size
            // without the window ever being shown.
            var ana = new AnaPencere(sektor, app) { Bildirimler = false };
            var kok = ana.Kok;
            ana.Content = null;
            try
            {
                foreach (var s in sektor.EkranSenaryolari(app).ToList())
                {
                    try
                    {
                        // A target has the form "kind:name": "s" opens a page with parsed
                        // parameters, "v" opens record number Parametre; a target without a colon
                        // gets an empty kind and throws.
                        int i = s.Hedef.IndexOf(':');
                        string tur = i < 0 ? "" : s.Hedef[..i], ad = s.Hedef[(i + 1)..];
                        // Geçmişe eklenmez: görüntülerde Geri düğmesi çıkmaz.
                        if (tur == "s") ana.Goster(new AnaPencere.SayfaEkrani(false, ad, Gezgin.Parametreler(s.Parametre), null), false);
                        else if (tur == "v") ana.Goster(new KayitEkrani(ad, Convert.ToInt64(s.Parametre, Inv), null), false);
                        else throw new Hata("Bilinmeyen ekran hedefi: " + s.Hedef);
                        PngYaz(kok, Path.Combine(hedef, s.Ad + ".png"));
                        Console.WriteLine(s.Ad + ".png");
                    }
                    catch (Exception h)
                    {
                        // A failing scenario is reported on standard error and the loop moves to
                        // the next one.
                        Console.Error.WriteLine(s.Ad + ": " + AnaPencere.HataMetni(h));
                    }
                }
            }
            finally
            {
                ana.Birak();
            }
        }
        finally
        {
            // Pooled SQLite connections can keep the demo file open, so pools are cleared before
            // the temporary folder is deleted; a failed delete is ignored.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(gecici, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        // Returns 0 even when some scenarios failed.
        return 0;
    }

    /// <summary>Öğeyi pencere açmadan 1400×900 boyutunda çizer ve PNG olarak yazar.</summary>
    private static void PngYaz(FrameworkElement kok, string yol)
    {
        const int G = 1400, Y = 900;
        // İki tur: bekleyen işler (ertelenmiş çizimler, bağlamalar) biter, düzen kurulur; düzenin tetiklediği
        // bağlama güncellemeleri ikinci turda yerine oturur.
        for (int tur = 0; tur < 2; tur++)
        {
            // An empty call at ApplicationIdle priority returns only after higher-priority queued
            // work has run.
            kok.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() => { }));
            kok.Measure(new Size(G, Y));
            kok.Arrange(new Rect(0, 0, G, Y));
            kok.UpdateLayout();
        }
        // At 96 DPI one layout unit is one pixel, so the image is exactly 1400×900 pixels.
        var resim = new RenderTargetBitmap(G, Y, 96, 96, PixelFormats.Pbgra32);
        resim.Render(kok);
        var kodlayici = new PngBitmapEncoder();
        kodlayici.Frames.Add(BitmapFrame.Create(resim));
        using var dosya = File.Create(yol);
        kodlayici.Save(dosya);
    }
}
