/*
 * Checks generated documents and the monthly invoice draft against one demo application shared by
 * every test in the class. The document tests render a named template for a record, read the file
 * it writes, and look for database values encoded the same way the renderer encodes them. The
 * invoice test builds an Excel workbook, then compares its row count with a direct SQL count and
 * checks that each row's amounts add up. One test saves an extra child record, and that record
 * stays in the shared data.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using CY.Belge;
using CY.Veri;
using Xunit;

namespace MinikGunce.Tests;

/// <summary>Belgeler (kayıt işleminin yazdığı HTML) ve fatura taslağı (Excel), demo verisi üzerinde.</summary>
public class BelgeTestleri
{
    /// <summary>
    /// Created once for the class, so data written by one test is visible to the others, which
    /// xUnit runs one after another within a class.
    /// </summary>
    private static readonly Uygulama App = Ortak.Demo();
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// BelgeYazici.Yaz returns the path of the file it wrote, and that file's full text is what the
    /// assertions search.
    /// </summary>
    private static string Belge(string ad, Kayit k) => File.ReadAllText(BelgeYazici.Yaz(App, ad, k));
    /// <summary>
    /// Expected values pass through the same encoder as the output so that special characters
    /// compare equal.
    /// </summary>
    private static string H(string s) => BelgeBicim.Html(s);

    [Fact]
    public void SozlesmeCocuguVeliyiKalemleriVePlaniTasir()
    {
        // Picks an active contract that has at least one row of type taksit, so the payment-plan
        // section is not empty.
        var s = App.Listele("sozlesme", new Kosul { ["durum"] = "aktif" })
                   .First(x => App.Say("taksit", new Kosul { ["sozlesme_id"] = x.Id, ["tur"] = "taksit" }) > 0);
        string html = Belge("kayit-sozlesmesi", s);

        var c = App.Bul("cocuk", s.Tam("cocuk_id"))!;
        Assert.Contains(H(c.Metin("ad") + " " + c.Metin("soyad")), html);
        Assert.Contains(H(App.Bul("veli", s.Tam("veli_id"))!.Metin("ad_soyad")), html);
        var kalemler = App.Kalemler("sozlesme", s.Id);
        Assert.NotEmpty(kalemler);
        foreach (var k in kalemler) Assert.Contains(Tr.ParaBicim(k["net_tutar"]), html);
        Assert.Contains("Genel toplam", html);
        Assert.Contains(Tr.ParaBicim(s["net_toplam"]), html);
        var taksitler = App.Listele("taksit", new Kosul { ["sozlesme_id"] = s.Id, ["tur"] = "taksit", ["durum !="] = "iptal" });
        // At least one plan row must be described as "N/M. taksit", for example "2/10. taksit".
        Assert.Contains(taksitler, t => Regex.IsMatch(t.Metin("aciklama"), @"^\d+/\d+\. taksit$"));
        foreach (var t in taksitler) Assert.Contains(H(t.Metin("aciklama")), html);
        Assert.StartsWith("<!DOCTYPE html>", html);
    }

    [Fact]
    public void MakbuzTutariYaziylaVeDagitimiTasir()
    {
        var t = App.Listele("tahsilat", new Kosul()).First(x => x.Metin("dagitim").Length > 0);
        string html = Belge("makbuz", t);

        Assert.Contains(H(Tr.Yaziyla(t.Ondalik("tutar"))), html);
        // Each distribution line has the form "label: amount". Splitting at the last ": " keeps
        // any earlier colon inside the label, so "A: B: C" checks "A: B" and "C".
        foreach (var satir in t.Metin("dagitim").Split('\n').Where(x => x.Length > 0))
        {
            int i = satir.LastIndexOf(": ", StringComparison.Ordinal);
            Assert.Contains(H(satir[..i]), html);
            Assert.Contains(H(satir[(i + 2)..]), html);
        }
    }

    [Fact]
    public void AcilDurumKartiYasakliKisiyiKalinYazar()
    {
        var asya = App.Listele("cocuk", new Kosul { ["ad"] = "Asya" }).Single();
        // The demo data must have exactly one Asya with a relative whose teslim is 'yasakli'. That
        // relative's name is what must appear bold.
        string yasakli = App.Db.DegerMetin("SELECT v.`ad_soyad` FROM `cocuk_yakin` y JOIN `veli` v ON v.`id` = y.`veli_id` " +
                                           "WHERE y.`cocuk_id` = ? AND y.`teslim` = 'yasakli'", asya.Id)!;
        string html = Belge("acil-durum-karti", asya);

        // The name may sit among other text, but no other tag may appear between the b or strong
        // tags and the name.
        Assert.Matches("<(b|strong)>[^<]*" + Regex.Escape(H(yasakli)) + "[^<]*</(b|strong)>", html);
    }

    [Fact]
    public void KullaniciMetnindekiYildizVeEtiketOlduguGibiKalir()
    {
        var k = App.Listele("cocuk", new Kosul { ["ad"] = "Asya" }).Single().Kopya();
        k["ad"] = "**Kalın** <i>x</i>";
        k["kayit_durumu"] = "aday";
        long id = App.Kaydet("cocuk", k);
        string html = Belge("acil-durum-karti", App.Bul("cocuk", id)!);

        // Asterisks become &#42; and angle brackets become entities, so user text can produce
        // neither markdown-style bold nor real tags.
        Assert.Contains("&#42;&#42;Kalın&#42;&#42; &lt;i&gt;x&lt;/i&gt;", html);
        Assert.DoesNotContain("<b>Kalın</b>", html);
        Assert.DoesNotContain("<i>x</i>", html);
        Assert.DoesNotContain("**Kalın**", html);
    }

    [Fact]
    public void FaturaTaslagiAyinTaksitleriniKdvAyrikYazar()
    {
        // The month comes from Saat.Simdi, so this test needs the demo data to have installments
        // due in the current month.
        string ay = Saat.Simdi.ToString("yyyy-MM", Inv);
        var bildirimler = new List<(string Tur, string Metin)>();
        void Dinle(string tur, string metin) => bildirimler.Add((tur, metin));
        // Messages are captured through the event, and the handler is removed in finally because
        // App is shared with the other tests.
        App.Bildirildi += Dinle;
        try
        {
            TahsilatMasasiSayfasi.FaturaTaslagi(App, ay);
            string yol = Path.Combine(App.VeriKlasoru, "fatura-taslagi-" + ay + ".xlsx");
            Assert.Contains(bildirimler, b => b.Metin.Contains(yol));
            // Dates are compared as ISO text, so the "-31" upper bound covers every month; for
            // example, "2025-02-28" <= "2025-02-31".
            long beklenen = App.Db.DegerTam("SELECT COUNT(*) FROM `taksit` WHERE `durum` IN ('acik', 'kismi', 'odendi') " +
                                            "AND `vade_tarihi` >= ? AND `vade_tarihi` <= ?", ay + "-01", ay + "-31");
            Assert.True(beklenen > 0);
            using (var wb = new XLWorkbook(yol))
            {
                var ws = wb.Worksheet(1);
                // Headers sit in row 2 and data starts in row 3, so the number of data rows is the
                // last used row minus 2.
                Assert.Equal(beklenen, ws.LastRowUsed()!.RowNumber() - 2);
                var basliklar = ws.Row(2).CellsUsed().Select(c => c.GetString()).ToList();
                // IndexOf gives -1 for a missing header, and the +1 turns that into 0, which the
                // next assertion rejects. Found headers become 1-based column numbers.
                int dahil = basliklar.IndexOf("KDV dahil") + 1, matrah = basliklar.IndexOf("Matrah") + 1, kdv = basliklar.IndexOf("KDV") + 1;
                Assert.True(dahil > 0 && matrah > 0 && kdv > 0);
                // Cell text uses a decimal comma, which is swapped for a dot before the invariant
                // parse, so "1,5" becomes 1.5.
                decimal Tutar(int satir, int sutun) => decimal.Parse(ws.Cell(satir, sutun).GetString().Replace(',', '.'), Inv);
                for (int r = 3; r < 3 + beklenen; r++)
                {
                    Assert.True(Tutar(r, kdv) > 0);
                    Assert.Equal(Tutar(r, dahil), Tutar(r, matrah) + Tutar(r, kdv));
                }
            }

            bildirimler.Clear();
            // A month with no installments must produce no file and only an informational message.
            TahsilatMasasiSayfasi.FaturaTaslagi(App, "2090-01");
            Assert.False(File.Exists(Path.Combine(App.VeriKlasoru, "fatura-taslagi-2090-01.xlsx")));
            Assert.Contains(bildirimler, b => b.Tur == "bilgi");
        }
        finally { App.Bildirildi -= Dinle; }
    }
}
