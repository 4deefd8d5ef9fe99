/*
 * Renders the class-day screen for one class, with summary figures, today's medication doses,
 * grouped action buttons, one card per active child and a publish button. Ciz loads the class, its
 * children, today's attendance, reports, menu conflicts and doses once, and the closures built
 * inside it read those snapshots when clicked. CocukKarti adds each child's checkbox to the shared
 * secimler list while the grid is built. Isle later reads the checked boxes from that list. Each
 * action reports through app.Bildir, calls KayitIslemleri.Duyur and then b.Yenile to rebuild the
 * page.
 */
namespace MinikGunce;

using System.Windows;
using System.Windows.Controls;
using CY.Veri;
using CY.Arayuz;
using static Mg;
using static CY.Arayuz.Ui;

/// <summary>
/// Sınıf günü ekranı: içerideki çocuklara toplu günlük rapor işlemleri, bugünün ilaç dozları
/// ve sınıfın raporlarının yayınlanması. Çocuklar kartlardaki kutularla işaretlenir, işlem
/// düğmesi seçili çocuklara uygulanır; seçim kartın kenar rengiyle de gösterilir.
/// </summary>
public static class SinifGunuSayfasi
{
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var bugun = Tr.Bugun();
        // Current time in minutes, falling back to 0 when Dk yields null; only the baby
        // sleep-check colouring compares against it, and it is fixed until the page is rebuilt.
        var dk = Dk(SimdiSaat()) ?? 0;
        var kosul = new Kosul { ["aktif"] = 1 };
        // A teacher sees only their own class; a teacher with no class filters on id 0.
        if (OgretmenMi(app)) kosul["id"] = OgretmenSinif(app) ?? 0;
        var siniflar = app.Listele("sinif", kosul, "yas_min_ay ASC");
        if (siniflar.Count == 0) return Kart(Bos("Size atanmış aktif sınıf yok. Müdürden personel kartınızda sınıf ve program kullanıcısı eşleştirmesini isteyin."));
        // A non-numeric or missing "sinif" parameter becomes 0. That id, or one not in the list,
        // falls back to the first class by ascending yas_min_ay.
        var istenen = S(b.Al("sinif")); var secIstenen = Cevir.SayisalMi(istenen) ? Cevir.Tam(istenen) : 0L;
        var sinif = siniflar.FirstOrDefault(s => s.Id == secIstenen) ?? siniflar[0]; var sid = sinif.Id;
        var cocuklar = app.Listele("cocuk", new Kosul { ["sinif_id"] = sid, ["kayit_durumu"] = "aktif" }, "ad ASC, soyad ASC");
        // Child ids of this class, used later to drop checkbox tags and dose instructions that do
        // not belong here.
        var sinifCocuk = cocuklar.Select(c => c.Id).ToHashSet();
        // Bugünün yoklaması ve raporları çocuğa göre eşleştirilir.
        var yoklama = new Dictionary<long, Kayit>();
        // Keyed by child id, so if several rows exist for a child on the same day, the last one
        // read wins.
        foreach (var y in app.Db.Satirlar("SELECT * FROM `yoklama` WHERE `sinif_id` = ? AND `tarih` = ?", sid, bugun)) yoklama[y.Tam("cocuk_id")] = y;
        var raporlar = new Dictionary<long, Kayit>();
        foreach (var r in app.Listele("gunluk_rapor", new Kosul { ["sinif_id"] = sid, ["tarih"] = bugun })) raporlar[r.Tam("cocuk_id")] = r;
        // A child counts as inside only with status "geldi" and an empty exit time. This gates
        // checkbox enabling, the "İçeride" count and whether Isle touches the child.
        bool iceride(long cid) => yoklama.TryGetValue(cid, out var x) && x.Metin("durum") == "geldi" && Cevir.Bos(x["cikis_saati"]);
        var menu = MenuGun(app, bugun);
        var menuCak = MenuCakisma(app, menu, sid);
        // Dose lists keyed by child id, reused for both the dose table and the per-card badges.
        var ilaclar = IlacBugun(app, sid).GroupBy(d => d.Talimat.Tam("cocuk_id")).ToDictionary(g => g.Key, g => g.ToList());
        var bebek = !Cevir.Bos(sinif["bebek_sinifi"]);
        // Uyku kontrolü aralığı sınıfın kartından gelir: en az 5 dk, girilmemişse 15 dk.
        var kontrolAraligi = Math.Max(5, sinif.Tam("uyku_kontrol_dk") is var dkv && dkv != 0 ? dkv : 15);
        // Filled by CocukKarti while the grid is built, then read by Isle and the select-all box
        // at click time.
        var secimler = new List<CheckBox>();
        var metinKutu = Metin(placeholder: "Etkinlik, ihtiyaç, not ya da biberon ml…");
        metinKutu.Width = 340;

        // Applies one action key, such as "ogle:az" or "ruh:…", to the checked children using the
        // text box value. It returns early on error without refreshing, so the checks stay in
        // place for another try.
        void Isle(string islem)
        {
            // Only checked boxes with a long Tag that belongs to this class are taken.
            var secili = secimler.Where(c => c.IsChecked == true && c.Tag is long).Select(c => (long)c.Tag!).Where(sinifCocuk.Contains).ToList();
            var metin = S(metinKutu.Deger);
            try
            {
                if (secili.Count == 0) throw new Hata("Önce kartlardan çocuk seçin.");
                int atlanan = 0, islenen = 0;
                // All children are processed inside one app.Db.Islem call. iceride uses the
                // attendance snapshot from render time, so a child who was not inside then is
                // counted as skipped rather than written.
                app.Db.Islem(() => { foreach (var cid in secili) { if (!iceride(cid)) { atlanan++; continue; } RaporIsle(app, cid, bugun, islem, metin); islenen++; } });
                // Example: five selected and two not inside gives "3 çocuğa işlendi (2 çocuk
                // içeride olmadığı için atlandı).".
                app.Bildir("basari", $"{islenen} çocuğa işlendi" + (atlanan > 0 ? $" ({atlanan} çocuk içeride olmadığı için atlandı)" : string.Empty) + ".");
                KayitIslemleri.Duyur("gunluk_rapor");
            }
            catch (Hata x) { app.Bildir("hata", HataMetni(x)); return; }
            b.Yenile();
        }
        // Marks one scheduled dose as given. It re-reads the instruction so a dose of a child
        // outside this class is refused. Unlike Isle, the page refreshes even after an error.
        void verildi(long tid, string saat)
        {
            try
            {
                var t = app.Db.Satir("SELECT `cocuk_id`, `ilac_adi` FROM `ilac_talimati` WHERE `id` = ?", tid);
                if (t == null || !sinifCocuk.Contains(t.Tam("cocuk_id"))) throw new Hata("Talimat bu sınıfa ait değil.");
                IlacVer(app, tid, saat);
                app.Bildir("basari", $"{app.GorunumAdi("cocuk", t.Tam("cocuk_id"))}: {t.Metin("ilac_adi")} {saat} dozu verildi olarak kaydedildi.");
                KayitIslemleri.Duyur("ilac_verme");
            }
            catch (Hata x) { app.Bildir("hata", HataMetni(x)); }
            b.Yenile();
        }

        // ---- seçili çocuklara hızlı işlem ----
        Button btn(string deger, string etiket, string tur = "ikincil") => Buton(etiket, tur, onTik: () => Isle(deger));
        UIElement Grup(string baslik, params UIElement[] dugmeler)
        {
            var s = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 6) };
            // The fixed 78-unit label width lines up the button rows of all groups.
            var etiket = Yazi(baslik, false, 13, true); etiket.Width = 78; etiket.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            s.Children.Add(etiket);
            foreach (var d in dugmeler) { if (d is FrameworkElement fe) fe.Margin = new System.Windows.Thickness(0, 2, 6, 2); s.Children.Add(d); }
            return s;
        }

        // ---- bugünkü dozlar, saate göre sıralı, doz başına teyitli düğme ----
        var dozlar = ilaclar.SelectMany(kv => kv.Value.Select(d => (cid: kv.Key, d))).OrderBy(x => x.d.Saat, StringComparer.Ordinal).ToList();
        // One table row per dose. A given dose gets no button (null cell), and a late one gets a
        // danger-styled button.
        var dozSatir = dozlar.Select(x => new object?[]
        {
            Kalin(x.d.Saat),
            app.GorunumAdi("cocuk", x.cid),
            x.d.Talimat.Metin("ilac_adi") + " · " + x.d.Talimat.Metin("doz"),
            MgArayuz.IlacRozet(x.d),
            x.d.Durum == "verildi"
                ? null
                : Buton("Verildi", x.d.Durum == "gecikti" ? "tehlike" : "basari", "onay",
                    onTik: () => verildi(x.d.Talimat.Id, x.d.Saat)),
        }).ToList();

        // ---- işlem düğmeleri, gruplar halinde ----
        var islemler = Dikey(4);
        // Builds keys such as "kahvalti:hepsi" and "ikindi:yemedi" for each meal.
        foreach (var yemek in new[] { ("kahvalti", "Kahvaltı"), ("ogle", "Öğle"), ("ikindi", "İkindi") })
            islemler.Children.Add(Grup(yemek.Item2, btn($"{yemek.Item1}:hepsi", "Hepsi", tur: "basari"), btn($"{yemek.Item1}:yarisi", "Yarısı"),
                btn($"{yemek.Item1}:az", "Az"), btn($"{yemek.Item1}:yemedi", "Yemedi", tur: "tehlike")));
        var uykuD = new System.Collections.Generic.List<UIElement> { btn("uyku_bas", "Uyudu"), btn("uyku_bit", "Uyandı") };
        // Sleep-check and bottle buttons exist only for baby classes.
        if (bebek) uykuD.Add(btn("uyku_kontrol", "Kontrol edildi", tur: "basari"));
        islemler.Children.Add(Grup("Uyku", uykuD.ToArray()));
        var bakimD = new System.Collections.Generic.List<UIElement> { btn("bez", "Bez değişti"), btn("tuvalet", "Tuvalet") };
        if (bebek) bakimD.Add(btn("biberon", "Biberon (ml)"));
        islemler.Children.Add(Grup("Bakım", bakimD.ToArray()));
        islemler.Children.Add(Grup("Ruh hali", Ruh.Select(k => (UIElement)btn($"ruh:{k.Key}", k.Value)).ToArray()));
        islemler.Children.Add(Grup("Metin", metinKutu, btn("etkinlik", "Etkinlik ekle"), btn("ihtiyac", "İhtiyaç bildir"), btn("not", "Not ekle")));
        var tumu = new CheckBox { Content = "Tümünü seç", VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // Select-all checks only enabled boxes, so only inside children. Unchecking clears every
        // box.
        tumu.Checked += (_, _) => secimler.Where(s => s.IsEnabled).ToList().ForEach(s => s.IsChecked = true);
        tumu.Unchecked += (_, _) => secimler.ForEach(s => s.IsChecked = false);
        var sayfa = Dikey(16);
        if (siniflar.Count > 1)
            sayfa.Children.Add(Segment(siniflar.Select(s => (s.Metin("ad"), s.Id == sid, new System.Action(() => { ArayuzUzantilari.Parametre(b, "sinif", s.Id.ToString(Inv)).Yenile(); })))));
        var mevcut = cocuklar.Count(c => iceride(c.Id));
        // Counts today's reports already in "yayinlandi" state, shown under the report total.
        var tamam = raporlar.Values.Count(r => r.Metin("durum") == "yayinlandi");
        sayfa.Children.Add(DengeliIzgara(new UIElement[]
        {
            Istatistik("İçeride", mevcut + " / " + cocuklar.Count, "gulumse", "yesil"),
            Istatistik("Rapor girilen", raporlar.Count.ToString(Inv), "kitap", "mavi", tamam + " yayınlandı"),
            Istatistik("Bugünkü dozlar", dozlar.Count.ToString(Inv), "saglik", dozlar.Any(x => x.d.Durum == "gecikti") ? "kirmizi" : "turuncu"),
            Istatistik("Menü alerji çakışması", menuCak.Count.ToString(Inv), "yemek", menuCak.Count > 0 ? "kirmizi" : "gri", menu != null ? Tr.Kisalt(menu.Metin("ogle"), 40) : "Menü girilmemiş"),
        }));
        if (dozlar.Count > 0) sayfa.Children.Add(Kart(Tablo(new TabloSutunu[] { new TabloSutunu("Saat"), "Çocuk", new TabloSutunu("İlaç", false, "1.6*"), new TabloSutunu("Durum"), new TabloSutunu(string.Empty) }, dozSatir), "Bugünün ilaçları"));
        sayfa.Children.Add(Kart(islemler, "İşlem seç, sonra çocukları işaretle", tumu, "Önce kartlardaki kutularla çocukları seçin, sonra işlem düğmesine basın."));
        // The card grid uses 4 columns. Each card call also registers that child's checkbox in
        // secimler.
        sayfa.Children.Add(cocuklar.Count <= 0 ? (UIElement)Kart(Bos("Sınıfta aktif çocuk yok.", "gulumse")) : Izgara(cocuklar.Select(c =>
        {
            yoklama.TryGetValue(c.Id, out var y); var icerde = iceride(c.Id); raporlar.TryGetValue(c.Id, out var r);
            // Rozetler sırayla: alerji, menüdeki alerjen, verilmemiş ilaç, fotoğraf izni, uyku.
            var rozetler = new List<UIElement>();
            foreach (var a in Liste(c["alerjiler"])) rozetler.Add(Rozet(AlerjiAdi(a), "kirmizi"));
            if (menuCak.TryGetValue(c.Id, out var cak)) rozetler.Add(Rozet("Menüde: " + string.Join(", ", cak.Ortak.Select(AlerjenAdi)), "kirmizi"));
            // Children without doses today iterate an empty list.
            foreach (var d in ilaclar.TryGetValue(c.Id, out var gunDozlari) ? gunDozlari : new List<Doz>())
                if (d.Durum != "verildi") rozetler.Add(Rozet($"İlaç {d.Saat}", d.Durum == "gecikti" ? "kirmizi" : "turuncu"));
            if (Cevir.Bos(c["fotograf_izni"])) rozetler.Add(Rozet("Fotoğraf izni yok", "gri"));
            if (r != null && !Cevir.Bos(r["uyku_bas"]) && Cevir.Bos(r["uyku_bit"]))
            {
                // Recorded checks are a ";"-separated list. Blank entries are dropped and the last
                // one is the most recent.
                var kontroller = r.Metin("uyku_kontrolleri").Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                // The next check is the last check, or the sleep start if none, plus the interval.
                // With a last check of 13:40 (820 minutes) and a 15-minute interval, son is 835,
                // shown as 13:55.
                var son = (Dk(kontroller.Count > 0 ? kontroller[^1] : r.Metin("uyku_bas")) ?? 0) + (int)kontrolAraligi;
                // Non-baby classes only show when sleep began. Baby classes show the next check
                // time, red once the render-time minute reaches it.
                rozetler.Add(!bebek ? Rozet("Uyuyor " + Hm(r["uyku_bas"]), "mavi") : Rozet($"Uyuyor · kontrol {son % 1440 / 60:00}:{son % 60:00}", dk >= son ? "kirmizi" : "mavi"));
            }
            // Aktif çocuk kartının gün özeti: öğünler, uyku, bez/tuvalet, biberon, ruh hali.
            var ozet = new List<string>();
            if (r != null)
            {
                // Each meal shows its formatted value, or "—" when empty.
                foreach (var oy in new[] { ("kahvalti", "K"), ("ogle", "Ö"), ("ikindi", "İ") }) ozet.Add($"{oy.Item2}: " + (!Cevir.Bos(r[oy.Item1]) ? app.Goster("gunluk_rapor", oy.Item1, r[oy.Item1]) : "—"));
                if (!Cevir.Bos(r["uyku_bas"])) ozet.Add("Uyku " + Hm(r["uyku_bas"]) + "–" + (Hm(r["uyku_bit"]) ?? "…"));
                if (r.Tam("bez_sayisi") != 0 || r.Tam("tuvalet_sayisi") != 0) ozet.Add($"Bez {r.Tam("bez_sayisi")} · Tuvalet {r.Tam("tuvalet_sayisi")}");
                if (r.Tam("biberon_ml") != 0) ozet.Add($"Biberon {r.Tam("biberon_ml")} ml");
                if (!Cevir.Bos(r["ruh_hali"])) ozet.Add(app.Goster("gunluk_rapor", "ruh_hali", r["ruh_hali"]));
            }
            // No attendance row gives "Gelmedi". Another status gives its YoklamaDurum label, or
            // empty if unknown. Inside gives the arrival time, and otherwise the pickup time.
            var durum = y == null ? "Gelmedi" : y.Metin("durum") != "geldi" ? YoklamaDurum.TryGetValue(y.Metin("durum"), out var x) ? x : string.Empty : icerde ? "Geldi " + Hm(y["giris_saati"]) : "Teslim " + Hm(y["cikis_saati"]);
            return CocukKarti(c, icerde, durum + (r?.Metin("durum") == "yayinlandi" ? " · yayınlandı" : string.Empty), rozetler, string.Join(" · ", ozet), secimler);
        }).ToList(), 4)!);
        var ipucu = Ipucu("Boş kalan alanlar listelenir, ardından sınıfın tüm taslak raporları yayınlanır.");
        ipucu.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        sayfa.Children.Add(Yatay(12, Buton("Kontrol et ve günü yayınla", "ana", "gonder", onTik: () =>
        {
            try
            {
                // RaporYayinla returns the published count and the list of missing items. At most
                // eight missing items are listed, and any missing item turns the message into a
                // warning.
                var (sayi, eksik) = RaporYayinla(app, sid, bugun);
                app.Bildir(eksik.Count > 0 ? "uyari" : "basari", $"{sayi} rapor yayınlandı." + (eksik.Count > 0 ? " Eksik kalanlar: " + string.Join(" · ", eksik.Take(8)) : string.Empty));
                KayitIslemleri.Duyur("gunluk_rapor");
            }
            catch (Hata x) { app.Bildir("hata", HataMetni(x)); }
            b.Yenile();
        }), ipucu));
        // The subtitle adds the sleep-check interval only for baby classes.
        return new SayfaIcerigi(sayfa, "Sınıf günü · " + sinif.Metin("ad")) { AltBaslik = Tr.TarihUzun(bugun, true) + (bebek ? $" · bebek grubu, uyku kontrolü her {kontrolAraligi} dk" : string.Empty) };
    }

    // Çocuk kartı: seçim kutusu, ad, yaş, durum satırı, rozetler ve gün özeti.
    static System.Windows.Controls.Border CocukKarti(Kayit c, bool iceride, string durum, List<UIElement> rozetler, string ozet, List<CheckBox> secimler)
    {
        // Kutu yalnız içerideki çocuk için seçilebilir; dışarıdakilerin kartı soluk gösterilir.
        var kutu = new CheckBox { IsEnabled = iceride, Tag = c.Id, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 8, 0) };
        // The box is registered even when disabled, so secimler always has one entry per card.
        secimler.Add(kutu);
        var ust = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(kutu, System.Windows.Controls.Dock.Left);
        ust.Children.Add(kutu);
        var yas = Yazi(YasMetin(YasAy(c["dogum_tarihi"])), true, 11.5);
        yas.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        System.Windows.Controls.DockPanel.SetDock(yas, System.Windows.Controls.Dock.Right);
        ust.Children.Add(yas);
        var soyad = c.Metin("soyad");
        // The surname is shortened to its first letter and a dot, or omitted when empty.
        var ad = Yazi(c.Metin("ad") + " " + (soyad.Length > 0 ? Tr.AltMetin(soyad, 0, 1) + "." : string.Empty), false, 13, true);
        ad.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis; ad.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        ust.Children.Add(ad);
        var yigin = Dikey(6, ust, Yazi(durum, muted: true, size: 11.5, satirlar: true));
        if (rozetler.Count > 0) yigin.Children.Add(MgArayuz.RozetSatiri(rozetler)!);
        if (ozet.Length > 0) yigin.Children.Add(Yazi(ozet, size: 11.5, satirlar: true));
        // Children not inside get a card dimmed to 55% opacity.
        var kart = new System.Windows.Controls.Border { Padding = new System.Windows.Thickness(12, 10, 12, 10), CornerRadius = new System.Windows.CornerRadius(10), BorderThickness = new System.Windows.Thickness(1), Child = yigin, Opacity = iceride ? 1 : 0.55 };
        kart.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "CardBrush");
        kart.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "LineBrush");
        if (iceride)
        {
            kart.Cursor = System.Windows.Input.Cursors.Hand;
            // Karta tıklamak işareti çevirir; doğrudan kutuya basmak da çalışır (olay yuvarlanmasın).
            kart.MouseLeftButtonUp += (_, e) => { if (e.OriginalSource is System.Windows.DependencyObject o && IcindeMi(o, kutu)) return; kutu.IsChecked = !kutu.IsChecked.GetValueOrDefault(); };
            // The border switches to the accent colour on check and back on uncheck. Because these
            // are Checked/Unchecked events, select-all and card clicks update it too.
            kutu.Checked += (_, _) => kart.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "AccentBrush");
            kutu.Unchecked += (_, _) => kart.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "LineBrush");
        }
        return kart;
    }

    // Kartın içindeki tıklandı mı? (Yalnız kart tıklanınca işareti çevirsin diye.)
    static bool IcindeMi(System.Windows.DependencyObject o, System.Windows.DependencyObject hedef)
    {
        // Walks up from the clicked element: visual parents for Visual objects, logical parents
        // otherwise, since text content elements are not Visuals. It returns true once the
        // checkbox is reached.
        for (System.Windows.DependencyObject? x = o; x != null; x = x is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(x) : System.Windows.LogicalTreeHelper.GetParent(x))
            if (ReferenceEquals(x, hedef)) return true;
        return false;
    }
}
