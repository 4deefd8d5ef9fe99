/*
 * Builds a collections desk page with three tabs picked by the "sekme" parameter: overdue debts
 * grouped per parent, late-pickup fees awaiting approval, and a bulk extra-fee form. It also
 * exports a monthly invoice draft. Ciz checks the tab, builds the shared tab strip and header
 * actions, then hands off to GecOnayEkrani or EkUcretEkrani, or builds the overdue table itself.
 * Each tab switch clears the page parameters, sets only "sekme" and calls Yenile, so the page is
 * rebuilt. Write actions run inside KayitIslemleri.Dene, and only when it returns true do they
 * call Duyur("taksit") and reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace MinikGunce
{
    /// <summary>
    /// Tahsilat masası: vadesi geçenler, geç alma onayı, toplu ek ücret, fatura taslağı (Excel).
    /// </summary>
    public static class TahsilatMasasiSayfasi
    {
        /// <summary>
        /// Entry point for the page. The tab strip and header actions are built once here and
        /// passed to both sub-screens, so all three tabs share the same header buttons.
        /// </summary>
        public static object Ciz(Uygulama app, SayfaBaglami b)
        {
            var bugun = Tr.Bugun();
            // Any missing or unknown tab value falls back to "geciken", so a bad parameter shows
            // the overdue list rather than an empty page.
            var sekme = Mg.S(b.Al("sekme", null));
            if (sekme != "geciken" && sekme != "gec-alma" && sekme != "ek-ucret") sekme = "geciken";

            // Each segment calls the local SekmeGec defined at the end of this method, which
            // reloads the page with only the new tab parameter.
            var sekmeler = Ui.Segment(new[]
            {
                (Metin: "Vadesi geçenler", Secili: sekme == "geciken", Iste: new Action(() => { SekmeGec("geciken"); })),
                (Metin: "Geç alma onayı", Secili: sekme == "gec-alma", Iste: new Action(() => { SekmeGec("gec-alma"); })),
                (Metin: "Toplu ek ücret", Secili: sekme == "ek-ucret", Iste: new Action(() => { SekmeGec("ek-ucret"); })),
            });

            // The invoice button passes the current month as an invariant "yyyy-MM" string, and
            // FaturaTaslagi appends "-01" to it to get the month's first day.
            var aksiyonlar = new UIElement[]
            {
                Ui.Buton("Fatura taslağı (Excel) — bu ay", "hayalet", "indir", () =>
                    FaturaTaslagi(app, Saat.Simdi.ToString("yyyy-MM", Inv)),
                    "Bu ay vadesi gelen taksitler; işveren kreş yardımı alanlarda alıcı işverendir"),
                Ui.Buton("Tahsilat al", "ana", "para", () => { Gezgin.YeniKayit("tahsilat", null); }, null),
            };

            // The other two tabs return early, so the overdue query below runs only on the
            // "geciken" tab.
            if (sekme == "gec-alma")
                return GecOnayEkrani(app, b, sekmeler, aksiyonlar, bugun);
            if (sekme == "ek-ucret")
                return EkUcretEkrani(app, b, sekmeler, aksiyonlar, bugun);

            // ---- Vadesi geçen borçlar: veli bazlı grup ----
            var gruplar = app.Db.Satirlar(
                "SELECT `veli_id`, SUM(`kalan`) AS `borc`, MIN(`vade_tarihi`) AS `en_eski`, " +
                "COUNT(*) AS `adet`, MAX(COALESCE(`hatirlatma_sayisi`, 0)) AS `hat`, MAX(`son_hatirlatma`) AS `son` " +
                "FROM `taksit` WHERE `durum` IN ('acik','kismi') AND `vade_tarihi` < ? GROUP BY `veli_id`",
                bugun).OrderByDescending(r => r.Ondalik("borc")).ToList();

            // veliSecim holds one checkbox per shown row, and each checkbox's Tag is the parent
            // id. The reminder button reads these checkboxes when it is clicked.
            var veliSecim = new List<CheckBox>();
            var kayitlar = new List<object[]>();
            decimal toplam = 0;
            // The groups arrive sorted by total remaining debt, largest first. Each group produces
            // one table row and one checkbox.
            foreach (var r in gruplar)
            {
                var veli = app.Db.Satir("SELECT `id`, `ad_soyad`, `telefon` FROM `veli` WHERE `id` = ?", r.Tam("veli_id"));
                // A group whose parent row cannot be found is skipped entirely. It is left out of
                // toplam and out of the "Geciken veli" count.
                if (veli == null) continue;
                long vid = veli.Id;
                decimal borc = r.Ondalik("borc");
                toplam += borc;
                // The overdue days are counted from the group's oldest unpaid due date (en_eski)
                // to today.
                int gun = Tr.GunFarki(Mg.Gun(r["en_eski"]), bugun);
                string wa = Mg.WhatsApp(veli.MetinVeyaNull("telefon"), Mg.BorcMesaji(app, veli, borc));
                var kutu = new CheckBox { Tag = vid, ToolTip = "Seç", VerticalAlignment = VerticalAlignment.Center };
                veliSecim.Add(kutu);

                var eylemler = new List<UIElement>();
                // The WhatsApp button is added only when Mg.WhatsApp returns a link. When it
                // returns null, the row shows only the Tahsilat button.
                if (wa != null)
                {
                    eylemler.Add(Ui.Buton("WhatsApp", "ikincil", "whatsapp",
                        () => Ileti.Baglanti(wa), null));
                }
                // The debt is rounded to two decimals and used to prefill the new payment form for
                // this parent.
                decimal kalan = Mg.Yuvarla(borc, 2);
                eylemler.Add(Ui.Buton("Tahsilat", "hayalet", "para",
                    () => Gezgin.YeniKayit("tahsilat", new { veli_id = vid, tutar = kalan }), null));

                // The cell order must match the eight columns declared at the table below. The
                // badge colour is red above 60 days, orange above 30 and yellow otherwise, so 45
                // days shows orange and 30 days shows yellow.
                kayitlar.Add(new object[]
                {
                    kutu,
                    Ui.Baglanti(veli.Metin("ad_soyad"), () => Gezgin.Ac("veli", vid)),
                    Tr.TelefonBicim(veli.MetinVeyaNull("telefon")),
                    r.Tam("adet").ToString(Inv),
                    Ui.Rozet(gun.ToString(Inv) + " gün", gun > 60 ? "kirmizi" : gun > 30 ? "turuncu" : "sari", true),
                    Ui.Kalin(Tr.ParaBicim(borc, "₺")),
                    r.Tam("hat") == 0 ? "—" : r.Tam("hat").ToString(Inv) + " kez · " + Tr.TarihBicim(r["son"]),
                    MgArayuz.RozetSatiri(eylemler),
                });
            }

            // The grid has three stat cards. The monthly payment total sums tahsilat.tutar with
            // the ":ay_basi" placeholder as its lower date bound.
            var ozet = Ui.Izgara(new UIElement[]
            {
                Ui.Istatistik("Geciken veli", kayitlar.Count.ToString(Inv), "kullanicilar", "turuncu"),
                Ui.Istatistik("Vadesi geçen toplam", Tr.ParaBicim(toplam, "₺"), "uyari", "kirmizi"),
                Ui.Istatistik("Bu ay tahsilat", Tr.ParaBicim(app.Topla("tahsilat", "tutar",
                    new Kosul { ["tarih >="] = ":ay_basi" }), "₺"), "para", "yesil"),
            }, 3, 16, 200);

            // The reminder button exists only when there are rows. Otherwise the card receives
            // null and shows no header action.
            UIElement hatirlatma = null;
            if (kayitlar.Count > 0)
            {
                hatirlatma = Ui.Buton("Seçilenlere hatırlatıldı işaretle", "ikincil", "tik", () =>
                {
                    // The selection is read at click time, so it reflects the boxes ticked after
                    // the page was drawn.
                    var veliler = veliSecim.Where(k => k.IsChecked == true).Select(k => (long)k.Tag).ToList();
                    if (!KayitIslemleri.Dene(app, () =>
                    {
                        // The empty-selection check throws inside Dene, so the user gets the
                        // message and nothing is written.
                        if (veliler.Count == 0) throw new Hata("Hatırlatma yapılan velileri işaretleyin.");
                        foreach (long v in veliler)
                        {
                            // This uses the same open/partial and due-before-today filter as the
                            // grouping query. It bumps the count on every overdue installment of
                            // the parent and stamps today, and the table then shows these through
                            // MAX(hat) and MAX(son).
                            app.Db.Sorgu("UPDATE `taksit` SET `hatirlatma_sayisi` = COALESCE(`hatirlatma_sayisi`, 0) + 1, " +
                                "`son_hatirlatma` = ? WHERE `veli_id` = ? AND `durum` IN ('acik','kismi') AND `vade_tarihi` < ?",
                                bugun, v, bugun);
                            // One log entry is written per parent, not per installment.
                            app.KayitEkle("hatirlatma", "veli", v, "Gecikme hatırlatması gönderildi");
                        }
                        app.Bildir("basari", veliler.Count.ToString(Inv) + " veli için hatırlatma işlendi.");
                    }))
                        return;
                    // Duyur and the reload run only after Dene succeeds, so a failed update leaves
                    // the page as it was.
                    KayitIslemleri.Duyur("taksit");
                    SekmeGec("geciken");
                }, null);
            }

            var tablo = Ui.Tablo(new[]
            {
                new TabloSutunu("", false, "34"),
                new TabloSutunu("Veli", false, "1.4*"),
                new TabloSutunu("Telefon"),
                new TabloSutunu("Taksit", true),
                new TabloSutunu("En eski"),
                new TabloSutunu("Geciken", true),
                new TabloSutunu("Hatırlatma"),
                new TabloSutunu(""),
            }, kayitlar, null, null, "Vadesi geçmiş borç yok.", true);

            return Sayfa(b, Ui.Dikey(16,
                sekmeler,
                ozet,
                Ui.Kart(tablo, "Vadesi geçen borçlar", hatirlatma),
                Ui.Ipucu("WhatsApp bağlantısı hazır mesajla açılır; gönderdikten sonra veliyi işaretleyip hatırlatma sayısını artırın. " +
                         "Tahsilat girildiğinde tutar en eski vadeli taksitten başlayarak dağıtılır.")), aksiyonlar);

            // Clearing all parameters drops every other page parameter, so only the tab survives a
            // switch.
            void SekmeGec(string s)
            {
                b.Parametreler.Clear();
                b.Parametreler["sekme"] = s;
                b.Yenile();
            }
        }

        /// <summary>
        /// The invariant culture keeps counts and ids free of culture-specific formatting in the UI
        /// strings.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Wraps the body and appends the shared header actions. The context parameter is not used
        /// here.
        /// </summary>
        static SayfaIcerigi Sayfa(SayfaBaglami b, UIElement govde, UIElement[] aksiyonlar)
        {
            var i = new SayfaIcerigi(govde);
            i.Aksiyonlar.AddRange(aksiyonlar);
            return i;
        }

        // ---- Geç alma ücreti onayı: Onay bekleyen olarak kesilen, müdürün onaylayıp iptal edebildiği liste ----

        static object GecOnayEkrani(Uygulama app, SayfaBaglami b, UIElement sekmeler, UIElement[] aksiyonlar, string bugun)
        {
            // Lists only late-pickup installments still awaiting approval, oldest due first. Row
            // indexes in the table follow this list.
            var taksitler = app.Listele("taksit",
                new Kosul { ["tur"] = "gec_alma", ["durum"] = "onay_bekliyor" }, "vade_tarihi ASC");
            var secimler = new List<CheckBox>();
            var satirlar = taksitler.Select(t =>
            {
                // The attendance record is looked up only when the installment has a yoklama_id.
                // Without one, the pickup and delay cells stay empty.
                var yk = !Cevir.Bos(t["yoklama_id"]) ? app.Db.Satir(
                    "SELECT `tarih`, `cikis_saati`, `gec_dakika`, `teslim_alan_id` FROM `yoklama` WHERE `id` = ?",
                    t.Tam("yoklama_id")) : null;
                // Every box starts ticked, so approving or cancelling without touching the boxes
                // acts on the whole list.
                var kutu = new CheckBox { IsChecked = true, Tag = t.Id, ToolTip = "Seç", VerticalAlignment = VerticalAlignment.Center };
                secimler.Add(kutu);
                return new object[]
                {
                    kutu,
                    Cevir.Bos(t["cocuk_id"]) ? "—" : app.GorunumAdi("cocuk", t.Tam("cocuk_id")),
                    app.GorunumAdi("veli", t.Tam("veli_id")),
                    yk != null ? Tr.TarihBicim(yk["tarih"]) + " · çıkış " + Mg.Hm(yk["cikis_saati"]) : "",
                    yk != null ? yk.Tam("gec_dakika").ToString(Inv) + " dk" : "",
                    Ui.Kalin(Tr.ParaBicim(t["tutar"], "₺")),
                };
            }).ToList();

            // Managers get the approve and cancel buttons. Other users see a note instead, and no
            // action is shown when the list is empty.
            UIElement onayAksiyonu = null;
            if (satirlar.Count > 0)
                onayAksiyonu = app.Kimlik.Yonetici
                    ? (UIElement)Ui.Yatay(8, Ui.Buton("Seçilenleri onayla", "basari", "onay", () => GecIslem("onayla"), null),
                        Ui.Buton("Seçilenleri iptal et", "tehlike", "kapat", () => GecIslem("iptal"), null))
                    : Ui.Yazi("Onay ve iptal yalnızca müdür ekranında.", true, 13);

            var tablo = Ui.Tablo(new[]
            {
                new TabloSutunu("", false, "34"),
                new TabloSutunu("Çocuk"),
                new TabloSutunu("Veli"),
                new TabloSutunu("Teslim"),
                new TabloSutunu("Gecikme"),
                new TabloSutunu("Ücret", true),
            }, satirlar, null, i =>
            {
                // The row index maps straight into taksitler, because satirlar was built from it
                // in the same order.
                Gezgin.Ac("taksit", taksitler[i].Id);
            }, "Onay bekleyen geç alma ücreti yok.", false);

            // The hint shows the fee rule from settings, falling back to 18:30 closing, 10 minutes
            // of tolerance and 150 per started 15 minutes when no setting exists.
            var ozet = Ui.Ipucu("Ücret: kapanış " + Mg.AyarSaat(app, "kapanis_saati", "18:30") + " + " +
                                app.SektorAyarTam("gec_tolerans_dk", 10).ToString(Inv) + " dk tolerans sonrası her başlayan 15 dakika için " +
                                Tr.ParaBicim(app.SektorAyar("gec_ucret_15dk", 150), "₺") + ". Onaylanan ücret velinin carisine yazılır ve tahsilatlara dağıtılır.");

            void GecIslem(string islem)
            {
                if (!KayitIslemleri.Dene(app, () =>
                {
                    // The role is checked again inside the action, independent of which buttons
                    // were drawn.
                    if (!app.Kimlik.Yonetici) throw new Hata("Geç alma ücretini yalnızca müdür onaylayabilir ya da iptal edebilir.");
                    var ids = secimler.Where(s => s.IsChecked == true).Select(s => (long)s.Tag).ToList();
                    if (ids.Count == 0) throw new Hata("Ücret seçin.");
                    int n = 0;
                    // All status changes run in one database transaction through app.Db.Islem.
                    app.Db.Islem(() =>
                    {
                        foreach (long id in ids)
                        {
                            var t = app.Bul("taksit", id);
                            // Installments that are gone or no longer awaiting approval, for
                            // example because they were handled elsewhere since the page was
                            // drawn, are skipped. As a result, n counts only real changes.
                            if (t == null || t.Metin("durum") != "onay_bekliyor") continue;
                            // Approving sets the status to "acik", which turns the fee into an
                            // open debt, and cancelling sets it to "iptal". Both saves use the
                            // silent option.
                            app.Kaydet("taksit", new Kayit { ["durum"] = islem == "onayla" ? "acik" : "iptal" }, id, null, KaydetSecenek.SessizSecenek);
                            n++;
                        }
                    });
                    // The success message reports n, which can be smaller than the number
                    // selected.
                    app.Bildir("basari", n.ToString(Inv) + " ücret " + (islem == "onayla" ? "onaylandı ve veli carisine yazıldı." : "iptal edildi."));
                }))
                    return;
                KayitIslemleri.Duyur("taksit");
                SekmeGec("gec-alma");
            }

            return Sayfa(b, Ui.Dikey(16, sekmeler,
                Ui.Kart(tablo, "Onay bekleyen geç alma ücretleri", onayAksiyonu),
                ozet), aksiyonlar);

            void SekmeGec(string s)
            {
                b.Parametreler.Clear();
                b.Parametreler["sekme"] = s;
                b.Yenile();
            }
        }

        // ---- Toplu ek ücret: gezi/materyal; sınıftaki her çocuğun ödeme sorumlusuna ayrı "ek ücret" taksiti ----

        static object EkUcretEkrani(Uygulama app, SayfaBaglami b, UIElement sekmeler, UIElement[] aksiyonlar, string bugun)
        {
            // Active classes are ordered by minimum age in months. Each option shows the class
            // name and its active child count.
            var siniflar = app.Listele("sinif", new Kosul { ["aktif"] = 1 }, "yas_min_ay ASC");
            var sinifSecenekleri = siniflar.Select(s => new SecimOgesi(s.Id.ToString(Inv),
                s.Metin("ad") + " (" + s.Tam("aktif_cocuk").ToString(Inv) + " çocuk)")).ToList();

            var aciklama = Ui.Metin("Açıklama", null, "ör. Bahar gezisi — Tarihi Çarşı");
            var tutar = Ui.Para("Tutar (KDV dahil, çocuk başı)");
            // The due date defaults to seven days after today.
            var vade = Ui.Tarih("Vade", Mg.TarihNesnesi(Tr.TarihEkle(bugun, 7, "day")));
            // Leaving the target empty means all active children in the institution.
            var hedef = Ui.Secim("Hedef", sinifSecenekleri, null, "Tüm kurum (aktif çocuklar)");
            var hizliAksiyonlar = new WrapPanel();
            // The quick buttons only fill in the description text. The amount still has to be
            // typed.
            foreach (var o in new[] { "Gezi ücreti", "Kitap seti", "Yıl sonu gösterisi kostümü", "Fotoğraf albümü" })
            {
                var d = Ui.Buton(o, "hayalet", null, () => { aciklama.Deger = o; }, null);
                d.Margin = new Thickness(0, 0, 6, 0);
                hizliAksiyonlar.Children.Add(d);
            }
            var tahakkuk = Ui.Buton("Ek ücreti tahakkuk ettir", "ana", "ekle", () =>
            {
                // Inputs are read at click time. An empty due date falls back to today.
                string aciklamaMetni = Mg.S(aciklama.Deger), vadeTarihi = vade.Deger.HasValue ? Mg.TarihMetni(vade.Deger.Value) : bugun;
                // An empty amount becomes 0, which the check below rejects.
                decimal birimTutar = tutar.Deger ?? 0;
                var sinifId = Mg.S(hedef.SeciliDeger);
                int n = 0;
                int atlanan = 0;
                if (!KayitIslemleri.Dene(app, () =>
                {
                    if (aciklamaMetni.Length == 0 || birimTutar <= 0) throw new Hata("Açıklama ve tutar girin.");
                    var kosul = new Kosul { ["kayit_durumu"] = "aktif" };
                    // The class filter is added only for a numeric, non-zero id. Any other value
                    // keeps the institution-wide filter.
                    if (Cevir.SayisalMi(sinifId) && Cevir.Tam(sinifId) != 0) kosul["sinif_id"] = Cevir.Tam(sinifId);
                    var veliler = new List<long>();
                    app.Db.Islem(() =>
                    {
                        // Deferral is switched on while the installments are saved and switched
                        // off in finally, even if a save throws. The per-parent distribution below
                        // runs after it is off, still inside the transaction.
                        Mg.Ertele(true);
                        try
                        {
                            foreach (var c in app.Listele("cocuk", kosul))
                            {
                                // Children without a paying parent get no installment and are
                                // counted in atlanan for the final message.
                                if (Cevir.Bos(c["odeyen_veli_id"])) { atlanan++; continue; }
                                app.Kaydet("taksit", new Kayit
                                {
                                    ["tur"] = "ek_ucret",
                                    ["cocuk_id"] = c.Id,
                                    ["veli_id"] = c.Tam("odeyen_veli_id"),
                                    ["aciklama"] = aciklamaMetni + " · " + c.Metin("ad"),
                                    ["vade_tarihi"] = vadeTarihi,
                                    ["tutar"] = birimTutar,
                                    ["durum"] = "acik",
                                }, null, null, KaydetSecenek.SessizSecenek);
                                // Each parent is listed once even with several children, so
                                // VeliDagit runs once per parent.
                                if (!veliler.Contains(c.Tam("odeyen_veli_id"))) veliler.Add(c.Tam("odeyen_veli_id"));
                                n++;
                            }
                        }
                        finally { Mg.Ertele(false); }
                        // Velilerin (birden çok çocuğuna yazılsa bile tek kez) toplam bakiyesinden tahsilatlara dağıt.
                        foreach (long veliId in veliler) Mg.VeliDagit(app, veliId);
                    });
                }))
                    return;
                // This runs only after the whole transaction succeeded through Dene.
                KayitIslemleri.Duyur("taksit");
                app.Bildir("basari", n.ToString(Inv) + " çocuk için “" + aciklamaMetni + "” ek ücreti (" +
                                     Tr.ParaBicim(birimTutar, "₺") + ") tahakkuk etti." +
                    (atlanan > 0 ? " " + atlanan.ToString(Inv) + " çocukta ödeme sorumlusu olmadığı için atlandı." : ""));
                // After success the view jumps to the extra-fee installment list instead of
                // reloading this tab.
                Gezgin.Liste("taksit", new { tur = "ek_ucret" });
            }, null);
            tahakkuk.HorizontalAlignment = HorizontalAlignment.Left;

            var govde = Ui.Dikey(16, sekmeler, Ui.Kart(Ui.Dikey(12,
                Ui.Form((aciklama, AlanGenisligi.Yarim), (tutar, AlanGenisligi.Yarim),
                        (vade, AlanGenisligi.Yarim), (hedef, AlanGenisligi.Yarim)), hizliAksiyonlar, tahakkuk),
                "Toplu ek ücret", null, "Her aktif çocuğun ödeme sorumlusuna ayrı bir “ek ücret” taksiti yazılır."));
            return Sayfa(b, govde, aksiyonlar);
        }

        /// <summary>
        /// Ayın vadesi gelen taksitleri için Excel fatura taslağı: alıcı işveren (kreş yardımı alan velilerde)
        /// veya veli, KDV matrahı/oranı/KDV ayrık, ödeme durumu.
        /// </summary>
        public static void FaturaTaslagi(Uygulama app, string ay)
        {
            // Tl formats amounts with two decimals and a Turkish decimal comma and no grouping, so
            // 1234.5 becomes "1234,50".
            string Tl(decimal x) => x.ToString("0.00", CultureInfo.GetCultureInfo("tr-TR"));
            // The VAT rate comes from settings and defaults to 10.
            decimal kdv = app.SektorAyarOndalik("kdv_orani", 10);
            // The range runs from the month's first day to one day before the next month's first
            // day. For a February in a non-leap year, the end date is the 28th.
            var baslangic = Mg.TarihNesnesi(ay + "-01");
            var basliklar = new[] { "Vade", "Fatura alıcısı", "TCKN/VKN", "İşveren kreş yardımı", "Veli", "Çocuk", "Açıklama", "KDV dahil", "Matrah", "KDV oranı", "KDV", "Durum" };
            var satirlar = new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<object>>();
            // Only open, partial and paid installments are included. Statuses such as
            // onay_bekliyor or iptal never appear in the draft.
            foreach (var t in app.Listele("taksit", new Kosul
            {
                ["durum"] = new[] { "acik", "kismi", "odendi" },
                ["vade_tarihi >="] = ay + "-01",
                ["vade_tarihi <="] = Mg.TarihMetni(baslangic.AddMonths(1).AddDays(-1)),
            }, "vade_tarihi ASC, id ASC"))
            {
                var v = app.Bul("veli", t.Tam("veli_id"));
                // The employer is the buyer only when the aid flag is set and an employer title is
                // present. A missing parent (v null) always makes this false.
                bool isveren = v != null && !Cevir.Bos(v["isveren_kres_yardimi"]) && Mg.S(v["isveren_unvani"]).Length > 0;
                // The gross amount is split into net base and VAT using the configured rate.
                var (matrah, kdvTutari) = Mg.KdvAyir(t.Ondalik("tutar"), kdv);
                var faturaUnvani = Mg.S(v?["fatura_unvani"]);
                var faturaVkn = Mg.S(v?["fatura_vkn_tckn"]);
                // The buyer is chosen in order: the employer with its VKN, then an invoice title
                // with its VKN/TCKN, then the parent's name with their TCKN. With an invoice title
                // but no VKN, the ID column is left empty.
                satirlar.Add(new object[]
                {
                    Tr.TarihBicim(t["vade_tarihi"]),
                    isveren
                        ? v.Metin("isveren_unvani")
                        : (faturaUnvani.Length > 0 ? faturaUnvani : (v?.Metin("ad_soyad") ?? "")),
                    isveren
                        ? v.Metin("isveren_vkn")
                        : (faturaUnvani.Length > 0 ? faturaVkn : (v?.Metin("tckn") ?? "")),
                    isveren ? "Evet" : "Hayır", // İşveren kreş yardımı alan velilerde faturanın alıcısı işverendir
                    v?.Metin("ad_soyad") ?? "",
                    Cevir.Bos(t["cocuk_id"]) ? "" : app.GorunumAdi("cocuk", t.Tam("cocuk_id")),
                    "Okul öncesi eğitim ve bakım hizmeti — " + t.Metin("aciklama"),
                    Tl(t.Ondalik("tutar")), Tl(matrah), Tr.SayiKisa(kdv, 4), Tl(kdvTutari),
                    app.Goster("taksit", "durum", t["durum"]),
                });
            }
            // If no rows match, the user is notified and no file is produced.
            if (satirlar.Count == 0) { app.Bildir("bilgi", "Bu ay vadesi gelen taksit yok."); return; }
            // The export is named after the month string, for example "fatura-taslagi-" followed
            // by the year-month value.
            DisaAktar.Tablo(app, "fatura-taslagi-" + ay, "Fatura taslağı", basliklar, satirlar);
        }
    }
}
