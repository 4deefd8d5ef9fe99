/*
 * Builds the door screen for daily arrivals and pick-ups in one of four forms, chosen from the
 * page parameters in order: a pick-up-ban screen, a per-child entry or hand-over form, a tab
 * listing children who are absent without notice, or today's door list with counts and filters.
 * Every button leads back here through the local Gec, which replaces all page parameters and
 * redraws the page. Data actions run through Calistir, which checks class access first. Calistir
 * also sends pick-up-ban errors to the ban screen. KisiSatiri builds one relative row, and the
 * hand-over button reads the radio buttons it collects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MinikGunce;

public static class KapiSayfasi {
    /// <summary>
    /// Used so that ids written into page parameters and shown counts do not vary with the user's
    /// locale.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public static object Ciz(CY.Veri.Uygulama app, CY.Veri.SayfaBaglami b) {
        var bugun = CY.Veri.Tr.Bugun();
        // The tab can take only two values; any other or missing value falls back to the door tab.
        string sekme = Mg.S(b.Al("sekme")) == "gelmeyen" ? "gelmeyen" : "kapi";
        string ks = Mg.S(b.Al("cocuk"));
        // A numeric cocuk parameter wins; when it is absent or not numeric and the page was opened
        // as a child view (v = "cocuk"), the child id comes from the page's own Id, with 0 meaning
        // no child.
        var cid = CY.Veri.Cevir.SayisalMi(ks) ? CY.Veri.Cevir.Tam(ks) : 0L; if (cid == 0 && Mg.S(b.Al("v")) == "cocuk") cid = b.Id ?? 0;

        // Replaces every page parameter with the public properties of p, turning each into a
        // string in invariant culture, then redraws. For example, Gec(new { cocuk = 5, islem =
        // "giris" }) leaves exactly cocuk = "5" and islem = "giris". Gec(null) and Gec(new { })
        // both clear everything.
        void Gec(object p) {   // p == null ise ana ekrana
            // Clearing first matters: if earlier keys such as yasak or cocuk stayed behind, the
            // redraw would reopen the previous screen.
            b.Parametreler.Clear();
            if (p != null)
                foreach (var ozellik in p.GetType().GetProperties())
                    b.Parametreler[ozellik.Name] = Convert.ToString(ozellik.GetValue(p), Inv);
            b.Yenile();
        }

        string islem = Mg.S(b.Al("islem"));
        var erisim = Mg.SinifKosul(app);
        string yasak = Mg.S(b.Al("yasak"));

        // Passes for any non-zero id when the access condition is empty, without querying.
        // Otherwise the child must match the user's class condition, so a count of zero means no
        // access.
        bool Var(long id) => id != 0 && (erisim.Bos || app.Say("cocuk", erisim + new CY.Veri.Kosul { ["id"] = id }) > 0);

        // Runs a data action after the access check and announces a "yoklama" change only if the
        // action finishes without throwing. Only CY.Veri.Hata is caught here; other exceptions
        // reach the caller.
        void Calistir(long id, string islemAdi, Action fn, object hataSonrasi) {
            try {
                if (!Var(id)) throw new CY.Veri.Hata("Çocuk bulunamadı ya da bu çocuğa erişim yetkiniz yok.");
                fn();
                CY.Arayuz.KayitIslemleri.Duyur("yoklama", 0);
            } catch (CY.Veri.Hata ex) {
                string metin = Mg.HataMetni(ex);
                // A message starting with this prefix (compared ordinally, so case and the dotted
                // İ must match) is logged against the child and opens the ban screen with that
                // text, instead of only showing a notification.
                if (metin.StartsWith("TESLİM YASAĞI", StringComparison.Ordinal)) {
                    app.KayitEkle("teslim_engeli", "cocuk", id, metin);
                    Gec(new { yasak = metin });
                    return;
                }
                app.Bildir("hata", metin);
                // hataSonrasi names the parameters to reload after an ordinary error; with null
                // the current form stays as it is.
                if (hataSonrasi != null) Gec(hataSonrasi);
            }
        }

        // ---- TESLİM YASAĞI ENGELİ ----
        if (yasak.Length > 0)
            return new CY.Arayuz.SayfaIcerigi(CY.Arayuz.Ui.Kart(CY.Arayuz.Ui.Dikey(12,
                CY.Arayuz.Ui.Uyari(yasak, "hata", "TESLİM YASAĞI"),
                CY.Arayuz.Ui.ZenginYazi(("Çocuğu teslim etmeyin.", true), " Müdürü arayın; gerekirse 112 / 155’e haber verin. Deneme işlem kaydına yazıldı."),
                CY.Arayuz.Ui.Buton("Kapı ekranına dön", "ikincil", "geri", () => Gec(null))), "Teslim engellendi",
                null, null, default), "Teslim engellendi");

        // Both tabs reset every other parameter, so switching tabs drops any selected child,
        // search text or class filter.
        var sekmeler = CY.Arayuz.Ui.Segment(new[] {
            ("Giriş / teslim", sekme == "kapi", (Action)(() => Gec(null))),
            ("Gelmedi, haber yok", sekme == "gelmeyen", (Action)(() => Gec(new { sekme = "gelmeyen" })))});

        // The closing time appears in the late-fee warning and the list subtitle; "18:30" is the
        // fallback passed in when the setting is missing.
        string kapanis = Mg.AyarSaat(app, "kapanis_saati", "18:30");

        // A child view opens only on the door tab; with sekme = "gelmeyen" the cocuk parameter is
        // ignored.
        if (cid != 0 && sekme == "kapi") {
            var c = app.Bul("cocuk", cid);
            // Catches both an unknown id and a child outside the user's classes, and gives the
            // same message for either.
            if (c == null || !Var(cid)) return CY.Arayuz.Ui.Dikey(16, sekmeler,
                CY.Arayuz.Ui.Kart(CY.Arayuz.Ui.Bos("Çocuk bulunamadı.", "ara",
                    CY.Arayuz.Ui.Buton("Kapı ekranı", "ikincil", "geri", () => Gec(new { }))), null, null, null, default));
            var yoklama = Mg.YoklamaBugun(app, cid);
            // The && binds tighter than ||, so the mode is cikis when the request asks for it
            // explicitly, or when no action was given and the child arrived today and has not left
            // yet. For example, islem = "" with durum "geldi" and an empty cikis_saati gives
            // cikis. islem = "giris" always gives giris.
            string mod = islem == "cikis" || islem.Length == 0 && yoklama != null && yoklama.Metin("durum") == "geldi" && CY.Veri.Cevir.Bos(yoklama["cikis_saati"]) ? "cikis" : "giris";
            var yakinlar = Mg.Yakinlar(app, cid);
            // The header carries a class badge, or "Sınıfsız" when sinif_id is empty, followed by
            // one red badge per allergy.
            var ustS = new List<System.Windows.UIElement> { CY.Arayuz.Ui.Rozet(CY.Veri.Cevir.Bos(c["sinif_id"]) ? "Sınıfsız" : app.GorunumAdi("sinif", c.Tam("sinif_id")), "mavi", true) };
            foreach (string a in Mg.Liste(c["alerjiler"])) ustS.Add(CY.Arayuz.Ui.Rozet(Mg.AlerjiAdi(a), "kirmizi", true));
            var ust = CY.Arayuz.Ui.Dikey(6, CY.Arayuz.Ui.Baslik(c.Metin("ad") + " " + c.Metin("soyad"), 2), MgArayuz.RozetSatiri(ustS));

            if (mod == "giris") {
                var secenekler = new List<CY.Arayuz.SecimOgesi>();
                // Relatives marked yasakli are left out of the "brought by" choices. A name that
                // is already listed is skipped, so the first relation shown for a name is the one
                // kept.
                foreach (var y in yakinlar) {
                    if (y.Satir.Metin("teslim") == "yasakli") continue;
                    string kisi = y.Kisi.Metin("ad_soyad");
                    if (secenekler.All(s => s.Deger != kisi))
                        secenekler.Add(new CY.Arayuz.SecimOgesi(kisi, kisi + " (" + app.Goster("cocuk_yakin", "yakinlik", y.Satir["yakinlik"]) + ")"));
                }
                // "Servis" is always added last, so secenekler[0] on the next line exists even
                // with no relatives, and it becomes the default only then.
                secenekler.Add(new CY.Arayuz.SecimOgesi("Servis", "Servis"));
                var getiren = CY.Arayuz.Ui.Secim("Getiren", secenekler, secenekler[0].Deger);
                // These bounds limit the optional temperature field to 34–43 °C.
                decimal atesMin = 34, atesMaks = 43;
                var ates = CY.Arayuz.Ui.Sayi("Ateş (°C, isteğe bağlı)", null, 1, "°C", false, null, null, atesMin, atesMaks);
                var gozlem = CY.Arayuz.Ui.Metin("Gözlem notu", null, "ör. dizinde sıyrık var, uykusuz geldi");
                // No reload target is given for errors, so a failed save keeps the filled form. On
                // success the confirmation is a warning or a success depending on the first value
                // of the returned pair, and the page goes back to the list.
                void Kaydet() => Calistir(cid, "giris", () => {
                    var (uyari, mesaj) = Mg.Giris(app, cid, Mg.S(getiren.SeciliDeger), ates.Deger, Mg.S(gozlem.Deger));
                    app.Bildir(uyari ? "uyari" : "basari", mesaj);
                    Gec(new { });
                }, null);
                var k = CY.Arayuz.Ui.Dikey(14, ust);
                // Shown when today already has a record with another status. The status is turned
                // into its label through YoklamaDurum, falling back to the raw value.
                if (yoklama != null && yoklama.Metin("durum") != "geldi")
                    k.Children.Add(CY.Arayuz.Ui.Uyari("Bugün “" + (Mg.YoklamaDurum.TryGetValue(yoklama.Metin("durum"), out var dm) ? dm : yoklama.Metin("durum")) + "” olarak işaretlenmiş; giriş yapılırsa “Geldi” olur.", "bilgi"));
                k.Children.Add(CY.Arayuz.Ui.Form((getiren, CY.Arayuz.AlanGenisligi.UcteBir), (ates, CY.Arayuz.AlanGenisligi.UcteBir), (gozlem, CY.Arayuz.AlanGenisligi.UcteBir)));
                k.Children.Add(CY.Arayuz.Ui.Yatay(8, CY.Arayuz.Ui.Buton("Girişi kaydet", "basari", "giris", Kaydet), CY.Arayuz.Ui.Buton("Vazgeç", "hayalet", null, () => Gec(new { }))));
                return new CY.Arayuz.SayfaIcerigi(CY.Arayuz.Ui.Dikey(16, sekmeler, CY.Arayuz.Ui.Kart(k, "Sabah girişi")), "Kapı: giriş");
            }

            // The hand-over form needs today's arrival with status geldi. Otherwise the button
            // reopens the child with islem = "giris".
            if (yoklama == null || yoklama.Metin("durum") != "geldi")
                return CY.Arayuz.Ui.Dikey(16, sekmeler, CY.Arayuz.Ui.Kart(CY.Arayuz.Ui.Dikey(12, ust,
                    CY.Arayuz.Ui.Uyari("Bugün girişi yapılmamış; teslim için önce giriş kaydedin.", "uyari"),
                    CY.Arayuz.Ui.Buton("Giriş yap", "ana", "giris", () => Gec(new { cocuk = cid, islem = "giris" }))), "Teslim"));
            // A filled exit time means the child was already handed over, so only a read-only
            // summary is shown.
            if (!CY.Veri.Cevir.Bos(yoklama["cikis_saati"]))
                return CY.Arayuz.Ui.Dikey(16, sekmeler, CY.Arayuz.Ui.Kart(CY.Arayuz.Ui.Dikey(12, ust,
                    CY.Arayuz.Ui.Uyari("Çocuk " + Mg.Hm(yoklama["cikis_saati"]) + " saatinde " + (CY.Veri.Cevir.Bos(yoklama["teslim_alan_id"]) ? string.Empty : app.GorunumAdi("veli", yoklama.Tam("teslim_alan_id"))) + " kişisine teslim edildi.", "basari")), "Teslim"));
            var td = CY.Arayuz.Ui.Dikey(14, ust);
            // Getiren and fever appear only when they are present, for example "Giriş 08:12 ·
            // getiren: … · ateş 36.6 °C".
            string girisOzeti = "Giriş " + Mg.Hm(yoklama["giris_saati"]) + (Mg.S(yoklama["getiren"]).Length > 0 ? " · getiren: " + yoklama.Metin("getiren") : string.Empty) + (yoklama["ates"] != null ? " · ateş " + CY.Veri.Tr.SayiKisa(yoklama["ates"], 4) + " °C" : string.Empty);
            td.Children.Add(CY.Arayuz.Ui.Yazi(girisOzeti, true, 13, false, true));
            var radyolar = new List<System.Windows.Controls.RadioButton>();
            var liste = new System.Windows.Controls.StackPanel();
            // The group name includes the child id so that all radios for this child share one
            // group and only one can be checked.
            string grup = "teslim" + cid;
            // A banned relative gets a red warning above the list but still gets a row and a
            // radio. Only the first relative is preselected, and only when marked yetkili;
            // otherwise nothing is checked.
            for (int i = 0; i < yakinlar.Count; i++) {
                var y = yakinlar[i]; string teslimDurumu = y.Satir.Metin("teslim");
                if (teslimDurumu == "yasakli") td.Children.Add(CY.Arayuz.Ui.Uyari("TESLİM YASAKLI: " + y.Kisi.Metin("ad_soyad") + (Mg.S(y.Satir["not"]).Length > 0 ? " — " + y.Satir.Metin("not") : string.Empty), "hata"));
                liste.Children.Add(KisiSatiri(app, y, grup, i == 0 && teslimDurumu == "yetkili", radyolar));
            }
            // Computed for the current time, so the warning shows what a hand-over at this moment
            // would cost; it appears only when the fee is above zero.
            var (gecDakika, gecUcret) = Mg.GecAlma(app, Mg.SimdiSaat());
            if (gecUcret > 0) td.Children.Add(CY.Arayuz.Ui.Uyari("Kapanış " + kapanis + " · şu an teslim edilirse geç alma " + gecDakika + " dk, ücret " + CY.Veri.Tr.ParaBicim(gecUcret, "₺") + " (müdür onayıyla cariye yazılır).", "uyari"));
            td.Children.Add(yakinlar.Count > 0 ? liste : CY.Arayuz.Ui.Uyari("Bu çocuk için yakın tanımlanmamış; çocuk kartından teslim yetkililerini ekleyin.", "hata"));
            var dogrSecenek = new List<CY.Arayuz.SecimOgesi> { new CY.Arayuz.SecimOgesi("pin", "PIN kodu"), new CY.Arayuz.SecimOgesi("kimlik", "Kimlik kontrolü (PIN yok)") };
            // The manager-approval option is offered only to users with Yonetici.
            if (app.Kimlik.Yonetici) dogrSecenek.Add(new CY.Arayuz.SecimOgesi("yonetici", "Müdür onayıyla"));
            var dogr = CY.Arayuz.Ui.Secim("Doğrulama", dogrSecenek, "pin");
            var pin = CY.Arayuz.Ui.Sifre("Teslim PIN (6 hane)");
            var btn = CY.Arayuz.Ui.Buton("Teslim et", "basari", "onay", () => {
                // Reads the person id that KisiSatiri stored in Tag for the checked radio; with
                // none checked, vid is 0 and goes on to Mg.Cikis as is.
                var r = radyolar.FirstOrDefault(x => x.IsChecked == true); long vid = r?.Tag is long l ? l : 0;
                Calistir(cid, "cikis", () => {
                    var fis = Mg.Cikis(app, cid, vid, pin.Deger, Mg.S(dogr.SeciliDeger));
                    // A positive late fee on the returned record turns the notice into a warning
                    // and adds the minutes and amount.
                    app.Bildir(fis.Ondalik("gec_ucret") > 0 ? "uyari" : "basari",
                        app.GorunumAdi("cocuk", cid) + ", " + app.GorunumAdi("veli", fis.Tam("teslim_alan_id")) + " kişisine teslim edildi ("
                        + Mg.Hm(fis["cikis_saati"]) + ")."
                        + (fis.Ondalik("gec_ucret") > 0 ? " Geç alma: " + fis.Tam("gec_dakika") + " dk, " + CY.Veri.Tr.ParaBicim(fis["gec_ucret"], "₺") + " — müdür onayına düştü." : string.Empty));
                    Gec(null);
                }, null);
            });
            td.Children.Add(CY.Arayuz.Ui.Form((dogr, CY.Arayuz.AlanGenisligi.Yarim), (pin, CY.Arayuz.AlanGenisligi.Yarim)));
            td.Children.Add(CY.Arayuz.Ui.Yatay(8, btn, CY.Arayuz.Ui.Buton("Vazgeç", "hayalet", null, () => Gec(new { }))));
            return new CY.Arayuz.SayfaIcerigi(CY.Arayuz.Ui.Dikey(16, sekmeler, CY.Arayuz.Ui.Kart(td, "Güvenli teslim")), "Kapı: teslim");
        }

        // ---- GELMEDEN HABER VERMEYEN ----
        if (sekme == "gelmeyen") {
            // "09:30" is the fallback used when the alarm time setting is missing.
            string alarm = Mg.AyarSaat(app, "alarm_saati", "09:30");
            var liste = Mg.Gelmeyenler(app);
            // Values of 6 and up take the weekend notice. On other days, a current time at or past
            // the alarm shows a red count when the list is not empty and no notice when it is.
            // Before the alarm an information notice is shown. Times are compared ordinally as
            // text, for example "09:45" ≥ "09:30", which holds only while both use the same
            // zero-padded HH:mm form.
            UIElement uyari = CY.Veri.Tr.IsoGun(CY.Veri.Saat.Simdi) < 6
                ? ((string.CompareOrdinal(Mg.SimdiSaat(), alarm) >= 0) ? (liste.Count > 0 ? CY.Arayuz.Ui.Uyari(liste.Count + " çocuk alarm saatinde gelmedi ve veli haber vermedi. Velilere ulaşın.", "hata") : null)
                : CY.Arayuz.Ui.Uyari("Alarm saati " + alarm + ". Henüz alarm saati gelmedi; liste şu an gelmemiş olanları gösteriyor.", "bilgi"))
                : CY.Arayuz.Ui.Uyari("Hafta sonu: liste bilgi amaçlıdır.", "bilgi");
            var satirlar = new List<object[]>();
            foreach (var g in liste) {
                long cocukId = g.Cocuk.Id;
                // The payer parent is read with a parameterised query. With no odeyen_veli_id the
                // Veli column shows "—" and no WhatsApp button is made.
                var veli = CY.Veri.Cevir.Bos(g.Cocuk["odeyen_veli_id"]) ? null : app.Db.Satir("SELECT `ad_soyad`, `telefon` FROM `veli` WHERE `id` = ?", g.Cocuk.Tam("odeyen_veli_id"));
                string wa = veli != null ? Mg.WhatsApp(veli.MetinVeyaNull("telefon"), "Merhaba " + veli.Metin("ad_soyad") + ", " + g.Cocuk.Metin("ad") + " bugün henüz " + Mg.Firma(app) + "’na gelmedi. Her şey yolunda mı? Bilgi verirseniz seviniriz.") : null;
                // Declared inside the loop so each row's buttons keep their own cocukId. The islem
                // parameter hides the outer page parameter of the same name. Errors reload the
                // same tab, and the three known actions each get their own confirmation text.
                System.Windows.Controls.Button EylemBtn(string islem, string etiket, string tur) => CY.Arayuz.Ui.Buton(etiket, tur, null, () => {
                    Calistir(cocukId, islem, () => {
                        Mg.GelmediIsaretle(app, cocukId, islem);
                        app.Bildir("basari", app.GorunumAdi("cocuk", cocukId) + ": " + (islem == "bildirdi" ? "veli bildirdi, izinli işaretlendi." : islem == "ulasildi" ? "veliye ulaşıldı." : "veliye ulaşılamadı olarak işaretlendi."));
                        Gec(new { sekme = "gelmeyen" });
                    }, new { sekme = "gelmeyen" });
                });
                // The cell order must match the six columns defined below. A row with no
                // attendance record gets a grey "Aranmadı" badge instead of the call status.
                satirlar.Add(new object[] {
                    CY.Arayuz.Ui.Baglanti(g.Cocuk.Metin("ad") + " " + g.Cocuk.Metin("soyad"), () => CY.Arayuz.Gezgin.Ac("cocuk", cocukId)),
                    CY.Veri.Cevir.Bos(g.Cocuk["sinif_id"]) ? "—" : app.GorunumAdi("sinif", g.Cocuk.Tam("sinif_id")),
                    veli != null ? (object)CY.Arayuz.Ui.IkiSatir(veli.Metin("ad_soyad"), CY.Veri.Tr.TelefonBicim(veli.MetinVeyaNull("telefon")), false) : "—",
                    wa != null ? (UIElement)CY.Arayuz.Ui.Buton("WhatsApp", "ikincil", "whatsapp", () => CY.Arayuz.Ileti.Baglanti(wa)) : null,
                    g.Yoklama != null ? CY.Arayuz.Ui.SecimRozeti(app, "yoklama", "arama_durumu", g.Yoklama["arama_durumu"]) : CY.Arayuz.Ui.Rozet("Aranmadı", "gri", true),
                    MgArayuz.RozetSatiri(new UIElement[] { EylemBtn("bildirdi", "Veli bildirdi", "ikincil"), EylemBtn("ulasildi", "Ulaşıldı", "basari"), EylemBtn("ulasilamadi", "Ulaşılamadı", "tehlike") })});
            }
            // The result column has a minimum width of 300 so that the three action buttons fit.
            var tabloG = CY.Arayuz.Ui.Tablo(
                [new CY.Arayuz.TabloSutunu("Çocuk", false, "1.2*", 0, false),
                    new CY.Arayuz.TabloSutunu("Sınıf", false, "Auto", 0, false),
                    new CY.Arayuz.TabloSutunu("Veli", false, "1.3*", 0, false),
                    new CY.Arayuz.TabloSutunu(string.Empty, false, "Auto", 0, false),
                    new CY.Arayuz.TabloSutunu("Arama", false, "Auto", 0, false),
                    new CY.Arayuz.TabloSutunu("Sonuç", false, "2*", 300, false)],
                satirlar, null, null, "Gelmeyen ve haber vermeyen çocuk yok.", false, null, true);
            return new CY.Arayuz.SayfaIcerigi(CY.Arayuz.Ui.Dikey(16, sekmeler, uyari, CY.Arayuz.Ui.Kart(tabloG, "Bugün gelmeyenler")), "Kapı: gelmedi, haber yok");
        }

        // ---- KAPI LİSTESİ ----
        string q = Mg.S(b.Al("q")), sk = Mg.S(b.Al("sinif"));
        long fSinif = CY.Veri.Cevir.SayisalMi(sk) ? CY.Veri.Cevir.Tam(sk) : 0;
        // Only active enrolments are listed, always narrowed by the user's class condition.
        var kosul = new CY.Veri.Kosul { ["kayit_durumu"] = "aktif" } + erisim;
        // The class filter applies only to users who can see all classes. Restricted users are
        // already limited by erisim, and the picker is hidden from them below.
        if (fSinif != 0 && erisim.Bos) kosul["sinif_id"] = fSinif;
        if (q.Length > 0) kosul["ad ara"] = q;
        var cocuklar = app.Listele("cocuk", kosul, "ad ASC, soyad ASC");
        var bugunYoklama = new Dictionary<long, CY.Veri.Kayit>();
        // Today's attendance is indexed by child id. If two rows share a child, the later one
        // overwrites the earlier; rows for children outside the list are never looked up.
        foreach (var y in app.Db.Satirlar("SELECT * FROM `yoklama` WHERE `tarih` = ?", bugun)) bugunYoklama[y.Tam("cocuk_id")] = y;

        // Each listed child adds to exactly one of these counters, matching the four branches
        // below.
        int iceride = 0, teslimEdilen = 0, gelmedi = 0, izin = 0;
        var satirlarK = new List<object[]>();
        // For example, with the 37.8 fallback, a child who is inside with ates 38.0 gets a red
        // fever badge next to the green "İçeride" badge.
        decimal atesEsigi = app.SektorAyarOndalik("ates_esigi", 37.8m);
        foreach (var c in cocuklar) {
            long cocukId = c.Id; bugunYoklama.TryGetValue(cocukId, out var y);
            UIElement dur; UIElement eylem;
            // No record means not arrived yet. A record with any status other than geldi counts as
            // izin, even though entry is still offered. Arrived without an exit time means inside.
            // An exit time means handed over, with no action button.
            if (y == null) {
                dur = CY.Arayuz.Ui.Rozet("Gelmedi", "gri", true); gelmedi++;
                eylem = CY.Arayuz.Ui.Buton("Giriş", "basari", "giris", () => Gec(new { cocuk = cocukId, islem = "giris" }));
            } else if (y.Metin("durum") != "geldi") {
                dur = CY.Arayuz.Ui.SecimRozeti(app, "yoklama", "durum", y["durum"]); izin++;
                eylem = CY.Arayuz.Ui.Buton("Giriş", "ikincil", "giris", () => Gec(new { cocuk = cocukId, islem = "giris" }));
            } else if (CY.Veri.Cevir.Bos(y["cikis_saati"])) {
                var ls = new List<UIElement> { CY.Arayuz.Ui.Rozet("İçeride · " + Mg.Hm(y["giris_saati"]), "yesil", true) };
                if (y["ates"] != null && y.Ondalik("ates") >= atesEsigi) ls.Add(CY.Arayuz.Ui.Rozet("Ateş " + CY.Veri.Tr.SayiKisa(y["ates"], 4), "kirmizi", true));
                dur = MgArayuz.RozetSatiri(ls); iceride++;
                eylem = CY.Arayuz.Ui.Buton("Teslim et", "ana", "cikis", () => Gec(new { cocuk = cocukId, islem = "cikis" }));
            } else {
                var ls = new List<UIElement> { CY.Arayuz.Ui.Rozet("Teslim · " + Mg.Hm(y["cikis_saati"]), "mavi", true) };
                if (y.Ondalik("gec_ucret") > 0) ls.Add(CY.Arayuz.Ui.Rozet("Geç " + y.Tam("gec_dakika") + " dk", "turuncu", true));
                dur = MgArayuz.RozetSatiri(ls); teslimEdilen++; eylem = null;
            }
            satirlarK.Add(new object[] { CY.Arayuz.Ui.Baglanti(c.Metin("ad") + " " + c.Metin("soyad"), () => CY.Arayuz.Gezgin.Ac("cocuk", cocukId)),
                CY.Veri.Cevir.Bos(c["sinif_id"]) ? "—" : app.GorunumAdi("sinif", c.Tam("sinif_id")), dur,
                MgArayuz.AlerjiRozetleri(c["alerjiler"]), eylem});
        }
        var filtre = new System.Windows.Controls.WrapPanel();
        var ara = CY.Arayuz.Ui.Metin(null, q, "Çocuk adı yazın…"); ara.Width = 260;
        // Only active classes are offered, ordered by yas_min_ay. The selected value is written in
        // invariant form so that it matches the id parsed back at fSinif.
        var sinifSecim = CY.Arayuz.Ui.Secim(null, app.Listele("sinif", new CY.Veri.Kosul { ["aktif"] = 1 }, "yas_min_ay ASC").Select(s => new CY.Arayuz.SecimOgesi(s.Id.ToString(Inv), s.Metin("ad"))), fSinif != 0 ? fSinif.ToString(Inv) : null, "Tüm sınıflar"); sinifSecim.Width = 200;
        // Rebuilds the parameters from the search box and picker only, so the tab and any selected
        // child are dropped.
        void Filtrele() => Gec(new { q = Mg.S(ara.Deger), sinif = Mg.S(sinifSecim.SeciliDeger) });
        ara.Kutu.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Filtrele(); };
        var filtreOgeleri = new List<UIElement> { ara };
        if (erisim.Bos) filtreOgeleri.Add(sinifSecim);
        filtreOgeleri.Add(CY.Arayuz.Ui.Buton("Ara", "ikincil", "ara", Filtrele));
        foreach (UIElement el in filtreOgeleri) { if (el is System.Windows.FrameworkElement fe) fe.Margin = new System.Windows.Thickness(0, 4, 10, 4); filtre.Children.Add(el); }
        // The "Henüz gelmeyen" card also opens the absent tab when clicked, and turns orange when
        // its count is above zero.
        var ist = CY.Arayuz.Ui.DengeliIzgara([
            CY.Arayuz.Ui.Istatistik("İçeride", iceride.ToString(Inv), "gulumse", "yesil"),
            CY.Arayuz.Ui.Istatistik("Teslim edilen", teslimEdilen.ToString(Inv), "cikis", "mavi"),
            CY.Arayuz.Ui.Istatistik("Henüz gelmeyen", gelmedi.ToString(Inv), "saat", gelmedi > 0 ? "turuncu" : "gri", null, () => Gec(new { sekme = "gelmeyen" })),
            CY.Arayuz.Ui.Istatistik("İzinli / raporlu", izin.ToString(Inv), "takvim", "mor")]);
        var tablo = CY.Arayuz.Ui.Tablo(
            [new CY.Arayuz.TabloSutunu("Çocuk", false, "1.4*", 0, false),
                new CY.Arayuz.TabloSutunu("Sınıf", false, "Auto", 0, false),
                new CY.Arayuz.TabloSutunu("Durum", false, "1.4*", 0, false),
                new CY.Arayuz.TabloSutunu("Alerji", false, "1.4*", 0, false),
                new CY.Arayuz.TabloSutunu(string.Empty, false, "Auto", 0, false)],
            satirlarK, null, null, "Aktif kayıtlı çocuk bulunamadı.", false, null, true);
        // The subtitle joins today's long date with the closing time.
        return new CY.Arayuz.SayfaIcerigi(CY.Arayuz.Ui.Dikey(16, sekmeler, ist, CY.Arayuz.Ui.Kart(filtre, null), CY.Arayuz.Ui.Kart(tablo, null)), "Kapı: giriş ve güvenli teslim")
        { AltBaslik = CY.Veri.Tr.TarihUzun(bugun, true) + " · kapanış " + kapanis };
    }

    /// <summary>
    /// Builds one selectable relative row for the hand-over form. It adds its radio to the shared
    /// list, so the Teslim et button can read which person was chosen through the radio's Tag.
    /// </summary>
    static System.Windows.Controls.Border KisiSatiri(CY.Veri.Uygulama app, Mg.Yakin yk, string grup, bool secili, List<System.Windows.Controls.RadioButton> radyolar) {
        string durum = yk.Satir.Metin("teslim");
        var rb = new System.Windows.Controls.RadioButton { GroupName = grup, IsChecked = secili, Tag = yk.Kisi.Id, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 10, 0) };
        radyolar.Add(rb);
        // The initials avatar is red for banned relatives. A photo, when its file exists, replaces
        // it; a failed image load is ignored and leaves the avatar in place.
        System.Windows.UIElement av = CY.Arayuz.Ui.Avatar(yk.Kisi.Metin("ad_soyad"), 38, durum == "yasakli" ? "kirmizi" : "ana");
        string fp = app.DosyaYolu(yk.Kisi.MetinVeyaNull("foto"));
        if (fp != null && System.IO.File.Exists(fp)) { try { av = new System.Windows.Controls.Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(fp)), Width = 38, Height = 38 }; } catch (Exception) { } }
        var metin = CY.Arayuz.Ui.IkiSatir(yk.Kisi.Metin("ad_soyad"), app.Goster("cocuk_yakin", "yakinlik", yk.Satir["yakinlik"]) + " · " + CY.Veri.Tr.TelefonBicim(yk.Kisi.MetinVeyaNull("telefon")), true);
        metin.Margin = new System.Windows.Thickness(10, 0, 10, 0); metin.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        var rozet = CY.Arayuz.Ui.SecimRozeti(app, "cocuk_yakin", "teslim", yk.Satir["teslim"]);
        if (rozet is System.Windows.FrameworkElement rf) rf.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        // The four columns hold, in order: radio, avatar, a star-width text column that takes the
        // remaining space, and the status badge on the right.
        var g = new System.Windows.Controls.Grid();
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        g.Children.Add(rb); System.Windows.Controls.Grid.SetColumn(av, 1); g.Children.Add(av);
        System.Windows.Controls.Grid.SetColumn(metin, 2); g.Children.Add(metin);
        System.Windows.Controls.Grid.SetColumn(rozet, 3); g.Children.Add(rozet);
        var satir = new System.Windows.Controls.Border {
            Padding = new System.Windows.Thickness(12, 8, 12, 8), Margin = new System.Windows.Thickness(0, 0, 0, 8), CornerRadius = new System.Windows.CornerRadius(10), BorderThickness = new System.Windows.Thickness(1), Child = g,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // Brushes are set as resource references rather than fixed values, so they follow theme
        // changes. Banned relatives get the danger colours.
        satir.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, durum == "yasakli" ? "DangerLightBrush" : "CardAltBrush");
        satir.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, durum == "yasakli" ? "DangerBrush" : "LineBrush");
        // A click anywhere on the row checks its radio, and the shared GroupName unchecks the
        // others.
        satir.MouseLeftButtonUp += (_, _) => rb.IsChecked = true;
        return satir;
    }
}
