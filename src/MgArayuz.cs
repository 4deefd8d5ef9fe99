/*
 * Builds the WPF panels shown on record detail pages and dashboard tiles for children, parents,
 * contracts, reports, medication instructions and menus. Each public method reads rows through the
 * passed Uygulama (Listele, Topla, Db queries) and the Mg helpers, then assembles Ui cards,
 * tables, badges and warnings into one returned element. Table rows are built as object arrays in
 * the same order as the source list, so each onSatir index opens the matching record through
 * Gezgin. The only shared state is the invariant culture used to print counts and day numbers.
 * Money comparisons treat amounts within ±0.0005 of zero as zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace MinikGunce
{
    /// <summary>Kayıt detaylarında özet kartı, durum rozeti ve sayfa panosu üreteçleri.</summary>
    public static class MgArayuz
    {
        /// <summary>
        /// Invariant culture so counts and day totals print digits the same way whatever the
        /// machine's regional settings are.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Returns null instead of an empty panel when the list has no items, so a caller placing
        /// the result in a definition list or table cell gets an empty value. The ad function turns
        /// each code into a label and defaults to Mg.AlerjiAdi; menu screens pass Mg.AlerjenAdi
        /// instead.
        /// </summary>
        public static WrapPanel AlerjiRozetleri(object alerjiler, string renk = "kirmizi", Func<string, string> ad = null)
        {
            var liste = Mg.Liste(alerjiler);
            if (liste.Count == 0) return null;
            var panel = new WrapPanel();
            // Every badge is wrapped by Bosluklu so the badges keep a small gap between them when
            // the WrapPanel breaks them onto new lines.
            foreach (var a in liste) panel.Children.Add(Bosluklu(Ui.Rozet((ad ?? Mg.AlerjiAdi)(a), renk, true)));
            return panel;
        }

        /// <summary>
        /// Wraps arbitrary elements such as badges or buttons into one spaced, wrapping row; an
        /// empty sequence yields an empty panel, not null.
        /// </summary>
        public static WrapPanel RozetSatiri(IEnumerable<UIElement> rozetler)
        {
            var panel = new WrapPanel();
            foreach (var r in rozetler) panel.Children.Add(Bosluklu(r));
            return panel;
        }

        /// <summary>
        /// Sets a margin of 2 above and below and 6 on the right. Elements that are not
        /// FrameworkElement have no Margin and are returned unchanged.
        /// </summary>
        private static UIElement Bosluklu(UIElement e)
        {
            if (e is FrameworkElement f) f.Margin = new Thickness(0, 2, 6, 2);
            return e;
        }

        /// <summary>
        /// A null brush key keeps the default text colour. Otherwise the foreground is bound as a
        /// resource reference, so it follows theme changes at runtime instead of freezing the
        /// colour resolved now.
        /// </summary>
        public static TextBlock RenkliYazi(string metin, string firca, bool kalin = false)
        {
            var t = Ui.Yazi(metin, false, 12.8, kalin);
            if (firca != null) t.SetResourceReference(TextBlock.ForegroundProperty, firca);
            return t;
        }

        /// <summary>
        /// Maps a dose status to a coloured badge. Any status other than the three known values,
        /// including null, falls into the default "waiting" badge.
        /// </summary>
        public static UIElement IlacRozet(Mg.Doz d)
        {
            switch (d.Durum)
            {
                // When Verme is null the conditional access passes null to Mg.Hm instead of
                // throwing.
                case "verildi": return Ui.Rozet("Verildi " + Mg.Hm(d.Verme?["verilme_saati"]), "yesil", true);
                case "gecikti": return Ui.Rozet("GECİKTİ", "kirmizi", true);
                case "zamani": return Ui.Rozet("Zamanı geldi", "turuncu", true);
                default: return Ui.Rozet("Bekliyor", "sari", true);
            }
        }

        /// <summary>
        /// Returns null, not an empty section, when the current user may not see accounting, so
        /// callers must allow a missing element.
        /// </summary>
        public static UIElement VeliDetay(Kayit k, Uygulama app)
        {
            if (!Mg.MuhasebeGorur(app)) return null;
            long id = k.Id;
            decimal bakiye = Mg.VeliBakiye(app, id);
            decimal geciken = Mg.VeliGeciken(app, id);
            // Sums the amount of this parent's instalments that are waiting for approval, such as
            // late-pickup fees.
            decimal onayBekleyen = app.Topla("taksit", "tutar",
                new Kosul { ["veli_id"] = id, ["durum"] = "onay_bekliyor" });
            // The balance card shows the absolute value and lets the sign choose the caption. For
            // example, -250 shows 250 as an advance, 250 shows 250 as debt, and 0.0003 counts as
            // closed. Only a positive balance turns the card orange; an advance stays green.
            var istat = Ui.Izgara(new[]
            {
                Ui.Istatistik("Bakiye", Tr.ParaBicim(Math.Abs(bakiye)),
                    "cuzdan", bakiye > 0.0005m ? "turuncu" : "yesil",
                    bakiye < -0.0005m ? "Avans (alacaklı)" : bakiye > 0.0005m ? "Borç (vadesi gelmemişler dahil)" : "Hesap kapalı"),
                Ui.Istatistik("Vadesi geçen", Tr.ParaBicim(geciken), "uyari", geciken > 0.0005m ? "kirmizi" : "yesil"),
                Ui.Istatistik("Onay bekleyen ücret", Tr.ParaBicim(onayBekleyen), "saat", "sari", "Geç alma vb."),
            }, 2);
            string bugun = Tr.Bugun();
            // Loads at most 12 open or partially paid instalments, earliest due date first, so the
            // table shows what falls due next.
            var taksitler = app.Listele("taksit", new Kosul { ["veli_id"] = id, ["durum"] = new[] { "acik", "kismi" } },
                "vade_tarihi ASC", 12);
            // Each row holds the description with the child's display name when one is set, the
            // due date, the amount and the bold remaining amount.
            var satirlar = taksitler.Select<Kayit, object[]>(t => new object[]
            {
                Ui.IkiSatir(t.Metin("aciklama"),
                    Cevir.Bos(t["cocuk_id"]) ? null : app.GorunumAdi("cocuk", t.Tam("cocuk_id"))),
                RenkliYazi(Tr.TarihBicim(t["vade_tarihi"]),
                    string.CompareOrdinal(Mg.Gun(t["vade_tarihi"]), bugun) < 0 ? "DangerBrush" : null),
                Tr.ParaBicim(t["tutar"]),
                Ui.Kalin(Tr.ParaBicim(t["kalan"])),
            }).ToList();
            // Row i of satirlar comes from taksitler[i], so the click handler can index taksitler
            // directly.
            UIElement tablo = satirlar.Count > 0
                ? Ui.Tablo(new[]
                {
                    new TabloSutunu("Açık taksit"),
                    new TabloSutunu("Vade", false, "Auto"),
                    new TabloSutunu("Tutar", true, "Auto"),
                    new TabloSutunu("Kalan", true, "Auto"),
                }, satirlar, onSatir: i => Gezgin.Ac("taksit", taksitler[i].Id))
                : Ui.Bos("Açık taksit yok.", "onay");
            var satirActions = new List<UIElement>();
            // The collection button appears only for users with write permission on collections,
            // and it opens a new collection record pre-filled with this parent.
            if (app.Kimlik.Izin("tahsilat", "yaz"))
                satirActions.Add(Ui.Buton("Tahsilat al", "ana", "para",
                    () => Gezgin.YeniKayit("tahsilat", new { veli_id = id })));
            // A reminder link is built only when something is overdue. The result is still checked
            // for null, and without a link no WhatsApp button is added.
            var wa = geciken > 0.0005m
                ? Mg.WhatsApp(k.MetinVeyaNull("telefon"), Mg.BorcMesaji(app, k, geciken))
                : null;
            if (wa != null)
                satirActions.Add(Ui.Buton("WhatsApp ile hatırlat", "ikincil", "whatsapp", () => Ileti.Baglanti(wa)));
            var icerik = Ui.Dikey(10, istat, tablo);
            // The action row is added only when at least one button qualified, which avoids an
            // empty spaced row.
            if (satirActions.Count > 0)
                icerik.Children.Add(RozetSatiri(satirActions));
            return Ui.Bolum("Cari durum", icerik);
        }

        public static UIElement CocukDetay(Kayit k, Uygulama app)
        {
            long id = k.Id;
            // Age is derived from the birth date in months and turned into text. An empty text
            // shows a dash on the card.
            string yasMetin = Mg.YasMetin(Mg.YasAy(k["dogum_tarihi"]));
            var kartlar = new List<UIElement>();
            kartlar.Add(Ui.Istatistik("Yaş", yasMetin.Length > 0 ? yasMetin : "—", "gulumse", "mavi",
                !Cevir.Bos(k["dogum_tarihi"]) ? "Doğum: " + Tr.TarihBicim(k["dogum_tarihi"]) : null));
            // The class row is fetched only when the child has a class id, so sinif stays null for
            // unassigned children and the class card is skipped.
            var sinif = !Cevir.Bos(k["sinif_id"])
                ? app.Db.Satir("SELECT * FROM `sinif` WHERE `id` = ?", k.Tam("sinif_id")) : null;
            if (sinif != null)
            {
                // The fit check uses the child's age in months at the start of the current term,
                // not today's age.
                string donem = Mg.Donem(app).Bas;
                int? yas = Mg.YasAy(k["dogum_tarihi"], donem);
                long? min = sinif.TamVeyaNull("yas_min_ay");
                long? max = sinif.TamVeyaNull("yas_max_ay");
                // A missing age or a missing bound never fails the check. For example, age 30 with
                // limits 24 and 36 fits, while age 40 with the same limits turns the card red.
                bool uygun = yas == null || ((min == null || yas >= min) && (max == null || yas <= max));
                kartlar.Add(Ui.Istatistik("Sınıf", sinif.Metin("ad"), "kep", uygun ? "yesil" : "kirmizi",
                    uygun ? "Yaş aralığına uygun" : "Dönem başında yaş aralığı dışında"));
            }
            var yoklama = Mg.YoklamaBugun(app, id);
            // A missing attendance row reads as not yet arrived. A status other than "geldi" shows
            // its label from YoklamaDurum or the raw code. An arrival with no exit time shows
            // inside with the entry time, and one with an exit time shows handed over with the
            // exit time.
            string durum = yoklama == null ? "Henüz gelmedi"
                : yoklama.Metin("durum") != "geldi"
                    ? (Mg.YoklamaDurum.TryGetValue(yoklama.Metin("durum"), out var d) ? d : yoklama.Metin("durum"))
                    : Cevir.Bos(yoklama["cikis_saati"]) ? "İçeride · " + Mg.Hm(yoklama["giris_saati"])
                        : "Teslim edildi · " + Mg.Hm(yoklama["cikis_saati"]);
            // Only an actual arrival colours the card green; every other case is grey.
            kartlar.Add(Ui.Istatistik("Bugün", durum, "onay",
                yoklama != null && yoklama.Metin("durum") == "geldi" ? "yesil" : "gri"));
            // Overdue debt belongs to the paying parent, so this card needs accounting visibility
            // and a paying parent id on the child.
            if (Mg.MuhasebeGorur(app) && !Cevir.Bos(k["odeyen_veli_id"]))
            {
                decimal geciken = Mg.VeliGeciken(app, k.Tam("odeyen_veli_id"));
                kartlar.Add(Ui.Istatistik("Vadesi geçen borç", Tr.ParaBicim(geciken), "cuzdan",
                    geciken > 0.0005m ? "kirmizi" : "yesil", "Ödeme sorumlusu: " + app.GorunumAdi("veli", k.Tam("odeyen_veli_id"))));
            }
            var icerik = Ui.Dikey(10, Ui.Izgara(kartlar, 2));
            var alerjiler = Mg.Liste(k["alerjiler"]);
            string kronik = Mg.S(k["kronik_durum"]);
            // A single error-style warning combines allergy labels, the allergy note and the
            // chronic condition. Each part is added only when present, so a child with only a
            // chronic condition gets no allergy text.
            if (alerjiler.Count > 0 || kronik.Length > 0)
            {
                string not = Mg.S(k["alerji_notu"]);
                icerik.Children.Add(Ui.Uyari("Sağlık uyarısı — "
                    + (alerjiler.Count > 0 ? "Alerji: " + string.Join(", ", alerjiler.Select(Mg.AlerjiAdi)) : "")
                    + (not.Length > 0 ? " (" + not + ")" : "")
                    + (kronik.Length > 0 ? " · Kronik durum: " + kronik : ""), "hata"));
            }
            // An empty photo permission field counts as no permission and adds a warning.
            if (Cevir.Bos(k["fotograf_izni"]))
                icerik.Children.Add(Ui.Uyari("Fotoğraf izni yok: bu çocuğun yer aldığı fotoğraflar paylaşılmamalıdır.", "uyari"));
            // Pickup contacts and their PINs are listed only for administrators and the
            // front-office role.
            if (app.Kimlik.Yonetici || app.Kimlik.Rol == "on_buro")
            {
                var yakin = Mg.Yakinlar(app, id);
                if (yakin.Count > 0)
                {
                    var satirlar = yakin.Select(y => new object[]
                    {
                        Ui.IkiSatir(y.Kisi.Metin("ad_soyad"),
                            app.Goster("cocuk_yakin", "yakinlik", y.Satir["yakinlik"]) + " · " + Tr.TelefonBicim(y.Kisi.MetinVeyaNull("telefon"))),
                        Ui.SecimRozeti(app, "cocuk_yakin", "teslim", y.Satir["teslim"]),
                        y.Satir.Metin("teslim") == "yetkili" ? Ui.Kalin(app.KvkkMetin("cocuk_yakin", "pin", y.Satir.Metin("pin"))) : (object)"—",
                    }).ToList();
                    icerik.Children.Add(Ui.UstBaslik("Teslim PIN kodları"));
                    icerik.Children.Add(Ui.Tablo(new[]
                    {
                        new TabloSutunu("Kişi"), new TabloSutunu("Teslim", false, "Auto"), new TabloSutunu("PIN", false, "Auto"),
                    }, satirlar));
                    // Only contacts with a non-empty note are listed, each as name and note joined
                    // with a middle dot.
                    var notlar = yakin.Where(y => Mg.S(y.Satir["not"]).Length > 0)
                        .Select(y => y.Kisi.Metin("ad_soyad") + ": " + y.Satir.Metin("not")).ToList();
                    if (notlar.Count > 0) icerik.Children.Add(Ui.Ipucu("Notlar — " + string.Join(" · ", notlar)));
                    icerik.Children.Add(Ui.Ipucu("PIN yalnızca ön büro ve müdür ekranında görünür; veliye kayıtta iletin. PIN boş bırakılan yetkililere otomatik üretilir."));
                }
            }
            return Ui.Bolum("Özet", icerik);
        }

        public static UIElement SozlesmeDetay(Kayit s, Uygulama app)
        {
            // Loads every instalment of the contract, including cancelled ones, ordered by due
            // date and then instalment number.
            var taksitler = app.Listele("taksit", new Kosul { ["sozlesme_id"] = s.Id }, "vade_tarihi ASC, taksit_no ASC");
            string bugun = Tr.Bugun();
            // Paid totals skip cancelled instalments, while the remaining total counts only open
            // or partial ones. For example, paid amounts of 500 (open), 300 (cancelled) and 200
            // (paid) give 700 collected.
            decimal odenen = taksitler.Sum(t => t.Metin("durum") == "iptal" ? 0m : t.Ondalik("odenen"));
            decimal kalan = taksitler.Sum(t => t.Metin("durum") is "acik" or "kismi" ? t.Ondalik("kalan") : 0m);
            var istat = Ui.Izgara(new[]
            {
                Ui.Istatistik("Net tutar (KDV dahil)", Tr.ParaBicim(s["net_toplam"]), "para", "mavi", "Matrah " + Tr.ParaBicim(s["matrah"]) + " + KDV " + Tr.ParaBicim(s["kdv_tutari"])),
                Ui.Istatistik("İndirim", Tr.ParaBicim(s["indirim_toplam"]), "yuzde", "mor", "%" + Tr.SayiKisa(s.Ondalik("indirim_orani"), 4) + " zincirleme"),
                Ui.Istatistik("Tahsil edilen", Tr.ParaBicim(odenen), "onay", "yesil"),
                Ui.Istatistik("Kalan", Tr.ParaBicim(kalan), "cuzdan", kalan > 0.0005m ? "turuncu" : "yesil"),
            }, 2);
            UIElement tablo;
            if (taksitler.Count > 0)
            {
                var satirlar = taksitler.Select<Kayit, object[]>(t =>
                {
                    // An instalment is late only if it is still open or partial and its due day
                    // sorts before today as text.
                    bool gecikti = t.Metin("durum") is "acik" or "kismi" && string.CompareOrdinal(Mg.Gun(t["vade_tarihi"]), bugun) < 0;
                    return new object[]
                    {
                        Ui.IkiSatir(t.Metin("aciklama"), Tr.TarihBicim(t["vade_tarihi"]), false, gecikti ? "DangerBrush" : null),
                        Tr.ParaBicim(t["tutar"]), Ui.Kalin(Tr.ParaBicim(t["kalan"])), Ui.SecimRozeti(app, "taksit", "durum", t["durum"]),
                    };
                }).ToList();
                tablo = Ui.Tablo(new[]
                {
                    new TabloSutunu("Taksit / vade"), new TabloSutunu("Tutar", true, "Auto"),
                    new TabloSutunu("Kalan", true, "Auto"), new TabloSutunu("Durum", false, "Auto"),
                }, satirlar, onSatir: i => Gezgin.Ac("taksit", taksitler[i].Id));
            }
            else
            {
                // An empty plan gets a different message for draft contracts, whose plan is
                // produced once the contract becomes active.
                tablo = Ui.Bos(s.Metin("durum") == "taslak"
                    ? "Taslak sözleşmede taksit planı yok; durumu “Aktif” yapınca plan üretilir."
                    : "Taksit yok.", "takvim");
            }
            var stack = Ui.Dikey(16, Ui.Bolum("Taksit planı", Ui.Dikey(10, istat, tablo)));
            // The settlement section appears only for terminated contracts and shows the figures
            // returned by Mg.FesihHesap.
            if (s.Metin("durum") == "feshedildi")
            {
                var fesih = Mg.FesihHesap(app, s);
                // A positive difference is a refund to the parent. A negative one is shown negated
                // as the parent's debt, so -1500 displays as a debt of 1500. Anything within the
                // tolerance reads as closed.
                UIElement sonuc = fesih.Fark > 0.0005m ? Ui.Rozet("Veliye iade: " + Tr.ParaBicim(fesih.Fark), "yesil", true)
                    : fesih.Fark < -0.0005m ? Ui.Rozet("Veli borcu: " + Tr.ParaBicim(-fesih.Fark), "kirmizi", true)
                    : Ui.Rozet("Hesap kapandı", "gri", true);
                // Lists the used and total days and each entitlement component from the settlement
                // result, ending with the outcome badge.
                var satirlar = new[]
                {
                    new KeyValuePair<string, object>("Fesih tarihi", Tr.TarihBicim(s["fesih_tarihi"])),
                    new KeyValuePair<string, object>("Kullanılan süre", fesih.KullanilanGun.ToString(Inv) + " / " + fesih.ToplamGun.ToString(Inv) + " gün"),
                    new KeyValuePair<string, object>("Eğitim ücreti hak edişi", Ui.IkiSatir(Tr.ParaBicim(fesih.EgitimHak), "net " + Tr.ParaBicim(fesih.EgitimNet) + " × kullanılan gün oranı")),
                    new KeyValuePair<string, object>("Kesinti (%" + Tr.SayiKisa(fesih.KesintiOrani, 4) + ")", Tr.ParaBicim(fesih.Kesinti)),
                    new KeyValuePair<string, object>("Yemek / servis (kullanılan aylar)", Tr.ParaBicim(fesih.AylikHak)),
                    new KeyValuePair<string, object>("Kıstlanmayan kalemler", Tr.ParaBicim(fesih.Kistsiz)),
                    new KeyValuePair<string, object>("Toplam hak edilen", Ui.Kalin(Tr.ParaBicim(fesih.Hak))),
                    new KeyValuePair<string, object>("Tahsil edilen", Tr.ParaBicim(fesih.Tahsil)),
                    new KeyValuePair<string, object>("Sonuç", sonuc),
                };
                stack.Children.Add(Ui.Bolum("Ayrılma ve iade hesabı", Ui.Dikey(8, Ui.TanimListesi(satirlar, 1),
                    Ui.Ipucu("Kesinti oranı Ayarlar’dan değişir; MEB/ASHB iade hükmüne göre doğrulayın."))));
            }
            return stack;
        }

        public static UIElement RaporDetay(Kayit r, Uygulama app)
        {
            string metin = Mg.RaporMetin(app, r);
            // Looks up the child's paying parent, then that parent's phone. If the child or the
            // paying parent is missing, the phone stays null.
            var cocuk = app.Db.Satir("SELECT `odeyen_veli_id` FROM `cocuk` WHERE `id` = ?", r.Tam("cocuk_id"));
            string telefon = cocuk != null && !Cevir.Bos(cocuk["odeyen_veli_id"])
                ? app.Db.DegerMetin("SELECT `telefon` FROM `veli` WHERE `id` = ?", cocuk.Tam("odeyen_veli_id")) : null;
            // A send link is produced only for published reports; drafts get a hint instead of the
            // button.
            string wa = r.Metin("durum") == "yayinlandi" ? Mg.WhatsApp(telefon, metin) : null;
            // The preview box takes its background and border from theme resources by reference,
            // so it restyles with the theme.
            var onizleme = new Border
            {
                Padding = new Thickness(12), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            };
            onizleme.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
            onizleme.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            onizleme.Child = Ui.Yazi(metin, false, 12.5, false, true);
            UIElement gonder = wa != null
                ? Ui.Buton("Veliye WhatsApp ile gönder", "ikincil", "whatsapp", () => Ileti.Baglanti(wa))
                : Ui.Ipucu("Rapor yayınlanınca veliye gönderme bağlantısı çıkar.");
            return Ui.Bolum("Veliye giden özet", Ui.Dikey(10, onizleme, gonder));
        }

        public static UIElement TalimatDetay(Kayit t, Uygulama app)
        {
            // Shows at most the 30 most recent administrations, newest date and planned time
            // first.
            var veriler = app.Listele("ilac_verme", new Kosul { ["talimat_id"] = t.Id }, "tarih DESC, planli_saat DESC", 30);
            var stack = Ui.Dikey(10);
            // An empty parent consent field puts an error banner above the schedule.
            if (Cevir.Bos(t["veli_onay"]))
                stack.Children.Add(Ui.Uyari("Veli imzalı izin formu alınmadı: bu talimatla ilaç verilemez.", "hata"));
            if (veriler.Count > 0)
            {
                var satirlar = veriler.Select(v => new object[]
                {
                    Tr.TarihBicim(v["tarih"]), Mg.Hm(v["planli_saat"]), Mg.Hm(v["verilme_saati"]),
                    Ui.SecimRozeti(app, "ilac_verme", "durum", v["durum"]),
                    Cevir.Bos(v["veren"]) ? "" : app.KullaniciAdi(v.Tam("veren")),
                }).ToList();
                stack.Children.Add(Ui.Tablo(new[]
                {
                    new TabloSutunu("Tarih", false, "Auto"), new TabloSutunu("Planlı", false, "Auto"), new TabloSutunu("Verildi", false, "Auto"),
                    new TabloSutunu("Durum", false, "Auto"), new TabloSutunu("Veren"),
                }, satirlar));
            }
            else stack.Children.Add(Ui.Bos("Henüz verme kaydı yok.", "saglik"));
            return Ui.Bolum("İlaç verme çizelgesi", stack);
        }

        public static UIElement MenuDetay(Kayit m, Uygulama app)
        {
            // The conflict map's values become a list so table row indexes line up with the click
            // handler's cakisma[i].
            var cakisma = Mg.MenuCakisma(app, m).Values.ToList();
            if (cakisma.Count == 0) return Ui.Bolum("Mutfak diyet listesi", Ui.Bos("Alerji çakışması yok.", "onay"));
            var satirlar = cakisma.Select(x => new object[]
            {
                Ui.IkiSatir(x.Cocuk.Metin("ad") + " " + x.Cocuk.Metin("soyad"),
                    Cevir.Bos(x.Cocuk["sinif_id"]) ? "—" : app.GorunumAdi("sinif", x.Cocuk.Tam("sinif_id"))),
                AlerjiRozetleri(string.Join(",", x.Ortak), "kirmizi", Mg.AlerjenAdi),
                Mg.S(x.Cocuk["diyet_notu"]),
            }).ToList();
            return Ui.Bolum("Mutfak diyet listesi", Ui.Dikey(10,
                    Ui.Uyari(cakisma.Count.ToString(Inv) + " çocuğun alerjisi bu menüyle çakışıyor; mutfak alternatif hazırlamalı.", "hata"),
                    Ui.Tablo(new[] { new TabloSutunu("Çocuk"), new TabloSutunu("Çakışan alerjen"), new TabloSutunu("Diyet notu") }, satirlar, onSatir: i => Gezgin.Ac("cocuk", cakisma[i].Cocuk.Id))));
        }

        /// <summary>
        /// Returns either an empty-state message or a panel, so the result is typed as object. The
        /// alarm time defaults to 09:30 when the setting is missing.
        /// </summary>
        public static object PanoGelmeyen(Uygulama app)
        {
            string alarm = Mg.AyarSaat(app, "alarm_saati", "09:30");
            var gelmeyen = Mg.Gelmeyenler(app);
            var ozet = Ui.Buton("Kapı ekranında aç", "ikincil", "giris",
                () => Gezgin.Sayfa("kapi", new { sekme = "gelmeyen" }));
            ozet.HorizontalAlignment = HorizontalAlignment.Left;
            // ISO weekday numbers 6 and 7 are Saturday and Sunday, so the alarm tile shows a
            // notice and no list at the weekend.
            if (Tr.IsoGun(Saat.Simdi) >= 6) return Ui.Bos("Hafta sonu: “gelmedi, haber yok” alarmı çalışmaz.", "takvim");
            // Before the alarm time, only the current count is shown. Times are compared as text,
            // which works while both use the same zero-padded HH:mm form.
            if (string.CompareOrdinal(Mg.SimdiSaat(), alarm) < 0)
                return Ui.Dikey(10, Ui.ZenginYazi("Alarm saati ", (alarm, true), ". Şu an henüz gelmeyen ve haber vermeyen: ",
                    (gelmeyen.Count.ToString(Inv), true), " çocuk."), ozet);
            if (gelmeyen.Count == 0) return Ui.Bos("Herkes geldi ya da veliler haber verdi.", "onay");
            // The table holds the first 8 children; with 11 absent, the hint below reads "+3 çocuk
            // daha".
            var ilk = gelmeyen.Take(8).ToList();
            var satirlar = ilk.Select(x => new object[]
            {
                x.Cocuk.Metin("ad") + " " + x.Cocuk.Metin("soyad"),
                Cevir.Bos(x.Cocuk["sinif_id"]) ? "—" : app.GorunumAdi("sinif", x.Cocuk.Tam("sinif_id")),
                x.Yoklama != null ? Ui.Rozet("Ulaşılamadı", "kirmizi", true) : Ui.Rozet("Aranmadı", "sari", true),
            }).ToList();
            var kutu = Ui.Dikey(10, Ui.Tablo(new[] { new TabloSutunu("Çocuk"), new TabloSutunu("Sınıf"), new TabloSutunu("Arama", false, "Auto") }, satirlar,
                onSatir: i => Gezgin.Ac("cocuk", ilk[i].Cocuk.Id)));
            if (gelmeyen.Count > 8) kutu.Children.Add(Ui.Ipucu("+" + (gelmeyen.Count - 8).ToString(Inv) + " çocuk daha"));
            kutu.Children.Add(ozet);
            return kutu;
        }

        public static object PanoIlac(Uygulama app)
        {
            // Teachers are limited to their own class. A teacher with no class gets -1 rather than
            // null, so a filter is still passed; other roles pass null.
            long? sinifFiltresi = Mg.OgretmenMi(app) ? (long?)Mg.OgretmenSinif(app) ?? -1 : null;
            var dozlar = Mg.IlacBugun(app, sinifFiltresi);
            if (dozlar.Count == 0) return Ui.Bos("Bugün planlı ilaç dozu yok.", "saglik");
            // Each row shows the dose time, child, drug and dose, and the status badge, in the
            // order of dozlar so clicks open dozlar[i]'s instruction.
            var satirlar = dozlar.Select(d => new object[]
            {
                Ui.Kalin(d.Saat), app.GorunumAdi("cocuk", d.Talimat.Tam("cocuk_id")),
                d.Talimat.Metin("ilac_adi") + " · " + d.Talimat.Metin("doz"),
                IlacRozet(d),
            }).ToList();
            return Ui.Tablo(new[]
            {
                new TabloSutunu("Saat", false, "Auto"), new TabloSutunu("Çocuk"), new TabloSutunu("İlaç", false, "1.6*"),
                new TabloSutunu("Durum", false, "Auto"),
            }, satirlar, onSatir: i => Gezgin.Ac("ilac_talimati", dozlar[i].Talimat.Id));
        }

        public static object PanoOran(Uygulama app)
        {
            var oranlar = Mg.SinifOranlari(app);
            if (oranlar.Count == 0) return Ui.Bos("Aktif sınıf yok.", "kep");
            var satirlar = oranlar.Select(o => new object[]
            {
                o.Sinif.Metin("ad"), o.Iceride.ToString(Inv), o.Personel.ToString(Inv),
                Ui.ZenginYazi((Tr.SayiKisa(o.Oran, 4), true), " / " + o.Sinir.ToString(Inv)),
                o.Asim ? Ui.Rozet(o.Personel > 0 ? "ORAN AŞIMI" : "PERSONEL YOK", "kirmizi", true) : Ui.Rozet("Uygun", "yesil", true),
            }).ToList();
            return Ui.Dikey(8,
                Ui.Tablo(new[]
                {
                    new TabloSutunu("Sınıf"), new TabloSutunu("İçeride", true, "Auto"), new TabloSutunu("Personel", true, "Auto"),
                    new TabloSutunu("Çocuk / personel", false, "Auto"), new TabloSutunu("Durum", false, "Auto"),
                }, satirlar, onSatir: i => Gezgin.Ac("sinif", oranlar[i].Sinif.Id)),
                Ui.Ipucu("Personel: sınıfa atanmış, aktif ve bugün izinli olmayan öğretmen, yardımcı ve bakıcılar."));
        }

        public static object PanoMenu(Uygulama app)
        {
            var m = Mg.MenuGun(app, Tr.Bugun());
            // Counts today's attendance rows with status "geldi" and shows it as the portion
            // count, even when no menu exists.
            long gelen = app.Db.DegerTam("SELECT COUNT(*) FROM `yoklama` WHERE `tarih` = ? AND `durum` = 'geldi'", Tr.Bugun());
            if (m == null)
                return Ui.Dikey(8, Ui.Bos("Bugün için menü girilmemiş.", "yemek"),
                    Ui.Ipucu("Bugün gelen çocuk (porsiyon): " + gelen.ToString(Inv)));
            var kutu = Ui.Dikey(10, Ui.TanimListesi(new[]
            {
                new KeyValuePair<string, object>("Kahvaltı", m.Metin("kahvalti")),
                new KeyValuePair<string, object>("Öğle", m.Metin("ogle")),
                new KeyValuePair<string, object>("İkindi", m.Metin("ikindi")),
                new KeyValuePair<string, object>("Alerjenler", AlerjiRozetleri(m["alerjenler"], "turuncu", Mg.AlerjenAdi)),
                new KeyValuePair<string, object>("Porsiyon (gelen çocuk)", Ui.Kalin(gelen.ToString(Inv))),
            }, 1));
            // Uses the same teacher class filter as the medication tile, so teachers see conflicts
            // only for their own class.
            var cakisma = Mg.MenuCakisma(app, m, Mg.OgretmenMi(app) ? (long?)Mg.OgretmenSinif(app) ?? -1 : null);
            if (cakisma.Count > 0)
                kutu.Children.Add(Ui.Uyari("Alerji çakışması: " + string.Join(", ", cakisma.Values.Select(x =>
                    x.Cocuk.Metin("ad") + " " + x.Cocuk.Metin("soyad") + " (" + string.Join(", ", x.Ortak.Select(Mg.AlerjenAdi)) + ")")), "hata"));
            return kutu;
        }
    }
}
