/*
 * Runs short xUnit tests against the application that Baslat builds with MinikGunceSektoru's
 * hooks, using Ortak.Yeni for an empty database and Ortak.Demo for a seeded one. Each test writes
 * records through app.Kaydet and then checks the derived fields, generated child rows, role checks
 * and errors (Hata) that the saves produce. The four private helpers build valid sinif, veli,
 * cocuk and sozlesme records so that each test only sets the fields it is checking. Tests that
 * need role-restricted actions create a user with KullaniciOlustur and switch to it with Giris
 * before the call.
 */
using CY.Arayuz;
using CY.Veri;
using MinikGunce;
using Xunit;

namespace MinikGunce.Tests;

/// <summary>Her iş için bir kısa test: Baslat'ın kurduğu uygulama, MinikGunceSektoru'nun kancalarıyla.</summary>
public class IsTestleri
{
    /// <summary>
    /// Creates an active class record; the age bounds are in months and default to 0–180, so by
    /// default any child in the helpers' range fits.
    /// </summary>
    private static long Sinif(Uygulama app, int kapasite = 10, int min = 0, int max = 180)
        => app.Kaydet("sinif", new Kayit { ["ad"] = "Sınıf", ["yas_min_ay"] = min, ["yas_max_ay"] = max, ["kapasite"] = kapasite, ["max_oran"] = 8, ["aktif"] = 1 });

    private static long Veli(Uygulama app, string ad) => app.Kaydet("veli", new Kayit { ["ad_soyad"] = ad, ["telefon"] = "05321234567" });

    /// <summary>
    /// The birth date is the period start from Mg.Donem moved back by ay months, so ay directly
    /// controls the child's age in months. The single relative row is marked as odeme_sorumlusu,
    /// and sinif_id stays null unless a class is passed.
    /// </summary>
    private static long Cocuk(Uygulama app, long veli, long? sinif = null, string durum = "aktif", int ay = 40)
        => app.Kaydet("cocuk", new Kayit { ["ad"] = "Can", ["soyad"] = "Test", ["dogum_tarihi"] = Mg.TarihMetni(Mg.TarihNesnesi(Mg.Donem(app).Bas).AddMonths(-ay)), ["kayit_durumu"] = durum, ["sinif_id"] = sinif },
            null, new[] { new Kayit { ["veli_id"] = veli, ["yakinlik"] = "anne", ["teslim"] = "yetkili", ["odeme_sorumlusu"] = 1 } });

    /// <summary>
    /// Uses fixed dates in 2099–2100 and one line item of 10 × 1000, so a contract's gross is 10000
    /// before pesinat and two installments.
    /// </summary>
    private static long Sozlesme(Uygulama app, long cocuk, decimal pesinat, string durum = "aktif") => app.Kaydet("sozlesme", new Kayit
    {
        ["cocuk_id"] = cocuk, ["egitim_yili"] = "2099-2100", ["tarih"] = "2099-08-20", ["baslangic"] = "2099-09-01", ["bitis"] = "2100-06-30",
        ["kdv_orani"] = 10, ["pesinat"] = pesinat, ["taksit_sayisi"] = 2, ["ilk_taksit_tarihi"] = "2099-09-05", ["odeme_gunu"] = 5, ["durum"] = durum,
    }, null, new[] { new Kayit { ["kalem_turu"] = "egitim", ["aciklama"] = "Eğitim", ["miktar"] = 10, ["birim_fiyat"] = 1000, ["indirim_uygulanir"] = 1 } });

    [Fact]
    public void UygulamaIciTestlerBaslatinTestYolundaGecer()
    {
        // Captures the in-app runner's output so that it can be shown as the failure message when
        // the count is non-zero.
        var cikti = new StringWriter();
        int basarisiz = Baslat.TestleriCalistir(new MinikGunceSektoru(), cikti);
        Assert.True(basarisiz == 0, cikti.ToString());
        // Expects the runner's final summary line to report exactly six passing checks.
        Assert.EndsWith("6 passed, 0 failed", cikti.ToString().Trim());
    }

    [Fact]
    public void DemoYeniVeritabaniniDoldurur()
    {
        using var app = Ortak.Demo();
        foreach (var t in new[] { "sinif", "personel", "cocuk", "taksit", "tahsilat", "yoklama", "gunluk_rapor", "ilac_talimati", "ilac_verme", "menu", "olay_tutanagi" })
            Assert.True(app.Say(t, null) > 0, t + " boş");
        // No active contract in the demo data may have a zero net_toplam unless it carries a burs
        // value other than "yok".
        Assert.Equal(0, app.Say("sozlesme", new Kosul { ["durum"] = "aktif", ["net_toplam"] = 0, ["burs"] = "yok" }));
        Assert.True(app.Say("sozlesme", new Kosul { ["net_toplam >"] = 0 }) > 20);
        Assert.True(app.Kimlik.Yonetici);
    }

    [Fact]
    public void SinifYasAraligiDisindakiCocuguYalnizMudurAtar()
    {
        using var app = Ortak.Yeni();
        // Limits the class to 12–24 months, so the 40-month child below is outside its range.
        long s = Sinif(app, min: 12, max: 24), v = Veli(app, "Veli");
        var h = Assert.Throws<Hata>(() => Cocuk(app, v, s, ay: 40));
        Assert.Contains("yaş aralığı", h.Message);
        // An 18-month child falls within 12–24 and saves under the default user.
        Cocuk(app, v, s, ay: 18);
        app.KullaniciOlustur("Müdür", "m@x.tr", "sifre123", "mudur");
        Assert.True(app.Giris("m@x.tr", "sifre123"));
        // The same 40-month child that threw earlier is accepted once the "mudur" user is logged
        // in, which gives two children in the class.
        Cocuk(app, v, s, ay: 40);
        Assert.Equal(2, app.Say("cocuk", new Kosul { ["sinif_id"] = s }));
    }

    [Fact]
    public void YakinlarlaKaydedilenCocugaPinVeOdeyenVerilir()
    {
        using var app = Ortak.Yeni();
        long anne = Veli(app, "Anne"), baba = Veli(app, "Baba");
        long c = app.Kaydet("cocuk", new Kayit { ["ad"] = "Ece", ["soyad"] = "Test" }, null, new[]
        {
            new Kayit { ["veli_id"] = baba, ["teslim"] = "yasakli" },
            new Kayit { ["veli_id"] = anne, ["teslim"] = "yetkili", ["odeme_sorumlusu"] = 1 },
        });
        var yakinlar = app.Kalemler("cocuk", c);
        // The "yetkili" relative gets a six-digit pin, while the "yasakli" one gets none.
        Assert.Matches("^[0-9]{6}$", yakinlar.Single(y => y.Tam("veli_id") == anne).Metin("pin"));
        Assert.Null(yakinlar.Single(y => y.Tam("veli_id") == baba)["pin"]);
        // odeyen_veli_id on the child is taken from the relative row flagged odeme_sorumlusu.
        Assert.Equal(anne, app.Bul("cocuk", c)!.Tam("odeyen_veli_id"));
    }

    [Fact]
    public void AktifSozlesmePlanKurarFesihFarkiTaksitlendirir()
    {
        using var app = Ortak.Yeni();
        long v = Veli(app, "Veli"), c = Cocuk(app, v);
        // A contract saved as "taslak" produces no installment rows.
        Assert.Equal(0, app.Say("taksit", new Kosul { ["sozlesme_id"] = Sozlesme(app, c, 0, "taslak") }));
        long s = Sozlesme(app, c, 1000);
        var plan = app.Listele("taksit", new Kosul { ["sozlesme_id"] = s }, "taksit_no ASC");
        Assert.Equal(new[] { "pesinat", "taksit", "taksit" }, plan.Select(t => t.Metin("tur")));
        // The pesinat row falls due on the contract's tarih, not on ilk_taksit_tarihi.
        Assert.Equal("2099-08-20", plan[0].Metin("vade_tarihi"));
        // 10 × 1000 minus the 1000 pesinat leaves 9000, which the two installment rows must add up
        // to.
        Assert.Equal(9000m, plan[1].Ondalik("tutar") + plan[2].Ondalik("tutar"));
        app.Kaydet("tahsilat", new Kayit { ["tarih"] = "2099-08-20", ["veli_id"] = v, ["tutar"] = 1000 });
        // Terminating the contract cancels both open installments, adds a settlement row numbered
        // 99, and sets the child's kayit_durumu to "ayrildi".
        app.Kaydet("sozlesme", new Kayit { ["durum"] = "feshedildi", ["fesih_tarihi"] = "2100-03-01" }, s);
        Assert.Equal(2, app.Say("taksit", new Kosul { ["sozlesme_id"] = s, ["durum"] = "iptal" }));
        var fark = app.Listele("taksit", new Kosul { ["sozlesme_id"] = s, ["taksit_no"] = 99 }).Single();
        // The settlement row's amount is the negative of the Fark that Mg.FesihHesap computes for
        // the terminated contract.
        Assert.Equal(-Mg.FesihHesap(app, app.Bul("sozlesme", s)!).Fark, fark.Ondalik("tutar"));
        Assert.Equal("ayrildi", app.Bul("cocuk", c)!.Metin("kayit_durumu"));
    }

    [Fact]
    public void TasinanTahsilatIkiVeliyeYenidenDagitilirFazlasiAvanstir()
    {
        using var app = Ortak.Yeni();
        long v1 = Veli(app, "Bir"), v2 = Veli(app, "İki");
        long s = Sozlesme(app, Cocuk(app, v1), 0);
        // With zero pesinat the plan is two installments totalling 10000, so a 12000 payment pays
        // both and leaves 2000 over.
        long th = app.Kaydet("tahsilat", new Kayit { ["tarih"] = "2099-09-01", ["veli_id"] = v1, ["tutar"] = 12000 });
        Assert.Equal(2, app.Say("taksit", new Kosul { ["sozlesme_id"] = s, ["durum"] = "odendi" }));
        // The allocation text records the 2000 surplus as an advance in Turkish number formatting.
        Assert.Contains("Avans (açık taksit kalmadı): 2.000,00 ₺", app.Bul("tahsilat", th)!.Metin("dagitim"));
        // Moving the payment to the second parent removes its allocation from the first parent's
        // installments, so both reopen.
        app.Kaydet("tahsilat", new Kayit { ["veli_id"] = v2 }, th);
        Assert.Equal(2, app.Say("taksit", new Kosul { ["sozlesme_id"] = s, ["durum"] = "acik" }));
        // The first parent now owes the full 10000 of the reopened installments.
        Assert.Equal(10000m, Mg.VeliBakiye(app, v1));
    }

    [Fact]
    public void GecAlmaUcretiniYalnizMudurOnaylar()
    {
        using var app = Ortak.Yeni();
        long v = Veli(app, "Anne"), c = Cocuk(app, v);
        string pin = app.Kalemler("cocuk", c)[0].Metin("pin");
        app.Kaydet("yoklama", new Kayit { ["cocuk_id"] = c, ["tarih"] = "2099-01-15", ["durum"] = "geldi", ["giris_saati"] = "08:00" });
        // A 19:30 pickup on a day with an 08:00 arrival creates a fee row linked to the attendance
        // record and waiting for approval.
        var y = Mg.Cikis(app, c, v, pin, "pin", "19:30", "2099-01-15")!;
        var ucret = app.Listele("taksit", new Kosul { ["yoklama_id"] = y.Id }).Single();
        Assert.Equal("onay_bekliyor", ucret.Metin("durum"));
        app.KullaniciOlustur("Ön büro", "o@x.tr", "sifre123", "on_buro");
        app.KullaniciOlustur("Müdür", "m@x.tr", "sifre123", "mudur");
        app.Giris("o@x.tr", "sifre123");
        // The "on_buro" user cannot move the fee to "acik", while the "mudur" user below can.
        Assert.Throws<Hata>(() => app.Kaydet("taksit", new Kayit { ["durum"] = "acik" }, ucret.Id));
        app.Giris("m@x.tr", "sifre123");
        app.Kaydet("taksit", new Kayit { ["durum"] = "acik" }, ucret.Id);
        // Once approved, the fee is the parent's whole balance.
        Assert.Equal(ucret.Ondalik("tutar"), Mg.VeliBakiye(app, v));
        app.Sil("yoklama", y.Id);
        // Deleting the attendance record keeps the fee and only clears its yoklama_id link.
        Assert.Null(app.Bul("taksit", ucret.Id)!["yoklama_id"]);
    }

    [Fact]
    public void GunlukRaporHizliIslemleriVeYayin()
    {
        using var app = Ortak.Yeni();
        long s = Sinif(app), v = Veli(app, "Anne"), c1 = Cocuk(app, v, s), c2 = Cocuk(app, v, s);
        const string gun = "2099-03-02";
        foreach (long c in new[] { c1, c2 }) app.Kaydet("yoklama", new Kayit { ["cocuk_id"] = c, ["tarih"] = gun, ["durum"] = "geldi", ["giris_saati"] = "08:00" });
        Mg.RaporIsle(app, c1, gun, "kahvalti:hepsi");
        // Calling "bez" twice raises bez_sayisi to 2, and the two "etkinlik" calls are joined with
        // "; ".
        Mg.RaporIsle(app, c1, gun, "bez");
        Mg.RaporIsle(app, c1, gun, "bez");
        Mg.RaporIsle(app, c1, gun, "etkinlik", "Boyama");
        Mg.RaporIsle(app, c1, gun, "etkinlik", "Bahçe");
        // "cok" is rejected as an amount for "ogle", and nothing is saved for that call.
        Assert.Throws<Hata>(() => Mg.RaporIsle(app, c1, gun, "ogle:cok"));
        var r = app.Listele("gunluk_rapor", new Kosul { ["cocuk_id"] = c1 }).Single();
        Assert.Equal(("hepsi", 2L, "Boyama; Bahçe", "taslak"), (r.Metin("kahvalti"), r.Tam("bez_sayisi"), r.Metin("etkinlik"), r.Metin("durum")));
        // Publishing the class's day publishes c1's draft and lists two missing items, one of them
        // the missing report for c2.
        var (yayinlanan, eksikler) = Mg.RaporYayinla(app, s, gun);
        Assert.Equal(1, yayinlanan);
        Assert.Equal(2, eksikler.Count);
        Assert.Contains(eksikler, e => e.EndsWith("rapor girilmedi"));
        // After publishing, the report has a yayin_zamani value.
        Assert.False(Cevir.Bos(app.Bul("gunluk_rapor", r.Id)!["yayin_zamani"]));
    }

    [Fact]
    public void IlacTalimatTarihVeSaatDisindaVerilmez()
    {
        using var app = Ortak.Yeni();
        long c = Cocuk(app, Veli(app, "Anne"));
        string bugun = Tr.Bugun();
        // The dose time is written as "9.00", and the 09:00 calls below still match it.
        long t = app.Kaydet("ilac_talimati", new Kayit { ["cocuk_id"] = c, ["ilac_adi"] = "Şurup", ["saat_1"] = "9.00", ["baslangic"] = bugun, ["veli_onay"] = 1 });
        Assert.Equal("aktif", app.Bul("ilac_talimati", t)!.Metin("durum"));
        // A dose at 12:00 does not match the instruction's time, and a dose dated before baslangic
        // is also refused.
        Assert.Throws<Hata>(() => Mg.IlacVer(app, t, "12:00", bugun, "12:00"));
        Assert.Throws<Hata>(() => Mg.IlacVer(app, t, "09:00", Tr.TarihEkle(bugun, -1), "09:00"));
        // Giving the dose at 08:30 for the 09:00 slot is accepted but marked "erken".
        Assert.Equal("erken", app.Bul("ilac_verme", Mg.IlacVer(app, t, "09:00", bugun, "08:30"))!.Metin("durum"));
        // A saved administration record cannot be edited afterwards.
        Assert.Throws<Hata>(() => app.Kaydet("ilac_verme", new Kayit { ["not"] = "düzelt" }, app.Listele("ilac_verme", new Kosul()).Single().Id));
        // Moving the instruction's end date into the past changes its durum to "tamamlandi".
        app.Kaydet("ilac_talimati", new Kayit { ["bitis"] = Tr.TarihEkle(bugun, -1), ["baslangic"] = Tr.TarihEkle(bugun, -3) }, t);
        Assert.Equal("tamamlandi", app.Bul("ilac_talimati", t)!.Metin("durum"));
    }

    [Fact]
    public void OlayTutanagiBilgilendirmeDakikasi()
    {
        using var app = Ortak.Yeni();
        long c = Cocuk(app, Veli(app, "Anne"));
        var olay = new Kayit { ["cocuk_id"] = c, ["tarih_saat"] = "2099-05-05 10:40:00", ["siddet"] = "orta", ["durum"] = "kapandi" };
        // An incident cannot be saved directly as "kapandi".
        Assert.Throws<Hata>(() => app.Kaydet("olay_tutanagi", olay));
        olay["durum"] = null;
        olay["veli_bilgilendirme"] = "2099-05-05 11:15:30";
        var o = app.Bul("olay_tutanagi", app.Kaydet("olay_tutanagi", olay))!;
        // 10:40:00 to 11:15:30 is 35 minutes 30 seconds, which is stored as 36, and setting
        // veli_bilgilendirme also changes the durum.
        Assert.Equal((36L, "veli_bilgilendirildi"), (o.Tam("bilgilendirme_dk"), o.Metin("durum")));
    }

    [Fact]
    public void MenuCakismasiSanalAlanVeSatirRengi()
    {
        using var app = Ortak.Yeni();
        long s1 = Sinif(app), s2 = Sinif(app), v = Veli(app, "Anne");
        // Allergies are given as an array here and as an empty string for the second child, so
        // both input forms are covered.
        long c = app.Kaydet("cocuk", new Kayit { ["ad"] = "A", ["soyad"] = "B", ["kayit_durumu"] = "aktif", ["sinif_id"] = s1, ["alerjiler"] = new[] { "sut", "susam" } });
        app.Kaydet("cocuk", new Kayit { ["ad"] = "C", ["soyad"] = "D", ["kayit_durumu"] = "aktif", ["sinif_id"] = s2, ["alerjiler"] = "" });
        var m = app.Bul("menu", app.Kaydet("menu", new Kayit { ["tarih"] = "2099-02-01", ["alerjenler"] = "susam,gluten" }))!;
        // Only the first child shares an allergen (susam) with the menu, so cakisan is 1 and the
        // row color is "kirmizi".
        Assert.Equal(1L, m.Tam("cakisan"));
        Assert.Equal("kirmizi", app.Davranis.Renk("menu", m, app));
        Assert.Equal(new[] { "susam" }, Mg.MenuCakisma(app, m, s1)[c].Ortak);
        Assert.Empty(Mg.MenuCakisma(app, m, s2));
    }

    [Fact]
    public void SilmeKorumalari()
    {
        using var app = Ortak.Yeni();
        long s = Sinif(app), v = Veli(app, "Anne"), c = Cocuk(app, v, s);
        // A class that still has a child cannot be deleted.
        Assert.Throws<Hata>(() => app.Sil("sinif", s));
        long soz = Sozlesme(app, c, 0), bos = Sozlesme(app, c, 0);
        app.Kaydet("tahsilat", new Kayit { ["tarih"] = "2099-09-01", ["veli_id"] = v, ["tutar"] = 100 });
        // After the payment is recorded, the first contract can no longer be deleted, but the
        // second can, and removing it also removes its installment and line-item rows.
        Assert.Throws<Hata>(() => app.Sil("sozlesme", soz));
        app.Sil("sozlesme", bos);
        Assert.Equal(0, app.Say("taksit", new Kosul { ["sozlesme_id"] = bos }));
        Assert.Equal(0, app.Say("sozlesme_kalem", new Kosul { ["sozlesme_id"] = bos }));
        // The parent still has contracts and a payment, and the delete is refused.
        Assert.Throws<Hata>(() => app.Sil("veli", v));
        Assert.NotNull(app.Bul("sozlesme", soz));
    }

    [Fact]
    public void SanalAlanlarDolulukVeBakiye()
    {
        using var app = Ortak.Yeni();
        long s = Sinif(app, kapasite: 2), v = Veli(app, "Anne");
        Cocuk(app, v, s);
        var sinif = app.Bul("sinif", s)!;
        // One active child in a class of capacity 2 gives 50 percent occupancy and no row color.
        Assert.Equal((1L, 50m, (string?)null), (sinif.Tam("aktif_cocuk"), sinif.Ondalik("doluluk"), app.Davranis.Renk("sinif", sinif, app)));
        Cocuk(app, v, s);
        // A second child fills the class to 100 percent, and the row turns "kirmizi".
        Assert.Equal("kirmizi", app.Davranis.Renk("sinif", app.Bul("sinif", s)!, app));
        // bakiye is null for the default user and only has a value after the "mudur" login below.
        Assert.Null(app.Bul("veli", v)!["bakiye"]);
        app.Kaydet("taksit", new Kayit { ["tur"] = "ek_ucret", ["veli_id"] = v, ["vade_tarihi"] = "2099-01-01", ["tutar"] = 450 });
        app.KullaniciOlustur("Müdür", "m@x.tr", "sifre123", "mudur");
        app.Giris("m@x.tr", "sifre123");
        Assert.Equal(450m, app.Bul("veli", v)!.Ondalik("bakiye"));
        // Lowering the capacity to 1 below the two children already enrolled is refused.
        Assert.Throws<Hata>(() => app.Kaydet("sinif", new Kayit { ["kapasite"] = 1 }, s));
    }
}
