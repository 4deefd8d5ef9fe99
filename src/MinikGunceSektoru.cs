/*
 * Sets up the nursery sector of the application: brand and login-page texts, plus a Davranislar
 * method that registers hooks by table name on the Davranis builder. These cover defaults,
 * computed columns, before/after save and delete checks, row colours, list filters, detail panels,
 * dashboard widgets, reports, documents and custom pages. Most business rules live in the Mg,
 * MgArayuz, MgRaporlar and MgBelgeler helpers, and this class only wires them to tables. Delete
 * guards count dependent rows and throw Hata to stop the delete. EkranSenaryolari builds screen
 * scenarios from whatever demo data exists and skips any whose lookup finds nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace MinikGunce;

/// <summary>MinikGünce — özel anaokulu/kreş.</summary>
public sealed class MinikGunceSektoru : ArayuzSektoru
{
    /// <summary>
    /// Brand metadata shown on the entry screen; each GirisMaddeleri entry is an icon key and a
    /// text joined by a pipe.
    /// </summary>
    public override Marka Marka { get; } = new()
    {
        Ad = "MinikGünce", AsciiAd = "MinikGunce", UrunKodu = "MG",
        Sektor = "Özel Anaokulu, Kreş ve Gündüz Bakımevi",
        Slogan = "Kayıt, aidat, kapıda güvenli teslim ve sınıfın günlük raporu tek yerde",
        Renk = "#be185d", Ikon = "gulumse", Surum = "1.0.0",
        GirisMaddeleri = new[]
        {
            "kalkan|Kapıda PIN doğrulamalı teslim, teslim yasağı engeli ve geç alma ücreti",
            "zil|“Gelmedi, haber yok” alarmı ve veliye tek tıkla WhatsApp",
            "hesap|Kardeş, personel ve peşin indirim zinciri, KDV ayrıştırma ve taksit planı",
            "pano|Sınıf günü: yemek, uyku, bez ve ruh hali tek dokunuşla, gün sonu yayını",
            "saglik|İlaçta veli onayı ve çift doz koruması, menü–alerji çakışma uyarısı",
        },
    };
    public override string GirisBasligi => "Kayıt, aidat, kapıda güvenli teslim ve sınıfın günlük raporu tek yerde.";
    public override string FirmaEtiketi => "Kurum";
    public override string FirmaOrnegi => "Örn. Papatya Bahçesi Anaokulu ve Kreşi";
    public override string DemoFirmaAdi => "Papatya Bahçesi Anaokulu ve Kreşi";

    /// <summary>
    /// Every registration here is keyed by table name, so renaming a table means changing each
    /// string that refers to it.
    /// </summary>
    public override void Davranislar(Davranis d)
    {
        // ------------------------ sinif ----------------------------------
        d.Varsayilan("sinif", "egitim_yili", app => Mg.EgitimYili(app));
        // Counts only children whose kayit_durumu is aktif; the delete guard for sinif counts
        // children of any status.
        d.Sanal("sinif", "aktif_cocuk", (k, app) => app.Db.DegerTam(
            "SELECT COUNT(*) FROM `cocuk` WHERE `sinif_id` = ? AND `kayit_durumu` = 'aktif'", k.Id));
        // Occupancy percentage, rounded to one decimal by Mg.Yuvarla. A capacity of zero or less
        // yields 0 instead of dividing by zero. Example: 17 active children with capacity 20 gives
        // 17 / 20 × 100 = 85.0, which the row colour below turns yellow.
        d.Sanal("sinif", "doluluk", (k, app) => k.Tam("kapasite") <= 0
            ? 0m : Mg.Yuvarla(app.Db.DegerTam(
                "SELECT COUNT(*) FROM `cocuk` WHERE `sinif_id` = ? AND `kayit_durumu` = 'aktif'", k.Id) / (decimal)k.Tam("kapasite") * 100m, 1));
        // O an okulda olan — yoklamadan geleni, henüz çıkmamış
        d.Sanal("sinif", "iceride", (k, app) => app.Db.DegerTam(
            "SELECT COUNT(*) FROM `yoklama` WHERE `sinif_id` = ? AND `tarih` = ? AND `durum` = 'geldi' AND `cikis_saati` IS NULL",
            k.Id, Tr.Bugun()));
        // eski is null for a new class, so the capacity check runs only on edits. Example:
        // lowering capacity to 12 while 14 children are active throws.
        d.KaydetOnce("sinif", (s, eski, app, _) =>
        {
            if (s.Tam("yas_min_ay") > s.Tam("yas_max_ay"))
                throw new Hata("En küçük yaş, en büyük yaştan büyük olamaz.");
            if (eski != null)
            {
                var aktif = app.Db.DegerTam("SELECT COUNT(*) FROM `cocuk` WHERE `sinif_id` = ? AND `kayit_durumu` = 'aktif'", eski.Id);
                if (s.Tam("kapasite") < aktif)
                    throw new Hata($"Kapasite, sınıftaki aktif çocuk sayısından ({aktif}) küçük olamaz.");
            }
            return s;
        });
        d.SilOnce("sinif", (s, app) =>
        {
            // Counts children of every status, so a class that still has departed or graduated
            // children cannot be deleted either.
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `cocuk` WHERE `sinif_id` = ?", s.Id) > 0)
                throw new Hata("Çocuk kaydı bağlı sınıf silinemez; “Aktif” işaretini kaldırın.");
        });
        // Reads the computed doluluk value from the row: 100 or more is red, 85 to 99.9 is yellow,
        // and anything lower has no colour.
        d.SatirRengi("sinif", (k, _) => k.Ondalik("doluluk") >= 100 ? "kirmizi"
            : k.Ondalik("doluluk") >= 85 ? "sari" : null);

        // ------------------------ personel -------------------------------
        // "Bugün izinde mi?"
        d.Sanal("personel", "bugun_izinli", (k, _) =>
        {
            // Returns 1 or 0. A missing izin_bas means no leave. A missing izin_bit makes the
            // leave a single day equal to the start. The ordinal comparison only orders correctly
            // because both sides share the same sortable date text.
            var bugun = Tr.Bugun();
            if (Cevir.Bos(k["izin_bas"])) return 0;
            var bit = Cevir.Bos(k["izin_bit"]) ? k["izin_bas"] : k["izin_bit"];
            return string.CompareOrdinal(Mg.Gun(k["izin_bas"]), bugun) <= 0
                && string.CompareOrdinal(Mg.Gun(bit), bugun) >= 0 ? 1 : 0;
        });
        // Belge uyarı rengi — sağlık raporu, ilk yardım ve hijyen belgelerinin en yakın bitişi
        d.SatirRengi("personel", (k, _) =>
        {
            // Gathers the non-empty expiry dates after normalising them through Mg.Gun; the
            // earliest one decides the colour.
            var son = new[] { k["saglik_raporu_bitis"], k["ilk_yardim_bitis"], k["hijyen_bitis"] }
                .Where(x => !Cevir.Bos(x)).Select(Mg.Gun).ToList();
            string? min = son.Count > 0 ? son.Min(StringComparer.Ordinal) : null;
            // An inactive staff member is grey whatever their documents say, because this check
            // runs before the expiry checks.
            if (Cevir.Bos(k["aktif"])) return "gri";
            if (min != null && string.CompareOrdinal(min, Tr.Bugun()) < 0) return "kirmizi";
            // There is no colour when no date is set or when the earliest expiry is more than 30
            // days away. The remaining case, expiry between today and 30 days ahead, is yellow.
            if (min == null || string.CompareOrdinal(min, Tr.TarihEkle(Tr.Bugun(), 30)) > 0) return null;
            return "sari";
        });

        // ------------------------ veli -----------------------------------
        d.Sanal("veli", "cocuklar", (k, app) => string.Join(", ",
            app.Db.Satirlar("SELECT DISTINCT c.`id`, c.`ad`, c.`soyad` FROM `cocuk` c JOIN `cocuk_yakin` y ON y.`cocuk_id` = c.`id` WHERE y.`veli_id` = ? ORDER BY c.`id`", k.Id)
               .Select(r => r.Metin("ad") + " " + r.Metin("soyad"))));
        // Bakiye rakamı gelir verisi — muhasebe rolü dışında null
        d.Sanal("veli", "bakiye", (k, app) => Mg.MuhasebeGorur(app) ? (object?)Mg.VeliBakiye(app, k.Id) : null);
        d.DetayEk("veli", (k, app) => MgArayuz.VeliDetay(k, app));
        // Adds the link, installment and payment counts together, so a single related row of any
        // kind blocks the delete.
        d.SilOnce("veli", (v, app) =>
        {
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `cocuk_yakin` WHERE `veli_id` = ?", v.Id)
              + app.Db.DegerTam("SELECT COUNT(*) FROM `taksit` WHERE `veli_id` = ?", v.Id)
              + app.Db.DegerTam("SELECT COUNT(*) FROM `tahsilat` WHERE `veli_id` = ?", v.Id) > 0)
                throw new Hata("Çocuğa, taksite ya da tahsilata bağlı kişi silinemez.");
        });

        // ------------------------ cocuk ----------------------------------
        d.Sanal("cocuk", "yas", (k, app) => Mg.YasMetin(Mg.YasAy(k["dogum_tarihi"])));
        // Child validation and follow-up work are delegated to Mg, which receives the previous row
        // for comparison.
        d.KaydetOnce("cocuk", (c, eski, app, _) => Mg.CocukOnce(c, eski, app));
        d.KaydetSonra("cocuk", (c, eski, app, _) => Mg.CocukSonra(c, eski, app));
        d.DetayEk("cocuk", (k, app) => MgArayuz.CocukDetay(k, app));
        // Sınıf öğretmeni: yalnız kendi sınıfının çocukları
        d.ListeKosul("cocuk", SinifKosulu);
        // The table names come from the fixed array while the child id stays a parameter; the
        // first table with any row stops the delete.
        d.SilOnce("cocuk", (c, app) =>
        {
            // Sözleşme, yoklama, taksit… geçmişin kendisi
            foreach (var t in new[] { "sozlesme", "yoklama", "taksit", "gunluk_rapor", "ilac_talimati", "olay_tutanagi" })
                if (app.Db.DegerTam($"SELECT COUNT(*) FROM `{t}` WHERE `cocuk_id` = ?", c.Id) > 0)
                    throw new Hata("Geçmiş kaydı (sözleşme, yoklama, rapor…) olan çocuk silinemez; kayıt durumunu “Ayrıldı” yapın.");
        });
        // Enables the cocuk action registered at index 0 only while the child's status is aktif.
        d.IslemKosulu("cocuk", 0, (k, app) => k.Metin("kayit_durumu") == "aktif");
        // Waiting-list children are yellow, and departed or graduated children are grey.
        d.SatirRengi("cocuk", (k, _) => k.Metin("kayit_durumu") == "bekleme_listesi" ? "sari"
            : k.Metin("kayit_durumu") is "ayrildi" or "mezun" ? "gri" : null);

        // ------------------------ sozlesme -------------------------------
        d.Varsayilan("sozlesme", "egitim_yili", app => Mg.EgitimYili(app));
        // Contract start and end default to the current term's bounds as returned by Mg.Donem.
        d.Varsayilan("sozlesme", "baslangic", app => Mg.Donem(app).Bas);
        d.Varsayilan("sozlesme", "bitis", app => Mg.Donem(app).Bit);
        // The VAT rate comes from the kdv_orani sector setting, with 10 passed as the default
        // argument.
        d.Varsayilan("sozlesme", "kdv_orani", app => app.SektorAyar("kdv_orani", 10));
        // Takes the first eight characters of the term start, meaning year, dash, month and dash
        // in a year-month-day text, then appends 05. A start shorter than eight characters would
        // throw.
        d.Varsayilan("sozlesme", "ilk_taksit_tarihi", app =>       // dönemin ayının 5'i
            Mg.Donem(app).Bas[..8] + "05");
        // This is the only before-save hook here that passes the line items (kalemler) on to its
        // helper.
        d.KaydetOnce("sozlesme", (s, eski, app, kalemler) => Mg.SozlesmeOnce(s, eski, app, kalemler));
        d.KaydetSonra("sozlesme", (s, eski, app, _) => Mg.SozlesmeSonra(s, eski, app));
        d.DetayEk("sozlesme", (k, app) => MgArayuz.SozlesmeDetay(k, app));
        // Ödeme olan sözleşme silinmez; durumu "Feshedildi" yapılır.
        d.SilOnce("sozlesme", (s, app) =>
        {
            // Sums what has been paid across the contract's installments; anything at or below
            // 0.004 counts as zero so rounding residue does not block deletion.
            if (app.Db.DegerOndalik("SELECT COALESCE(SUM(`odenen`), 0) FROM `taksit` WHERE `sozlesme_id` = ?", s.Id) > 0.004m)
                throw new Hata("Tahsilatı olan sözleşme silinemez; durumunu “Feshedildi” yapın.");
            // Unpaid installments are removed only after the payment check passes, so a blocked
            // delete leaves them in place.
            app.Db.Sorgu("DELETE FROM `taksit` WHERE `sozlesme_id` = ?", s.Id);
        });
        // Once the contract is gone, the guardian's payments are redistributed over the
        // installments that remain.
        d.SilSonra("sozlesme", (s, app) => Mg.VeliDagit(app, s.Tam("veli_id")));
        d.SatirRengi("sozlesme", (k, _) => k.Metin("durum") == "taslak" ? "sari"
            : k.Metin("durum") is "feshedildi" or "tamamlandi" ? "gri" : null);

        // ------------------------ taksit ---------------------------------
        d.KaydetOnce("taksit", (t, eski, app, _) => Mg.TaksitOnce(t, eski, app));
        d.KaydetSonra("taksit", (t, eski, app, _) => Mg.TaksitSonra(t, eski, app));
        // Dağıtılmış tahsilat sessizce uçurulmaz
        d.SilOnce("taksit", (t, _) =>
        {
            // Uses the same 0.004 tolerance as the contract delete, treating sub-cent residue as
            // unpaid.
            if (t.Ondalik("odenen") > 0.004m) throw new Hata("Tahsilat dağıtılmış taksit silinemez; önce ilgili tahsilatı düzeltin.");
        });
        // Redistributes the guardian's payments after the installment is removed.
        d.SilSonra("taksit", (t, app) => Mg.VeliDagit(app, t.Tam("veli_id")));
        d.SatirRengi("taksit", (k, _) =>
        {
            // An open or partly paid installment past its due date is red; this test takes
            // precedence over the status colours below.
            if ((k.Metin("durum") is "acik" or "kismi") && string.CompareOrdinal(Mg.Gun(k["vade_tarihi"]), Tr.Bugun()) < 0) return "kirmizi";
            return k.Metin("durum") == "onay_bekliyor" ? "sari" : k.Metin("durum") == "odendi" ? "yesil"
                : k.Metin("durum") == "iptal" ? "gri" : null;
        });

        // ------------------------ tahsilat -------------------------------
        d.KaydetSonra("tahsilat", (t, eski, app, _) =>   // yalnız bu satırın sahibi yetmez — taşınan/düzeltilen eski veli de dağıtılmalı
        {
            Mg.VeliDagit(app, t.Tam("veli_id"));
            // The second redistribution runs only when an edit moved the payment to a different
            // guardian; a new payment has no eski.
            if (eski != null && eski.Tam("veli_id") != t.Tam("veli_id")) Mg.VeliDagit(app, eski.Tam("veli_id"));
        });
        // Deleting a payment redistributes the remaining payments of its guardian.
        d.SilSonra("tahsilat", (t, app) => Mg.VeliDagit(app, t.Tam("veli_id")));

        // ------------------------ yoklama --------------------------------
        d.KaydetOnce("yoklama", (y, eski, app, _) => Mg.YoklamaOnce(y, eski, app));
        d.KaydetSonra("yoklama", (y, eski, app, _) => Mg.YoklamaSonra(y, eski, app));
        d.SilOnce("yoklama", (y, app) => Mg.YoklamaSil(y, app));
        d.ListeKosul("yoklama", SinifKosulu);
        // An absence with no parent notice is red; otherwise any late-pickup fee above zero is
        // yellow.
        d.SatirRengi("yoklama", (k, _) => k.Metin("durum") == "gelmedi" && Cevir.Bos(k["veli_bildirdi"]) ? "kirmizi"
            : k.Ondalik("gec_ucret") > 0 ? "sari" : null);

        // ------------------------ gunluk_rapor ---------------------------
        d.KaydetOnce("gunluk_rapor", (r, eski, app, _) => Mg.RaporOnce(r, eski, app));
        d.DetayEk("gunluk_rapor", (k, app) => MgArayuz.RaporDetay(k, app));
        d.ListeKosul("gunluk_rapor", SinifKosulu);

        // ------------------------ ilac_talimati --------------------------
        d.KaydetOnce("ilac_talimati", (t, eski, app, _) => Mg.TalimatOnce(t, eski, app));
        d.DetayEk("ilac_talimati", (k, app) => MgArayuz.TalimatDetay(k, app));
        d.ListeKosul("ilac_talimati", SinifKosulu);
        d.SilOnce("ilac_talimati", (t, app) =>
        {
            // An instruction that already has administration records cannot be deleted.
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `ilac_verme` WHERE `talimat_id` = ?", t.Id) > 0)
                throw new Hata("Verme kaydı olan talimat silinemez; durumunu “İptal” yapın.");
        });
        // Awaiting-approval instructions are yellow; completed or cancelled ones are grey.
        d.SatirRengi("ilac_talimati", (k, _) => k.Metin("durum") == "onay_bekliyor" ? "sari"
            : k.Metin("durum") is "tamamlandi" or "iptal" ? "gri" : null);

        // ------------------------ ilac_verme -----------------------------
        d.KaydetOnce("ilac_verme", (v, eski, app, _) => Mg.VermeOnce(v, eski, app));
        d.ListeKosul("ilac_verme", SinifKosulu);

        // ------------------------ olay_tutanagi --------------------------
        d.KaydetOnce("olay_tutanagi", (o, eski, app, _) => Mg.OlayOnce(o, eski, app));
        d.ListeKosul("olay_tutanagi", SinifKosulu);
        // A severe incident is red regardless of status; an open one is yellow.
        d.SatirRengi("olay_tutanagi", (k, _) => k.Metin("siddet") == "ciddi" ? "kirmizi"
            : k.Metin("durum") == "acik" ? "sari" : null);

        // ------------------------ menu -----------------------------------
        d.Sanal("menu", "cakisan", (k, app) => Mg.MenuCakisma(app, k, null).Count);
        d.DetayEk("menu", (k, app) => MgArayuz.MenuDetay(k, app));
        // Reads the computed cakisan count; any conflict makes the menu row red.
        d.SatirRengi("menu", (k, _) => k.Tam("cakisan") > 0 ? "kirmizi" : null);

        // ------------------------ pano -----------------------------------
        d.PanoOzel(6, MgArayuz.PanoGelmeyen);
        d.PanoOzel(7, MgArayuz.PanoIlac);
        d.PanoOzel(8, MgArayuz.PanoOran);
        d.PanoOzel(9, MgArayuz.PanoMenu);

        // ------------------------ raporlar -------------------------------
        d.Rapor("doluluk", MgRaporlar.Doluluk);
        d.Rapor("alacak-yaslandirma", MgRaporlar.Yaslandirma);
        d.Rapor("devam", MgRaporlar.Devam);
        d.Rapor("alerji-matrisi", MgRaporlar.Alerji);

        // ------------------------ belgeler -------------------------------
        d.BelgeYaz("kayit-sozlesmesi", MgBelgeler.KayitSozlesmesi);
        d.BelgeYaz("makbuz", MgBelgeler.Makbuz);
        d.BelgeYaz("acil-durum-karti", MgBelgeler.AcilDurumKarti);

        // ------------------------ sayfalar -------------------------------
        d.Sayfa("kapi", KapiSayfasi.Ciz);
        d.Sayfa("sinif-gunu", SinifGunuSayfasi.Ciz);
        d.Sayfa("ucret-hesapla", UcretHesaplaSayfasi.Ciz);
        d.Sayfa("tahsilat-masasi", TahsilatMasasiSayfasi.Ciz);

        // Display names for the teslim_engeli and hatirlatma action keys.
        d.IslemAdi("teslim_engeli", "Teslim engellendi");
        d.IslemAdi("hatirlatma", "Gecikme hatırlatması");
        d.Demo(MgDemo.Yukle);
        // Test registrations are added to the same builder after everything else.
        MgTestler.Kaydet(d);
    }

    /// <summary>
    /// An empty class condition becomes null, which leaves the list unfiltered instead of applying
    /// an empty filter.
    /// </summary>
    private static Kosul? SinifKosulu(Uygulama app)
    {
        var kosul = Mg.SinifKosul(app);
        return kosul.Bos ? null : kosul;
    }

    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        var bugun = Tr.Bugun();

        // Kapı ekranı — Asya okuldaysa onun kartı, değilse bugün içeride olan ilk çocuk
        var asya = app.Listele("cocuk", new Kosul { ["ad"] = "Asya", ["kayit_durumu"] = "aktif" }, null, 1).FirstOrDefault();
        // Prefers a specific demo child when today's attendance shows the child arrived and not
        // yet left. Otherwise it takes the lowest-id such attendance of the day. A result of 0 is
        // treated as no candidate.
        var teslimEdilecek = asya != null && (Mg.YoklamaBugun(app, asya.Id) is { } kb && kb.Metin("durum") == "geldi" && Cevir.Bos(kb["cikis_saati"]))
            ? asya.Id : app.Db.DegerTam(
                "SELECT `cocuk_id` FROM `yoklama` WHERE `tarih` = ? AND `durum` = 'geldi' AND `cikis_saati` IS NULL ORDER BY `id` LIMIT 1", bugun);
        if (teslimEdilecek != 0)
            yield return new EkranSenaryosu("sayfa-kapi-teslim", "s:kapi", new { cocuk = teslimEdilecek, islem = "cikis" });
        // Uses the first child from Mg.Gelmeyenler to show the arrival form.
        var gelmeyen = Mg.Gelmeyenler(app).FirstOrDefault();
        if (gelmeyen != null)
            yield return new EkranSenaryosu("sayfa-kapi-giris", "s:kapi", new { cocuk = gelmeyen.Cocuk.Id, islem = "giris" });
        // The absent-children tab and the pickup-ban scenario need no database lookup and are
        // always yielded.
        yield return new EkranSenaryosu("sayfa-kapi-gelmeyen", "s:kapi", new { sekme = "gelmeyen" });
        yield return new EkranSenaryosu("sayfa-kapi-yasak", "s:kapi", new
        {
            yasak = "TESLİM YASAĞI: Cengiz Korkmaz bu çocuğu teslim alamaz (Bursa 3. Aile Mahkemesi koruma kararı — teslim yasak, görürseniz müdüre haber verin).",
        });

        // Uses the lowest-id class that is both an infant class and active.
        if (app.Listele("sinif", new Kosul { ["bebek_sinifi"] = 1, ["aktif"] = 1 }, "id ASC", 1).FirstOrDefault() is { } bs)
            yield return new EkranSenaryosu("sayfa-sinif-gunu-bebek", "s:sinif-gunu", new { sinif = bs.Id });

        if (app.Listele("cocuk", new Kosul { ["kayit_durumu"] = "on_kayit" }, "id ASC", 1).FirstOrDefault() is { } on)
            yield return new EkranSenaryosu("sayfa-ucret-hesapla-cocuk", "s:ucret-hesapla", new { cocuk = on.Id });

        // Shows the prorated fee calculation with a start 50 days after the term start and every
        // discount flag turned on.
        if (app.Listele("cocuk", new Kosul { ["ad"] = "Mert", ["kayit_durumu"] = "aktif" }, null, 1).FirstOrDefault() is { } mert)
            yield return new EkranSenaryosu("sayfa-ucret-hesapla-kist", "s:ucret-hesapla", new
            {
                cocuk = mert.Id, kdvDahil = "1", baslangic = Tr.TarihEkle(Mg.Donem(app).Bas, 50), kistUygula = "1",
                kardes = "1", personel = "1", pesin = "1", taksitli = "1",
            });

        yield return new EkranSenaryosu("sayfa-tahsilat-masasi-gec-alma", "s:tahsilat-masasi", new { sekme = "gec-alma" });
        yield return new EkranSenaryosu("sayfa-tahsilat-masasi-ek-ucret", "s:tahsilat-masasi", new { sekme = "ek-ucret" });

        if (app.Listele("sozlesme", new Kosul { ["durum"] = "feshedildi" }, "id ASC", 1).FirstOrDefault() is { } fes)
            yield return new EkranSenaryosu("liste-sozlesme-fesih", "v:sozlesme", fes.Id);
        // The key "kardes_indirim >" carries its comparison operator, so only active contracts
        // with a positive sibling discount match.
        if (app.Listele("sozlesme", new Kosul { ["durum"] = "aktif", ["kardes_indirim >"] = 0 }, "id ASC", 1).FirstOrDefault() is { } kar)
            yield return new EkranSenaryosu("liste-sozlesme-kardes", "v:sozlesme", kar.Id);

        if (Mg.MenuGun(app, bugun) is { } bm)
            yield return new EkranSenaryosu("liste-menu-bugun", "v:menu", bm.Id);
        if (asya != null) yield return new EkranSenaryosu("liste-cocuk-yasakli", "v:cocuk", asya.Id);

        // Picks the guardian whose overdue open or partly paid installments have the largest
        // combined kalan.
        var geciken = app.Db.DegerTam(
            "SELECT `veli_id` FROM `taksit` WHERE `durum` IN ('acik','kismi') AND `vade_tarihi` < ? GROUP BY `veli_id` ORDER BY SUM(`kalan`) DESC LIMIT 1", bugun);
        if (geciken != 0) yield return new EkranSenaryosu("liste-veli-geciken", "v:veli", geciken);

        // Shows the most recent published daily report, ordered by tarih descending.
        if (app.Listele("gunluk_rapor", new Kosul { ["durum"] = "yayinlandi" }, "tarih DESC", 1).FirstOrDefault() is { } raporYay)
            yield return new EkranSenaryosu("liste-gunluk-rapor-yayin", "v:gunluk_rapor", raporYay.Id);
    }
}
