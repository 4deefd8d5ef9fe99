/*
 * Builds the fee-calculation page for one child. It reads the child and the calculation options
 * from the page context's parameters and turns them into a contract header record plus fee line
 * items. It runs those through Mg.SozlesmeHesap and shows the totals, an item table and an
 * instalment preview. All page state lives in b.Parametreler: both buttons clear it, write new
 * values and call b.Yenile, so each recalculation is a fresh Ciz call rather than an in-place
 * update. The create button saves the same header and items as a draft contract and opens it.
 */
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace MinikGunce;

/// <summary>Ücret hesaplama ve sözleşme oluşturma sayfasının açık kurulumu.</summary>
public static class UcretHesaplaSayfasi
{
    /// <summary>
    /// Numbers and IDs go to and from string parameters with the invariant culture, so they
    /// round-trip the same way whatever the user's regional settings are.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        (var donemBas, var donemBit) = Mg.Donem(app);
        string ham = Mg.S(b.Al("cocuk"));
        // A non-numeric or missing "cocuk" parameter gives 0, which means no child is selected.
        long cocukId = Cevir.SayisalMi(ham) ? Cevir.Tam(ham) : 0;
        // If no explicit child was given and the "v" parameter equals "cocuk", the context's own
        // Id is used instead; a null Id still leaves 0.
        if (cocukId == 0 && Mg.S(b.Al("v")) == "cocuk") cocukId = b.Id ?? 0;
        Kayit cocuk = cocukId != 0 ? app.Bul("cocuk", cocukId) : null;

        // The picker lists only children whose kayit_durumu is one of these four values.
        var kAday = new Kosul(); kAday["kayit_durumu"] = new[] { "aday", "bekleme_listesi", "on_kayit", "aktif" };
        var adaylar = app.Listele("cocuk", kAday, "ad ASC", null, 0).Select(x => new SecimOgesi(x.Id.ToString(Inv), x.Metin("ad") + " " + x.Metin("soyad") + " — " + app.Goster("cocuk", "kayit_durumu", x["kayit_durumu"]), null, null)).ToList();
        var cocukSecim = Ui.Secim(null, adaylar, cocuk != null ? cocukId.ToString(Inv) : null, "Çocuk seçin…");
        cocukSecim.Width = 380;
        // Clearing every parameter first stops options chosen for the previous child from carrying
        // over. An empty selection writes no "cocuk" key, so the refresh lands on the empty-state
        // card below.
        Border cocukKart = Ui.Kart(Ui.Yatay(10, cocukSecim, Ui.Buton("Hesapla", "ikincil", "hesap", () => { b.Parametreler.Clear(); if (!string.IsNullOrEmpty(cocukSecim.SeciliDeger)) b.Parametreler["cocuk"] = cocukSecim.SeciliDeger; b.Yenile(); })));
        if (cocuk == null) return Ui.Dikey(16, cocukKart, Ui.Kart(Ui.Bos("Ücret hesaplamak için çocuk seçin. Önce çocuk kartını ve yakınlar tablosunda ödeme sorumlusunu tanımlayın.", "hesap")));

        // Returns the default when the parameter is missing or an empty string.
        string Param(string k, string v = "") { string s = Mg.S(b.Al(k)); return string.IsNullOrEmpty(s) ? v : s; }
        string paketCocuk = Mg.S(cocuk["hizmet_paketi"]); string paketTalep = paketCocuk != null && paketCocuk.Length > 0 ? paketCocuk : "tam_gun";
        // Only tam_gun and yarim_gun are accepted. Any other value, whether requested or stored on
        // the child, becomes tam_gun.
        string paket = (Param("paket", paketTalep) == "tam_gun" || Param("paket", paketTalep) == "yarim_gun") ? Param("paket", paketTalep) : "tam_gun";
        string istenen = Mg.S(cocuk["istenen_baslangic"]);
        string varsayilanBaslangic = Mg.Gun(istenen.Length > 0 ? istenen : donemBas);
        // An explicit start date wins when it parses. Otherwise the later of the period start and
        // the child's requested start is used. Ordinal comparison works here because these strings
        // put year, month and day in fixed positions, as the slicing below relies on.
        string baslangic = Alan.TarihCoz(Param("baslangic", "")) ?? (string.CompareOrdinal(donemBas, varsayilanBaslangic) > 0 ? donemBas : varsayilanBaslangic);
        bool hVar = Param("h").Length > 0;
        // Once "h" is present (set by the recalculate button), a flag is on only if its parameter
        // is exactly "1", so unticked boxes stay off. Without "h", the per-flag defaults apply.
        bool Bayrak(string k, bool v) => hVar ? Param(k) == "1" : v;
        bool yemek = Bayrak("yemek", true), servis = Bayrak("servis", false), materyal = Bayrak("materyal", true), kayit = Bayrak("kayit", true), pesin = Bayrak("pesin", false), personel = Bayrak("personel", false), ucretsiz = Bayrak("ucretsiz", false);
        // A comma is turned into a dot before parsing, and the result is clamped to 0..100.
        decimal ozel = Math.Min(100m, Math.Max(0m, Cevir.Ondalik(Param("ozel", "0").Replace(',', '.'))));
        string tsTalep = Param("taksit", "");
        // Peşin forces a single instalment. Otherwise a numeric non-zero request is clamped to
        // 1..12, and anything else gives 10. For example, "15" gives 12, "-3" gives 1 and "0"
        // gives 10.
        long taksit = pesin ? 1 : Math.Max(1, Math.Min(12, Cevir.SayisalMi(tsTalep) && Cevir.Tam(tsTalep) != 0 ? Cevir.Tam(tsTalep) : 10));
        string odTalep = Param("gun", "");
        // Same pattern for the payment day: default 5, clamped to 1..28.
        long odemeGunu = Math.Max(1, Math.Min(28, Cevir.SayisalMi(odTalep) && Cevir.Tam(odTalep) != 0 ? Cevir.Tam(odTalep) : 5));
        long veliId = cocuk.Tam("odeyen_veli_id");
        string egitimYili = Mg.EgitimYili(app);

        // Ara dönem kaydında aylık kalemler kalan aylar üzerinden kıstlanır.
        // Kayıt ve materyal sabittir, kıstlanmaz.
        decimal aySayisi = Mg.KistAy(baslangic, donemBas, donemBit, app.SektorAyarOndalik("yarim_ay_orani", 0.5m));
        // Only a start strictly after the period start counts as mid-term. An explicit earlier
        // start leaves kistVar false.
        bool kistVar = string.CompareOrdinal(baslangic, donemBas) > 0;
        string aylarMetin = kistVar ? "Ara dönem: " + Tr.SayiKisa(aySayisi, 4) + " ay" : "Tam dönem";
        // The education item is always present. Monthly items use the pro-rated month count as
        // quantity, and indirim_uygulanir marks which items discounts apply to: education and
        // meals do, service, material and registration do not.
        var kalemler = new List<Kayit>
            { new() { ["kalem_turu"] = "egitim", ["aciklama"] = (paket == "tam_gun" ? "Tam gün" : "Yarım gün") + " eğitim ve bakım (" + aylarMetin + ")", ["miktar"] = aySayisi, ["birim_fiyat"] = app.SektorAyarOndalik(paket == "tam_gun" ? "ucret_tam_gun" : "ucret_yarim_gun", 0m), ["indirim_uygulanir"] = 1 } };
        if (yemek) kalemler.Add(new Kayit { ["kalem_turu"] = "yemek", ["aciklama"] = "Yemek (" + aylarMetin + ")", ["miktar"] = aySayisi, ["birim_fiyat"] = app.SektorAyarOndalik("ucret_yemek", 0m), ["indirim_uygulanir"] = 1 });
        if (servis) kalemler.Add(new Kayit { ["kalem_turu"] = "servis", ["aciklama"] = "Servis (" + aylarMetin + ")", ["miktar"] = aySayisi, ["birim_fiyat"] = app.SektorAyarOndalik("ucret_servis", 0m), ["indirim_uygulanir"] = 0 });
        if (materyal) kalemler.Add(new Kayit { ["kalem_turu"] = "materyal", ["aciklama"] = "Yıllık materyal ve kırtasiye", ["miktar"] = 1, ["birim_fiyat"] = app.SektorAyarOndalik("ucret_materyal", 0m), ["indirim_uygulanir"] = 0 });
        if (kayit) kalemler.Add(new Kayit { ["kalem_turu"] = "kayit", ["aciklama"] = "Kayıt ücreti", ["miktar"] = 1, ["birim_fiyat"] = app.SektorAyarOndalik("ucret_kayit", 0m), ["indirim_uygulanir"] = 0 });

        // The first due date is the payment day within the start month. The first eight characters
        // of baslangic hold the year-month prefix.
        string ilk = baslangic[..8] + odemeGunu.ToString("00", Inv);
        // If that day falls before the start (for example, a start on day 20 with payment day 5),
        // the date is advanced one step through Mg.Vade.
        if (string.CompareOrdinal(ilk, baslangic) < 0) ilk = Mg.Vade(ilk, 1, odemeGunu);
        var ust = new Kayit
        {
            ["cocuk_id"] = cocukId, ["veli_id"] = veliId != 0 ? veliId : null, ["egitim_yili"] = egitimYili, ["tarih"] = Tr.Bugun(),
            ["baslangic"] = baslangic, ["bitis"] = donemBit, ["hizmet_paketi"] = paket,
            ["kardes_indirim"] = Mg.KardesOrani(app, veliId, egitimYili, 0, cocukId),
            ["personel_indirim"] = personel ? app.SektorAyarOndalik("personel_indirim", 20m) : 0m,
            ["pesin_indirim"] = pesin ? app.SektorAyarOndalik("pesin_indirim", 5m) : 0m, ["ozel_indirim"] = ozel,
            ["burs"] = ucretsiz ? "ucretsiz" : "yok", ["kdv_orani"] = app.SektorAyarOndalik("kdv_orani", 10m),
            ["pesinat"] = 0, ["taksit_sayisi"] = taksit, ["ilk_taksit_tarihi"] = ilk, ["odeme_gunu"] = odemeGunu,
            ["durum"] = "taslak", ["notlar"] = kistVar ? "Ara dönem kaydı: aylık kalemler " + Tr.SayiKisa(aySayisi, 4) + " ay üzerinden (başlangıç " + Tr.TarihBicim(baslangic) + ")." : null
        };
        // The totals, the overall discount rate and the computed items all come from this single
        // call on the header and items.
        var h = Mg.SozlesmeHesap(ust, kalemler);
        decimal maxInd = app.SektorAyarOndalik("max_indirim", 50m);
        // The 0.001 margin keeps a rate equal to the limit from tripping it through rounding.
        // Users with Yonetici are exempt from the limit.
        bool ustSinir = h.Oran > maxInd + 0.001m && !app.Kimlik.Yonetici;

        var paketSecim = Ui.Secim("Paket", new[] { new SecimOgesi("tam_gun", "Tam gün"), new SecimOgesi("yarim_gun", "Yarım gün") }, paket);
        var basGirdi = Ui.Tarih("Başlangıç tarihi", Mg.TarihNesnesi(baslangic));
        var taksitGirdi = Ui.Sayi("Taksit sayısı", taksit, 0, null, false, null, null, 1, 12);
        var gunGirdi = Ui.Sayi("Ödeme günü", odemeGunu, 0, null, false, null, null, 1, 28);
        var ozelGirdi = Ui.Sayi("Özel indirim (%)", ozel, 1, "%", false, null, null, 0, 100);
        ozelGirdi.SabitBasamak = false;
        var kutular = new List<(string, OnayAlani)>
        {
            ("yemek", Ui.OnayKutusu("Yemek", yemek)), ("servis", Ui.OnayKutusu("Servis", servis)), ("materyal", Ui.OnayKutusu("Materyal", materyal)),
            ("kayit", Ui.OnayKutusu("Kayıt ücreti", kayit)), ("pesin", Ui.OnayKutusu("Peşin ödeme (tek taksit + peşin indirimi)", pesin)),
            ("personel", Ui.OnayKutusu("Personel çocuğu", personel)), ("ucretsiz", Ui.OnayKutusu("Ücretsiz (burslu) öğrenci", ucretsiz))
        };
        WrapPanel sarici = new();
        foreach (var x in kutular) { x.Item2.Margin = new System.Windows.Thickness(0, 4, 18, 4); sarici.Children.Add(x.Item2); }
        var yenile = Ui.Buton("Yeniden hesapla", "ikincil", "yenile", () =>
        {
            // Writing "h" = "1" makes the next Ciz read every checkbox from the parameters rather
            // than from defaults.
            b.Parametreler.Clear(); b.Parametreler["cocuk"] = cocukId.ToString(Inv); b.Parametreler["h"] = "1"; b.Parametreler["paket"] = paketSecim.SeciliDeger;
            // If the date picker is empty, the current start is kept.
            b.Parametreler["baslangic"] = basGirdi.Deger is DateTime bd ? Mg.TarihMetni(bd) : baslangic;
            // Empty number fields fall back to the current instalment count and payment day, and
            // the custom discount falls back to 0.
            b.Parametreler["taksit"] = Convert.ToString((long)(taksitGirdi.Deger ?? taksit), Inv); b.Parametreler["gun"] = Convert.ToString((long)(gunGirdi.Deger ?? odemeGunu), Inv); b.Parametreler["ozel"] = (ozelGirdi.Deger ?? 0).ToString(Inv);
            foreach (var x in kutular) b.Parametreler[x.Item1] = x.Item2.Deger ? "1" : "0";
            b.Yenile();
        });
        yenile.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        Border form = Ui.Kart(Ui.Dikey(12, Ui.Form((paketSecim, AlanGenisligi.Dort), (basGirdi, AlanGenisligi.Dort), (taksitGirdi, AlanGenisligi.Dort), (gunGirdi, AlanGenisligi.Dort), (ozelGirdi, AlanGenisligi.Dort)), sarici, yenile), "Hesap seçenekleri");

        var kutu = Ui.Dikey(16, cocukKart, form);
        if (veliId == 0) kutu.Children.Add(Ui.Uyari("Çocuk kartında ödeme sorumlusu yok; sözleşme oluşturulamaz. Yakınlar tablosunda “ödeme sorumlusu” işaretleyin.", "hata"));
        if (ust.Ondalik("kardes_indirim") > 0) kutu.Children.Add(Ui.Uyari("Kardeş indirimi otomatik uygulandı: ödeme sorumlusunun bu eğitim yılında başka çocuk için sözleşmesi var (%" + Tr.SayiKisa(ust["kardes_indirim"], 4) + ").", "bilgi"));
        // Ara dönem kaydı: aylık kalemler aylık baza göre kıstlanır.
        if (kistVar) kutu.Children.Add(Ui.Uyari("Ara dönem kaydı: " + Tr.TarihBicim(baslangic) + " başlangıcıyla aylık kalemler " + Tr.SayiKisa(aySayisi, 4) + " ay üzerinden hesaplandı (ayın 15’inden " + (int.Parse(baslangic.Substring(8, 2), Inv) < 15 ? "önce: ilk ay tam" : "sonra: ilk ay yarım") + "). Kayıt ve materyal kıstlanmaz.", "bilgi"));
        if (ustSinir) kutu.Children.Add(Ui.Uyari("Toplam indirim %" + Tr.SayiKisa(h.Oran, 4) + " — üst sınır %" + Tr.SayiKisa(maxInd, 4) + ". Bu sözleşmeyi yalnızca müdür oluşturabilir.", "hata"));
        var indirimParcalari = new List<string>();
        // Only non-zero discounts are listed. The tooltip joins them with "×" and ends with the
        // combined rate from h.Oran.
        foreach ((string alan, string etiket) in new[] { ("kardes_indirim", "Kardeş"), ("personel_indirim", "Personel"), ("pesin_indirim", "Peşin"), ("ozel_indirim", "Özel") }) if (ust.Ondalik(alan) > 0) indirimParcalari.Add(etiket + " %" + Tr.SayiKisa(ust[alan], 4));
        kutu.Children.Add(Ui.DengeliIzgara(new[] { Ui.Istatistik("Brüt (KDV dahil)", Tr.ParaBicim(h.Brut), ikon: "hesap", renk: "mavi"), Ui.Istatistik("İndirim", Tr.ParaBicim(h.Indirim), ikon: "yuzde", renk: "mor", ipucu: indirimParcalari.Count > 0 ? string.Join(" × ", indirimParcalari) + " = %" + Tr.SayiKisa(h.Oran, 4) : ucretsiz ? "Ücretsiz öğrenci" : "İndirim yok"), Ui.Istatistik("Net (KDV dahil)", Tr.ParaBicim(h.Net), ikon: "para", renk: "yesil"), Ui.Istatistik("Matrah + KDV", Tr.ParaBicim(h.Matrah), ikon: "fis", renk: "gri", ipucu: "+ KDV %" + Tr.SayiKisa(ust["kdv_orani"], 4) + ": " + Tr.ParaBicim(h.Kdv)) }));
        var sutunlar = new List<TabloSutunu> { new TabloSutunu("Kalem", false), new TabloSutunu("Açıklama", false, "2*", 200), new TabloSutunu("Miktar", true), new TabloSutunu("Birim fiyat", true), new TabloSutunu("Tutar", true), new TabloSutunu("İndirim", false), new TabloSutunu("Net", true) };
        // Rows come from h.Kalemler, which carry the tutar and net_tutar values read here. Unknown
        // item types show their raw code.
        var satirlar = h.Kalemler.Select(k => new object[] { Mg.KalemTurleri.TryGetValue(k.Metin("kalem_turu"), out string etiket) ? etiket : k.Metin("kalem_turu"), k.Metin("aciklama"), Tr.SayiKisa(k["miktar"], 4), Tr.ParaBicim(k["birim_fiyat"]), Tr.ParaBicim(k["tutar"]), !Cevir.Bos(k["indirim_uygulanir"]) ? "Evet" : "—", Ui.Kalin(Tr.ParaBicim(k["net_tutar"])) }).ToList();
        var tablo = Ui.Tablo(sutunlar, satirlar, new object[] { null, Ui.Kalin("Toplam"), null, null, Ui.Kalin(Tr.ParaBicim(h.Brut)), null, Ui.Kalin(Tr.ParaBicim(h.Net)) }, null, "Kayıt bulunamadı.", true, null, true);
        kutu.Children.Add(Ui.Kart(tablo, "Ücret kalemleri"));
        // Amounts come from Mg.TaksitTutarlari over the net total. Each due date is Mg.Vade(ilk,
        // i, odemeGunu) with a zero-based i, while the label shows i+1 of the total count.
        var takListe = Mg.TaksitTutarlari(h.Net, taksit).Select((t, i) => new object[] { (i + 1).ToString(Inv) + "/" + taksit.ToString(Inv), Tr.TarihBicim(Mg.Vade(ilk, i, odemeGunu)), Tr.ParaBicim(t) }).ToList();
        // The button exists only when a payer is set and the discount limit is not breached;
        // otherwise null goes to the card and no action is offered.
        Button olusturDugme = veliId != 0 && !ustSinir ? Ui.Buton("Taslak sözleşme oluştur", "ana", "belge", () =>
        {
            long id = 0;
            // When Dene reports failure, nothing is announced or opened.
            if (!KayitIslemleri.Dene(app, () =>
            {
                // The payer is checked again inside the guarded block, so a missing payer surfaces
                // as a Hata through Dene.
                if (veliId == 0) throw new Hata("Çocuk kartında ödeme sorumlusu tanımlı değil.");
                // The original header and input items are saved, not the computed h.Kalemler.
                id = app.Kaydet("sozlesme", ust, null, kalemler);
            })) return;
            KayitIslemleri.Duyur("sozlesme", id);
            app.Bildir("basari", "Taslak sözleşme oluşturuldu. Kontrol edip durumunu “Aktif” yapınca taksit planı üretilir.");
            Gezgin.Ac("sozlesme", id);
        }) : null;
        kutu.Children.Add(Ui.Kart(Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Taksit", false), "Vade", new TabloSutunu("Tutar", true) }, takListe, null, null, "Kayıt bulunamadı.", true, null, false), "Taksit önizlemesi", olusturDugme));
        // The payer's display name is appended only when a payer ID exists.
        return new SayfaIcerigi(kutu, "Ücret hesapla ve sözleşme") { AltBaslik = cocuk.Metin("ad") + " " + cocuk.Metin("soyad") + " · " + app.Goster("cocuk", "kayit_durumu", cocuk["kayit_durumu"]) + (veliId != 0 ? " · ödeme sorumlusu: " + app.GorunumAdi("veli", veliId) : string.Empty) };
    }
}
