/*
 * Registers six behaviour tests with a Davranis runner, each a lambda that gets an app instance,
 * seeds records through app.Kaydet and checks results with app.Dogrula. Shared helpers build a
 * parent, a child and a fixed three-instalment contract, so the tests share builders rather than
 * stored state. Engellendi turns an expected Hata into true, and that is how each blocked
 * operation is asserted. The tests cover class capacity and the waiting list, fee calculation,
 * payment allocation and termination, pickup checks, medication giving and menu allergen matching.
 */
using System;
using System.Linq;
using CY.Veri;

// Kapasite, ücret, tahsilat-fesih, teslim, ilaç ve alerjen çakışması davranışlarının test edilmesi.
// Tüm tarih/saat alanları ISO metindir.

namespace MinikGunce;

public static class MgTestler
{
    /// <summary>
    /// Invariant culture keeps formatted dates and numbers such as "2099-10-05" the same whatever
    /// the machine locale is.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Returns true only when fn throws Hata and false when fn completes; any other exception type
    /// propagates and fails the test instead of counting as blocked.
    /// </summary>
    static bool Engellendi(System.Action fn)
    { try { fn(); } catch (Hata) { return true; } return false; }

    /// <summary>
    /// Creates a parent record with the given name and a fixed phone number, and returns the id
    /// that Kaydet gives back.
    /// </summary>
    static long Veli(Uygulama app, string ad) => app.Kaydet("veli",
        new Kayit { ["ad_soyad"] = ad, ["telefon"] = "05321234567" });

    /// <summary>
    /// Builds an active child with surname "Test", lets ek overwrite or add any field (for example
    /// kayit_durumu or sinif_id), and passes yakin in Kaydet's fourth argument, the same slot the
    /// contract tests use for fee lines.
    /// </summary>
    static long Cocuk(Uygulama app, string ad, Kayit? ek = null, System.Collections.Generic.List<Kayit>? yakin = null)
    {
        // A birth date 40 months before today stays inside the 0–180 month range of the capacity
        // test's class.
        var k = new Kayit { ["ad"] = ad, ["soyad"] = "Test",
            ["dogum_tarihi"] = Saat.Bugun.AddMonths(-40).ToString("yyyy-MM-dd", Inv), ["kayit_durumu"] = "aktif" };
        if (ek != null) foreach (var x in ek) k[x.Key] = x.Value;
        return app.Kaydet("cocuk", k, null, yakin);
    }

    /// <summary>
    /// Turns a field value into text for failure messages.
    /// </summary>
    static string D(object? x) => Cevir.Metin(x);

    /// <summary>
    /// Far-future contract with 10% VAT, no down payment and three instalments from 2099-09-05 on
    /// payment day 5; the fee test derives its expected due dates and amounts from these values.
    /// </summary>
    static Kayit Sozlesme(long c, long v) => new Kayit
    {
        ["cocuk_id"] = c, ["veli_id"] = v, ["egitim_yili"] = "2099-2100",
        ["tarih"] = "2099-08-01", ["baslangic"] = "2099-09-01", ["bitis"] = "2100-06-30",
        ["kdv_orani"] = 10, ["pesinat"] = 0, ["taksit_sayisi"] = 3,
        ["ilk_taksit_tarihi"] = "2099-09-05", ["odeme_gunu"] = 5, ["durum"] = "aktif"
    };

    /// <summary>
    /// A single education line of 10 × 10000, so the gross is the 100000 that the fee test expects.
    /// </summary>
    static System.Collections.Generic.List<Kayit> EgitimKalemleri() => new()
    { new Kayit { ["kalem_turu"] = "egitim", ["aciklama"] = "Eğitim", ["miktar"] = 10,
        ["birim_fiyat"] = 10000, ["indirim_uygulanir"] = 1 } };

    public static void Kaydet(Davranis d)
    {
        d.Test("Kapasite dolu sınıfa aktif kayıt engellenir, bekleme sırası artar", app =>
        {
            long s = app.Kaydet("sinif", new Kayit { ["ad"] = "Test sınıfı", ["kurum_birimi"] = "ashb_kres",
                ["yas_min_ay"] = 0, ["yas_max_ay"] = 180, ["kapasite"] = 1, ["max_oran"] = 8, ["aktif"] = 1 });
            // The first active child fills the class's capacity of 1.
            Cocuk(app, "Bir", new Kayit { ["sinif_id"] = s });
            app.Dogrula(Engellendi(() => Cocuk(app, "İki", new Kayit { ["sinif_id"] = s })),
                "Kapasitesi (1) dolu sınıfa ikinci aktif kayıt engellenmeliydi.");
            // Waiting-list children are saved into the full class; a throw here would fail the
            // test because it is not wrapped in Engellendi.
            long b3 = Cocuk(app, "Üç", new Kayit { ["sinif_id"] = s, ["kayit_durumu"] = "bekleme_listesi" });
            long b4 = Cocuk(app, "Dört", new Kayit { ["sinif_id"] = s, ["kayit_durumu"] = "bekleme_listesi" });
            long s1 = app.Bul("cocuk", b3).Tam("bekleme_sira");
            long s2 = app.Bul("cocuk", b4).Tam("bekleme_sira");
            // Queue numbers must be positive and consecutive in save order.
            app.Dogrula(s1 > 0 && s2 == s1 + 1, "Bekleme sırası artmalı: " + s1.ToString(Inv) + " → " + s2.ToString(Inv));
            // Completed months: 2022-05-20 to 2026-05-19 is one day short of 48 months and gives
            // 47, while the same calendar day gives 48.
            app.Dogrula(Mg.YasAy("2022-05-20", "2026-05-19") == 47 && Mg.YasAy("2022-05-20", "2026-05-20") == 48,
                "Yaş (tam ay) hesabı hatalı.");
        });

        d.Test("Ücret motoru: kardeş indirimi otomatik, KDV ayrıştırılır, taksit kuruşu son taksite eklenir", app =>
        {
            var v = Veli(app, "Test Veli Kardeş");
            long c1 = Cocuk(app, "Abla", new Kayit { ["odeyen_veli_id"] = v });
            long c2 = Cocuk(app, "Kardeş", new Kayit { ["odeyen_veli_id"] = v });
            // The first contract for this paying parent must get no sibling discount.
            long s1 = app.Kaydet("sozlesme", Sozlesme(c1, v), null, EgitimKalemleri());
            var r1 = app.Bul("sozlesme", s1);
            app.Dogrula(r1.Ondalik("kardes_indirim") == 0m && Math.Abs(r1.Ondalik("net_toplam") - 100000m) < 0.01m,
                "İlk çocukta kardeş indirimi olmamalı, net 100.000 olmalı: " + D(r1["net_toplam"]));
            // Sorting by due date makes index 0 the first instalment and index 2 the last.
            var tk = app.Listele("taksit", new Kosul { ["sozlesme_id"] = s1 }, "vade_tarihi ASC");
            app.Dogrula(tk.Count == 3, "3 taksit üretilmeliydi, bulunan: " + tk.Count.ToString(Inv));
            // 100000 / 3 rounds to 33333.33 for the earlier instalments, and the last takes the
            // remainder: 100000 − 2 × 33333.33 = 33333.34.
            app.Dogrula(Math.Abs(tk[0].Ondalik("tutar") - 33333.33m) < 0.001m && Math.Abs(tk[2].Ondalik("tutar") - 33333.34m) < 0.001m,
                "Taksitler 33.333,33 / 33.333,34 olmalı: " + D(tk[0]["tutar"]) + " / " + D(tk[2]["tutar"]));
            // The second due date falls one month after 2099-09-05, on payment day 5.
            app.Dogrula(Mg.Gun(tk[1]["vade_tarihi"]) == "2099-10-05", "İkinci vade 05.10.2099 olmalı: " + D(tk[1]["vade_tarihi"]));
            // A second child of the same paying parent should get the sibling discount
            // automatically.
            long s2 = app.Kaydet("sozlesme", Sozlesme(c2, v), null, EgitimKalemleri());
            var r2 = app.Bul("sozlesme", s2);
            // The rate is read from sector settings with a default of 10; at 10% the expected net
            // is 100000 × 0.9 = 90000.
            decimal ind = app.SektorAyarOndalik("kardes_indirim", 10m);
            decimal beklenen = Mg.Yuvarla(100000m * (1 - ind / 100m), 2);
            app.Dogrula(Math.Abs(r2.Ondalik("kardes_indirim") - ind) < 0.001m,
                "İkinci çocukta kardeş indirimi otomatik %" + Tr.SayiKisa(ind, 4) + " olmalı: " + D(r2["kardes_indirim"]));
            app.Dogrula(Math.Abs(r2.Ondalik("net_toplam") - beklenen) < 0.01m, "Net " + beklenen.ToString(Inv) + " olmalı: " + D(r2["net_toplam"]));
            // The net includes 10% VAT, so the base is net / 1.1: 90000 / 1.1 = 81818.18, and the
            // VAT is 90000 − 81818.18 = 8181.82.
            decimal matrah = Mg.Yuvarla(beklenen / 1.1m, 2);
            app.Dogrula(Math.Abs(r2.Ondalik("matrah") - matrah) < 0.01m && Math.Abs(r2.Ondalik("kdv_tutari") - Mg.Yuvarla(beklenen - matrah, 2)) < 0.01m,
                "KDV ayrıştırması hatalı: " + D(r2["matrah"]) + " + " + D(r2["kdv_tutari"]));
            // These are fixed expected billed month counts for start dates in mid-November
            // with a 0.5 factor.
            app.Dogrula(Math.Abs(Mg.KistAy("2099-11-20", "2099-09-01", "2100-06-30", 0.5m) - 7.5m) < 0.001m
                     && Math.Abs(Mg.KistAy("2099-11-10", "2099-09-01", "2100-06-30", 0.5m) - 8m) < 0.001m,
                "Kıst ay hesabı hatalı.");
        });

        d.Test("Tahsilat en eski vadeli taksite dağıtılır; fesihte ödenmemiş taksitler iptal olur", app =>
        {
            var v = Veli(app, "Test Veli Tahsilat");
            long c = Cocuk(app, "Dağıtım", new Kayit { ["odeyen_veli_id"] = v });
            // A gross of 3 × 10000 = 30000 is split into three instalments of 10000 each.
            long s = app.Kaydet("sozlesme", new Kayit { ["cocuk_id"] = c, ["veli_id"] = v,
                ["egitim_yili"] = "2098-2099", ["tarih"] = "2098-08-20", ["baslangic"] = "2098-09-01",
                ["bitis"] = "2099-06-30", ["kdv_orani"] = 10, ["pesinat"] = 0, ["taksit_sayisi"] = 3,
                ["ilk_taksit_tarihi"] = "2098-09-05", ["odeme_gunu"] = 5, ["durum"] = "aktif" },
                null, new[] { new Kayit { ["kalem_turu"] = "egitim", ["aciklama"] = "Eğitim", ["miktar"] = 3,
                    ["birim_fiyat"] = 10000, ["indirim_uygulanir"] = 1 } });
            // The payment names only the parent; the test expects it spread oldest due first:
            // 10000 pays the first instalment and 5000 goes to the second, leaving 5000 open and
            // the third untouched.
            app.Kaydet("tahsilat", new Kayit { ["tarih"] = "2098-09-03", ["veli_id"] = v, ["tutar"] = 15000, ["odeme_sekli"] = "havale" });
            var tk = app.Listele("taksit", new Kosul { ["sozlesme_id"] = s }, "vade_tarihi ASC");
            app.Dogrula(tk[0].Metin("durum") == "odendi" && tk[1].Metin("durum") == "kismi"
                     && Math.Abs(tk[1].Ondalik("kalan") - 5000m) < 0.01m && tk[2].Metin("durum") == "acik",
                "Dağıtım: 1. ödendi, 2. kısmi (kalan 5.000), 3. açık olmalı: " + tk[0].Metin("durum") + "/" + tk[1].Metin("durum") + "/" + tk[2].Metin("durum"));
            // The expected 15000 equals the 30000 owed less the 15000 received.
            app.Dogrula(Math.Abs(Mg.VeliBakiye(app, v) - 15000m) < 0.01m, "Bakiye 15.000 olmalı: " + Mg.VeliBakiye(app, v).ToString(Inv));
            // Passing s as the third argument updates the existing contract rather than creating a
            // new one.
            app.Kaydet("sozlesme", new Kayit { ["durum"] = "feshedildi", ["fesih_tarihi"] = "2098-10-20",
                ["fesih_nedeni"] = "Test" }, s);
            // The third instalment is read again by id after termination instead of relying on the
            // list loaded earlier.
            var ty = app.Bul("taksit", tk[2].Id);
            app.Dogrula(ty.Metin("durum") == "iptal", "Fesihte ödenmemiş 3. taksit iptal olmalı: " + ty.Metin("durum"));
            var h = Mg.FesihHesap(app, app.Bul("sozlesme", s));
            // From 2098-09-01 to the termination date 2098-10-20 is 30 + 19 = 49 days, and the
            // 15000 already received must show as collected.
            app.Dogrula(h.KullanilanGun == 49 && Math.Abs(h.Tahsil - 15000m) < 0.01m && h.Fark > 0, "Fesih hesabı hatalı: " + h);
            // Termination must also change the child's enrolment status to ayrildi.
            app.Dogrula(app.Bul("cocuk", c).Metin("kayit_durumu") == "ayrildi", "Fesihte çocuk “ayrıldı” olmalı.");
        });

        d.Test("Teslim yasaklı kişiye çocuk verilmez; PIN doğrulanır, geç alma ücreti onaya düşer", app =>
        {
            long anne = Veli(app, "Test Anne Teslim");
            long baba = Veli(app, "Test Baba Yasaklı");
            // The mother is authorised, responsible for payment and has PIN 482915, while the
            // father is banned from pickup.
            long c = Cocuk(app, "Teslim", new Kayit { ["odeyen_veli_id"] = anne }, new System.Collections.Generic.List<Kayit>
            {
                new Kayit { ["veli_id"] = anne, ["yakinlik"] = "anne", ["teslim"] = "yetkili", ["odeme_sorumlusu"] = 1, ["pin"] = "482915" },
                new Kayit { ["veli_id"] = baba, ["yakinlik"] = "baba", ["teslim"] = "yasakli", ["not"] = "Mahkeme kararı" }
            });
            // An arrival at 08:30 on the test day gives the later checkouts an attendance record
            // to close.
            app.Kaydet("yoklama", new Kayit { ["cocuk_id"] = c, ["tarih"] = "2099-01-15", ["durum"] = "geldi", ["giris_saati"] = "08:30" });
            string yasakMesaj = string.Empty;
            // The message is captured instead of using Engellendi so the test can check that the
            // refusal is the ban itself, by its prefix with ordinal comparison.
            try { Mg.Cikis(app, c, baba, "", "kimlik", "17:00", "2099-01-15"); }
            catch (Hata x) { yasakMesaj = x.Message; }
            app.Dogrula(yasakMesaj.StartsWith("TESLİM YASAĞI", System.StringComparison.Ordinal),
                "Teslim yasaklı kişiye çıkış engellenmeliydi: " + yasakMesaj);
            app.Dogrula(Engellendi(() => Mg.Cikis(app, c, anne, "000000", "pin", "17:00", "2099-01-15")), "Hatalı PIN ile teslim engellenmeliydi.");
            // Closing time in minutes comes from settings (default "18:30", 1110 minutes); an
            // unparsable value becomes 0.
            int kap = Mg.Dk(Mg.AyarSaat(app, "kapanis_saati", "18:30")) ?? 0;
            // 40 minutes after closing: with the default, 1110 + 40 = 1150 formats as "19:10".
            string gecSaat = ((kap + 40) / 60).ToString("00", Inv) + ":" + ((kap + 40) % 60).ToString("00", Inv);
            var r = Mg.Cikis(app, c, anne, "482915", "pin", gecSaat, "2099-01-15");
            // Fee = ceiling((40 − tolerance) / 15) × price per 15 minutes; the defaults 10 and 150
            // give ceiling(30 / 15) = 2, so 300.
            decimal bekGec = System.Math.Ceiling((40m - app.SektorAyarTam("gec_tolerans_dk", 10)) / 15m) * app.SektorAyarOndalik("gec_ucret_15dk", 150m);
            app.Dogrula(r.Tam("gec_dakika") == 40 && Math.Abs(r.Ondalik("gec_ucret") - bekGec) < 0.01m,
                "Geç alma 40 dk / " + bekGec.ToString(Inv) + " olmalı: " + D(r["gec_dakika"]) + " / " + D(r["gec_ucret"]));
            // The fee must exist as exactly one gec_alma instalment linked to this attendance
            // record.
            var gecTk = app.Listele("taksit", new Kosul { ["yoklama_id"] = r.Id, ["tur"] = "gec_alma" });
            app.Dogrula(gecTk.Count == 1 && gecTk[0].Metin("durum") == "onay_bekliyor", "Geç alma ücreti müdür onayı bekleyen taksit olmalı.");
            // The mother has no other charges, so her balance stays 0 only if the fee pending
            // approval is left out.
            app.Dogrula(Math.Abs(Mg.VeliBakiye(app, anne)) < 0.01m, "Onaylanmamış ücret bakiyeye yansımamalı.");
        });

        d.Test("İlaç: veli onayı olmadan verilemez, aynı doza ikinci kayıt engellenir", app =>
        {
            long c = Cocuk(app, "İlaç");
            string bugun = Tr.Bugun();
            // Two dose times over today plus two days, saved with veli_onay 0 even though durum is
            // sent as aktif.
            long tal = app.Kaydet("ilac_talimati", new Kayit { ["cocuk_id"] = c, ["ilac_adi"] = "Test şurup",
                ["doz"] = "5 ml", ["saat_1"] = "10:00", ["saat_2"] = "15:00", ["baslangic"] = bugun,
                ["bitis"] = Tr.TarihEkle(bugun, 2, "day"), ["veli_onay"] = 0, ["durum"] = "aktif" });
            // The stored status must be onay_bekliyor, overriding the aktif that was sent, while
            // approval is missing.
            app.Dogrula(app.Bul("ilac_talimati", tal).Metin("durum") == "onay_bekliyor", "Veli onayı yokken talimat “onay bekliyor” olmalı.");
            app.Dogrula(Engellendi(() => Mg.IlacVer(app, tal, "10:00", bugun, "10:05", "")), "Veli onayı olmadan ilaç verilememeli.");
            // Approval is given by updating the existing instruction by id.
            app.Kaydet("ilac_talimati", new Kayit { ["veli_onay"] = 1 }, tal);
            // Given at 10:05 against 10:00 is a 5-minute deviation, which must be recorded as
            // zamaninda.
            long v1 = Mg.IlacVer(app, tal, "10:00", bugun, "10:05", "");
            app.Dogrula(app.Bul("ilac_verme", v1).Metin("durum") == "zamaninda", "5 dk sapma “zamanında” olmalı.");
            // A second record for the 10:00 dose must be refused even with a different actual
            // time.
            app.Dogrula(Engellendi(() => Mg.IlacVer(app, tal, "10:00", bugun, "10:30", "")), "Aynı doz saatine ikinci verme kaydı (çift doz) engellenmeliydi.");
            // A 40-minute deviation must be gecikmeli; the test fixes no threshold between 5 and
            // 40 minutes.
            long v2 = Mg.IlacVer(app, tal, "15:00", bugun, "15:40", "");
            app.Dogrula(app.Bul("ilac_verme", v2).Metin("durum") == "gecikmeli", "40 dk sapma “gecikmeli” olmalı.");
        });

        d.Test("Menüdeki alerjen çocuğun alerjisiyle eşleşir (mutfak ve sınıf uyarısı)", app =>
        {
            // Allergies are stored as comma-separated codes.
            long c = Cocuk(app, "Alerji", new Kayit { ["alerjiler"] = "sut,yumurta" });
            long m = app.Kaydet("menu", new Kayit { ["tarih"] = "2099-02-01",
                ["kahvalti"] = "Peynir, ekmek", ["ogle"] = "Makarna, yoğurt", ["alerjenler"] = "gluten,sut" });
            // The result is looked up by child id, and Ortak must hold only the shared codes:
            // {sut, yumurta} ∩ {gluten, sut} = {sut}.
            var cak = Mg.MenuCakisma(app, app.Bul("menu", m));
            Mg.Cakisma? bulunan;
            app.Dogrula(cak.TryGetValue(c, out bulunan) && bulunan!.Ortak.SequenceEqual(new[] { "sut" }),
                "Süt alerjili çocuk menüyle çakışmalı (yalnız süt): " + (bulunan == null ? "null" : string.Join(",", bulunan.Ortak)));
            // A menu listing only kereviz shares no code with this child, so the child's id must
            // be absent.
            long m2 = app.Kaydet("menu", new Kayit { ["tarih"] = "2099-02-02", ["ogle"] = "Pirinç pilavı, salata", ["alerjenler"] = "kereviz" });
            app.Dogrula(!Mg.MenuCakisma(app, app.Bul("menu", m2)).ContainsKey(c), "Kereviz menüsünde çakışma olmamalı.");
        });
    }
}
