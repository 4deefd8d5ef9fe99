/*
 * Most tests build a fresh application with Ortak.Yeni and dispose it through using, and the
 * search and role-menu tests use their own demo instance, so nothing carries over between tests.
 * Each test seeds its records through Kaydet and checks the framework's behaviour through Listele,
 * Say, Bul, Goster or the static Tr, Cevir and Alan helpers. Assertions often compare tuples so
 * that several related results are checked at once.
 */
using CY.Arayuz;
using CY.Veri;
using MinikGunce;
using Xunit;

namespace MinikGunce.Tests;

/// <summary>İşlerin dayandığı çerçeve kuralları: koşullar, kaydetme, ayarlar, kullanıcılar, gösterim, biçimler, başlangıç.</summary>
public class CekirdekTestleri
{
    [Fact]
    public void KosulIslecleriSorguyaCevrilir()
    {
        using var app = Ortak.Yeni();
        // Three menus are seeded: a published one on the first of the month with a breakfast text,
        // one on the day before it with no durum, and a draft dated 2099.
        app.Kaydet("menu", new Kayit { ["tarih"] = Tr.AyBasi(), ["durum"] = "yayinlandi", ["kahvalti"] = "Simit, peynir" });
        app.Kaydet("menu", new Kayit { ["tarih"] = Tr.TarihEkle(Tr.AyBasi(), -1) });
        app.Kaydet("menu", new Kayit { ["tarih"] = "2099-01-01", ["durum"] = "taslak" });
        int Say(Kosul k) => app.Listele("menu", k).Count;
        // A result of 2 means the row with no durum also counts as "not taslak", unlike plain SQL,
        // where NULL != 'taslak' is not true.
        Assert.Equal(2, Say(new Kosul { ["durum !="] = "taslak" }));
        Assert.Equal(1, Say(new Kosul { ["durum"] = null }));
        // An array value matches any of the listed values.
        Assert.Equal(2, Say(new Kosul { ["durum"] = new[] { "taslak", "yayinlandi" } }));
        // ":ay_basi" resolves to the first of the current month, which keeps the month-start row
        // and the 2099 row and drops the day before.
        Assert.Equal(2, Say(new Kosul { ["tarih >="] = ":ay_basi" }));
        // "ara" matches a part of the text: "peyn" finds "Simit, peynir".
        Assert.Equal(1, Say(new Kosul { ["kahvalti ara"] = "peyn" }));
        // The sum keeps the keys of both sides, so Var("tarih") is true, and it yields one row. An
        // empty Kosul reports Bos.
        var birlesik = new Kosul { ["durum"] = "taslak" } + new Kosul { ["durum"] = "yayinlandi", ["tarih <="] = "2099-12-31" };
        Assert.Equal((1, true, false, true), (Say(birlesik), birlesik.Var("tarih"), birlesik.Bos, new Kosul().Bos));
        // Newest first, with one row taken after one skipped: 2099, then the month start, so the
        // month start comes back.
        Assert.Equal(Tr.AyBasi(), app.Listele("menu", null, "tarih DESC", 1, 1).Single().Metin("tarih"));
        app.Kaydet("sinif", new Kayit { ["ad"] = "A", ["kapasite"] = 10, ["aktif"] = 1 });
        app.Kaydet("sinif", new Kayit { ["ad"] = "B", ["kapasite"] = 5, ["aktif"] = 0 });
        // Topla adds over every row (10 + 5 = 15), while Say counts only the row with aktif = 1.
        Assert.Equal((15m, 1), (app.Topla("sinif", "kapasite", null), app.Say("sinif", new Kosul { ["aktif"] = 1 })));
    }

    [Fact]
    public void KaydetBirlestirirDenetlerNumaralarVeKalemleriYazar()
    {
        using var app = Ortak.Yeni();
        // A veli with only a phone number fails with exactly one validation error.
        var h = Assert.Throws<DogrulamaHatasi>(() => app.Kaydet("veli", new Kayit { ["telefon"] = "1" }));
        Assert.Single(h.Hatalar);
        long v = app.Kaydet("veli", new Kayit { ["ad_soyad"] = "Ayşe Kaya", ["telefon"] = "05321234567" });
        // Detail rows are validated too: a row that has only yakinlik makes the whole save fail.
        Assert.Throws<DogrulamaHatasi>(() => app.Kaydet("cocuk", new Kayit { ["ad"] = "A", ["soyad"] = "B" }, null, new[] { new Kayit { ["yakinlik"] = "anne" } }));
        int kayit = app.Db.Satirlar("SELECT * FROM `islem_kaydi`").Count, olay = 0;
        app.Degisti += (_, _) => olay++;
        // An update with an id merges the given fields, so ad_soyad from the insert is kept.
        app.Kaydet("veli", new Kayit { ["eposta"] = "a@b.tr" }, v);
        // The silent option writes no islem_kaydi row and raises no Degisti event, which is why
        // the counts rise by only one.
        app.Kaydet("veli", new Kayit { ["meslek"] = "Hemşire" }, v, null, KaydetSecenek.SessizSecenek);
        var veli = app.Bul("veli", v)!;
        Assert.Equal(("Ayşe Kaya", "a@b.tr", "Hemşire"), (veli.Metin("ad_soyad"), veli.Metin("eposta"), veli.Metin("meslek")));
        Assert.Equal((kayit + 1, 1), (app.Db.Satirlar("SELECT * FROM `islem_kaydi`").Count, olay));

        long c = app.Kaydet("cocuk", new Kayit { ["ad"] = "A", ["soyad"] = "B" }, null, new[]
        {
            new Kayit { ["veli_id"] = v, ["yakinlik"] = "anne", ["teslim"] = "yetkili" },
            new Kayit { ["veli_id"] = v, ["yakinlik"] = "bakici", ["teslim"] = "yetkili" },
        });
        var ilk = app.Kalemler("cocuk", c)[0];
        ilk["not"] = "güncel";
        // Saving with one detail row removes the row that was left out. The kept row has the same
        // id and pin, so it was updated in place rather than recreated.
        app.Kaydet("cocuk", new Kayit(), c, new[] { ilk });
        var kalan = app.Kalemler("cocuk", c).Single();
        Assert.Equal((ilk.Id, ilk.Metin("pin"), "güncel"), (kalan.Id, kalan.Metin("pin"), kalan.Metin("not")));

        long t1 = app.Kaydet("tahsilat", new Kayit { ["tarih"] = "2099-01-01", ["veli_id"] = v, ["tutar"] = 10 });
        long t2 = app.Kaydet("tahsilat", new Kayit { ["tarih"] = "2099-01-02", ["veli_id"] = v, ["tutar"] = 10 });
        // Each collection gets its own receipt number without one being supplied.
        string n1 = app.Bul("tahsilat", t1)!.Metin("makbuz_no"), n2 = app.Bul("tahsilat", t2)!.Metin("makbuz_no");
        Assert.True(n1.Length > 0 && n1 != n2);

        // Kaydet inside Db.Islem joins that transaction, so the exception rolls back the new veli.
        Assert.Throws<Hata>(() => app.Db.Islem(() =>
        {
            app.Kaydet("veli", new Kayit { ["ad_soyad"] = "Geri alınacak" });
            throw new Hata("iptal");
        }));
        Assert.Equal(0, app.Say("veli", new Kosul { ["ad_soyad"] = "Geri alınacak" }));
    }

    [Fact]
    public void SektorAyarlariVarsayilanlarlaKurulur()
    {
        using var app = Ortak.Yeni();
        // Sector settings are populated even in a fresh application. The supplied fallback (0, 99,
        // "00:00") is used only for a key with no value, as the undefined key returning 5 shows.
        Assert.True(app.SektorAyarOndalik("ucret_tam_gun", 0m) > 1000m);
        Assert.Equal(10L, app.SektorAyarTam("gec_tolerans_dk", 99));
        Assert.Equal("18:30", Mg.AyarSaat(app, "kapanis_saati", "00:00"));
        Assert.Equal(5, app.SektorAyar("tanimsiz_ayar", 5));
        // The company name falls back to "kurumumuz" until firma_adi is written.
        Assert.Equal("kurumumuz", Mg.Firma(app));
        app.AyarYaz("firma_adi", "Papatya");
        Assert.Equal("Papatya", Mg.Firma(app));
        Assert.Matches(@"^\d{4}-\d{4}$", Mg.EgitimYili(app));
    }

    [Fact]
    public void KullaniciGirisiVeRolIzinleri()
    {
        using var app = Ortak.Yeni();
        // With no one logged in, the permission check passes and no user is set.
        Assert.True(app.Kimlik.Izin("taksit", "oku") && app.Kimlik.Kullanici == null);
        long s1 = app.Kaydet("sinif", new Kayit { ["ad"] = "Bir" }), s2 = app.Kaydet("sinif", new Kayit { ["ad"] = "İki" });
        foreach (long s in new[] { s1, s2 }) app.Kaydet("cocuk", new Kayit { ["ad"] = "Ç", ["soyad"] = "S", ["sinif_id"] = s, ["kayit_durumu"] = "aktif" });
        long k = app.KullaniciOlustur("Zeynep", "Ogretmen@x.tr", "gizli123", "ogretmen");
        app.Kaydet("personel", new Kayit { ["ad_soyad"] = "Zeynep", ["gorev"] = "ogretmen", ["sinif_id"] = s2, ["kullanici_id"] = k, ["aktif"] = 1 });
        // The stored password column must not contain the plain password.
        Assert.DoesNotContain("gizli123", app.Db.DegerMetin("SELECT `sifre` FROM `kullanici` WHERE `id` = ?", k));
        Assert.False(app.Giris("ogretmen@x.tr", "yanlis"));
        Assert.True(app.Giris("ogretmen@x.tr", "gizli123"));
        Assert.Equal((k, "ogretmen", false), (app.Kimlik.KullaniciId, app.Kimlik.Rol, app.Kimlik.Yonetici));
        Assert.Equal((false, true, false), (app.Kimlik.Izin("taksit", "oku"), app.Kimlik.Izin("gunluk_rapor", "yaz"), Mg.MuhasebeGorur(app)));
        Assert.DoesNotContain("482915", app.KvkkMetin("cocuk_yakin", "pin", "482915"));
        // For a teacher, the list condition keeps only children in the class of the personel row
        // linked to that user, which is s2.
        var liste = app.Listele("cocuk", app.Davranis.ListeKosulu("cocuk", app));
        Assert.Equal(s2, liste.Single().Tam("sinif_id"));
    }

    [Fact]
    public void EklenenKullaniciRoluyleGirerMenuRoleGoreGelir()
    {
        using var app = Ortak.Demo();
        string? hata = null;
        // Keeps the text of the last message whose type is "hata".
        app.Bildirildi += (tur, metin) => hata = tur == "hata" ? metin : hata;
        // Kullanıcılar ekranının eklemesi: KayitIslemleri.Dene içinde KullaniciOlustur.
        Assert.True(KayitIslemleri.Dene(app, () => app.KullaniciOlustur("Gül Aşçı", "gul@demo.local", "asci123", "mutfak")));
        Assert.False(KayitIslemleri.Dene(app, () => app.KullaniciOlustur("Başka", "GUL@demo.local", "baska123", "on_buro")));
        Assert.Contains("e-posta", hata);
        Assert.True(app.Giris("gul@demo.local", "asci123"));
        Assert.Equal("mutfak", app.Kimlik.Rol);

        (string[] Sayfalar, string[] Raporlar) Menu(string eposta)
        {
            Assert.True(app.Giris(eposta, Baslat.DemoSifre));
            // Gorur takes false for pages and true for reports.
            return (app.Davranis.Sayfalar.Keys.Where(a => app.Kimlik.Gorur(a, false)).ToArray(), app.Davranis.Raporlar.Keys.Where(a => app.Kimlik.Gorur(a, true)).ToArray());
        }
        var ogretmen = Menu("ogretmen@demo.local");
        // A teacher sees exactly the kapi and sinif-gunu pages.
        Assert.Equal(new[] { "kapi", "sinif-gunu" }, ogretmen.Sayfalar.Order());
        Assert.Contains("devam", ogretmen.Raporlar);
        Assert.DoesNotContain("alacak-yaslandirma", ogretmen.Raporlar);
        var mutfak = Menu("mutfak@demo.local");
        Assert.Empty(mutfak.Sayfalar);
        Assert.Contains("alerji-matrisi", mutfak.Raporlar);
        var mudur = Menu(Baslat.DemoEposta);
        // The demo admin sees every page and every report.
        Assert.Equal((app.Davranis.Sayfalar.Count, app.Davranis.Raporlar.Count), (mudur.Sayfalar.Length, mudur.Raporlar.Length));
    }

    [Fact]
    public void DegerlerTanimaGoreGosterilir()
    {
        using var app = Ortak.Yeni();
        long s = app.Kaydet("sinif", new Kayit { ["ad"] = "Papatyalar" });
        long c = app.Kaydet("cocuk", new Kayit { ["ad"] = "Defne", ["soyad"] = "Yılmaz", ["sinif_id"] = s });
        Assert.Equal("Defne Yılmaz", app.GorunumAdi("cocuk", c));
        // A foreign key is shown as the referenced record's name, and a choice code as its label.
        Assert.Equal("Papatyalar", app.Goster("cocuk", "sinif_id", s));
        Assert.Equal("Bekleme listesi", app.Goster("cocuk", "kayit_durumu", "bekleme_listesi"));
        // A comma-separated multiple choice is shown as its labels joined by ", ".
        Assert.Equal("Süt, Susam", app.Goster("cocuk", "alerjiler", "sut,susam"));
        Assert.Equal("07.05.2024", app.Goster("cocuk", "dogum_tarihi", "2024-05-07"));
        Assert.Equal("1.234,50 ₺", app.Goster("sozlesme", "net_toplam", 1234.5));
        // 1 and 0 are shown as Evet and Hayır, and null as an empty string.
        Assert.Equal(("Evet", "Hayır", ""), (app.Goster("cocuk", "gezi_izni", 1L), app.Goster("cocuk", "gezi_izni", 0L), app.Goster("cocuk", "notlar", null)));
    }

    [Fact]
    public void TurkceBicimlerVeDonusumler()
    {
        Assert.Equal("1.234,50 ₺", Tr.ParaBicim(1234.5m, "₺"));
        // The trailing zero is dropped: 37.80 becomes "37,8".
        Assert.Equal("37,8", Tr.SayiKisa(37.80m, 4));
        Assert.Equal("binikiyüzelli Türk lirası elli kuruş", Tr.Yaziyla(1250.50m));
        Assert.Equal("0532 123 45 67", Tr.TelefonBicim("5321234567"));
        Assert.Equal("905321234567", Tr.TelefonUluslararasi("0532 123 45 67"));
        // Adding a month clamps to the last valid day: 31 January 2024 plus one month is 29
        // February, since 2024 is a leap year.
        Assert.Equal("2024-02-29", Tr.TarihEkle("2024-01-31", 1, "month"));
        // 29 days remain after 1 September, plus 20 in October, giving 49.
        Assert.Equal(49, Tr.GunFarki("2098-09-01", "2098-10-20"));
        // 13 December 2026 is a Sunday, which is ISO day 7.
        Assert.Equal((7, "Pazar"), (Tr.IsoGun(new DateTime(2026, 12, 13)), Tr.GunAdi(7)));
        Assert.Equal(("05.05.2099 10:40", "05.05.2099"), (Tr.TarihBicim("2099-05-05 10:40:00"), Tr.TarihBicim("2099-05-05")));
        Assert.Equal("2024-05-07", Alan.TarihCoz("07.05.2024"));
        // 0, whitespace and null count as empty, while 1 and "0,5" do not.
        Assert.True(Cevir.Bos(0L) && Cevir.Bos(" ") && Cevir.Bos(null) && !Cevir.Bos(1L) && !Cevir.Bos("0,5"));
        Assert.Equal((12L, 2.5m), (Cevir.Tam("12"), Cevir.Ondalik("2.5")));
    }

    [Fact]
    public void TurkceHarflerleAramaSiralamaVeYazilanSayilar()
    {
        using var app = Ortak.Demo();
        string Bulunan(string q) => app.Listele("cocuk", new Kosul { ["ad ara"] = q }).Single().Metin("ad");
        // Lowercase ç and ö find names starting with Ç and Ö, and Single requires exactly one
        // match each.
        Assert.Equal(("Çınar", "Ömer Asaf"), (Bulunan("çınar"), Bulunan("ömer")));
        var adlar = app.Listele("cocuk", null, "ad ASC").Select(c => c.Metin("ad")).ToList();
        // The order follows the Turkish alphabet: Ç between B and D, İ between E and K, and Ö
        // between N and P. Plain character-code order would put these letters after Z.
        foreach (var (once, ad, sonra) in new[] { ("Bora", "Çınar", "Defne"), ("Emir", "İpek", "Kerem"), ("Nehir", "Ömer Asaf", "Poyraz") })
            Assert.True(adlar.IndexOf(once) >= 0 && adlar.IndexOf(once) < adlar.IndexOf(ad) && adlar.IndexOf(ad) < adlar.IndexOf(sonra), string.Join(", ", adlar));

        decimal? Oku(string s) => Alan.SayiCoz(s, out var d) ? d : null;
        // A dot followed by three digits is taken as grouping (19.500 becomes 19500), "37.8" is
        // read as a decimal, and "1,2,3" is rejected.
        Assert.Equal(new decimal?[] { 1234.5m, 38.5m, 19500m, 37.8m, null }, new[] { "1.234,50", "38,5", "19.500", "37.8", "1,2,3" }.Select(Oku));
        var ates = app.Tanim.Ayarlar.Single(a => a.Anahtar == "ates_esigi");
        Assert.Equal(AlanTurleri.Ondalik, ates.Tur);
        // The setting is stored as text through Cevir.Metin and read back as 38.5.
        app.AyarYaz(ates.Anahtar, Cevir.Metin(Oku("38,5")));
        Assert.Equal(38.5m, app.SektorAyarOndalik("ates_esigi", 0));
    }

    [Fact]
    public void KurulumVeEkranSenaryolariSayfalarinOkuduguAdlarlaGelir()
    {
        using (var yeni = Ortak.Yeni())
        {
            // Kurulum sets the company name and leaves the new admin logged in.
            Baslat.Kurulum(yeni, "Lale Kreşi", "Müdür", "mudur@lale.tr", "sifre123");
            Assert.Equal(("Lale Kreşi", true), (Mg.Firma(yeni), yeni.Kimlik.Yonetici));
        }
        var sektor = new MinikGunceSektoru();
        using var app = Ortak.Demo();
        var senaryolar = sektor.EkranSenaryolari(app).ToList();
        // For each page, the parameter names that page reads. Every property of a page scenario's
        // parameter object must be among them.
        var okunan = new Dictionary<string, string[]>
        {
            ["kapi"] = new[] { "sekme", "islem", "yasak", "cocuk", "q", "sinif" },
            ["tahsilat-masasi"] = new[] { "sekme" },
            ["sinif-gunu"] = new[] { "sinif" },
            ["ucret-hesapla"] = new[] { "cocuk", "kdvDahil", "baslangic", "kistUygula", "kardes", "personel", "pesin", "taksitli" },
        };
        // Targets starting with "s:" name a page after the prefix. Targets starting with "v:" name
        // a table, and their parameter is a record id that must exist.
        foreach (var s in senaryolar.Where(s => s.Hedef.StartsWith("s:")))
            foreach (var p in s.Parametre!.GetType().GetProperties())
                Assert.Contains(p.Name, okunan[s.Hedef[2..]]);
        Assert.Contains(senaryolar, s => s.Hedef == "s:kapi" && s.Parametre!.GetType().GetProperty("yasak") != null);
        foreach (var s in senaryolar.Where(s => s.Hedef.StartsWith("v:")))
            Assert.NotNull(app.Bul(s.Hedef[2..], (long)s.Parametre!));
    }
}
