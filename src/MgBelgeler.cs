// GENEL BELGELER (CY.Belge) — okul öncesi: kayıt sözleşmesi (ödeme + KVKK + izinler), tahsilat makbuzu,
// acil durum kartı.
using System.Globalization;
using CY.Belge;
using CY.Veri;
using static MinikGunce.Mg;

namespace MinikGunce;

/// <summary>Resmî belgeler. Sözleşme tutarları Mg.SozlesmeHesap ile hesaplanır.</summary>
public static class MgBelgeler
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Every free-text field goes through K, with null turned into "" first, while the ** bold
    /// markers are added outside the K call so they stay as markup.
    /// </summary>
    private static string K(string s) => BelgeBicim.Kacis(s ?? "");

    // --- Sözleşme ----------------------------------------------------------------
    public static void KayitSozlesmesi(BelgeYazici b, Kayit s, Uygulama app)
    {
        // A missing child record becomes an empty Kayit instead of null, so the rows below can
        // read fields without null checks.
        var cocuk = app.Bul("cocuk", s.Tam("cocuk_id")) ?? new Kayit();
        // When veli_id is empty, the lookup is skipped entirely and an empty guardian record is
        // used.
        var veli = Cevir.Bos(s["veli_id"]) ? new Kayit() : app.Bul("veli", s.Tam("veli_id")) ?? new Kayit();
        // SozlesmeHesap works on the contract and its saved line items; h supplies the item rows
        // plus the Brut, Indirim, Matrah, Kdv and Net figures printed in the fee box.
        var h = SozlesmeHesap(s, app.Kalemler("sozlesme", s.Id));
        // Cancelled installments are left out, and the rest are sorted by due date and then
        // installment number, which is the row order of the payment plan table.
        var taksitler = app.Listele("taksit", new Kosul { ["sozlesme_id"] = s.Id, ["durum !="] = "iptal" },
                                    "vade_tarihi ASC, taksit_no ASC");
        // The institution name is used later in the KVKK note and in the institution's signature
        // block.
        var firma = Firma(app);

        b.Paragraf("**OKUL ÖNCESİ EĞİTİM VE BAKIM HİZMETİ KAYIT SÖZLEŞMESİ**", Hiza.Orta, boyut: 14);
        b.Paragraf($"Sözleşme no: **{K(s.Metin("no"))}** · Tarih: {Tr.TarihBicim(s["tarih"])} · Eğitim yılı: {K(s.Metin("egitim_yili"))}", Hiza.Orta);

        var cocukSatir = new List<(string, string)>
        {
            ("Ad soyad", K(cocuk.Metin("ad") + " " + cocuk.Metin("soyad"))), ("TCKN", cocuk.Metin("tckn")),
            ("Doğum tarihi", Tr.TarihBicim(cocuk["dogum_tarihi"])),
            ("Sınıf", Cevir.Bos(cocuk["sinif_id"]) ? "—" : K(app.GorunumAdi("sinif", cocuk.Tam("sinif_id")))),
            ("Hizmet", app.Goster("sozlesme", "hizmet_paketi", s["hizmet_paketi"]) + " · " +
                       Tr.TarihBicim(s["baslangic"]) + " – " + Tr.TarihBicim(s["bitis"]))
        };
        var veliSatir = new List<(string, string)>
        {
            ("Ad soyad", K(veli.Metin("ad_soyad"))), ("TCKN", veli.Metin("tckn")),
            ("Telefon", Tr.TelefonBicim(veli.MetinVeyaNull("telefon"))), ("E-posta", K(veli.Metin("eposta"))),
            ("Adres", K(veli.Metin("adres")))
        };
        // The employer nursery-aid invoice row is added only when that flag on the guardian is
        // non-empty.
        if (!Cevir.Bos(veli["isveren_kres_yardimi"]))
            veliSatir.Add(("Fatura (işveren kreş yardımı)", K(veli.Metin("isveren_unvani")) + " · VKN " + veli.Metin("isveren_vkn")));
        b.IkiSutun(sol => sol.Kutu("Çocuk", k => k.TanimTablosu(cocukSatir)),
                   sag => sag.Kutu("Veli / ödeme sorumlusu", k => k.TanimTablosu(veliSatir)));

        // Ücret dökümü + toplamlar.
        var indirim = new List<string>();
        // Each discount rate above zero adds a label. For example, kardes_indirim 10 and
        // pesin_indirim 5 give "Kardeş %10" and "Peşin ödeme %5", which are later joined as
        // "Kardeş %10 × Peşin ödeme %5".
        foreach (var (alan, ad) in new[] { ("kardes_indirim", "Kardeş"), ("personel_indirim", "Personel"), ("pesin_indirim", "Peşin ödeme"), ("ozel_indirim", "Özel") })
            if (s.Ondalik(alan) > 0) indirim.Add(ad + " %" + Tr.SayiKisa(s[alan]));

        b.Kutu("Ücret kalemleri (KDV dahil)", k =>
        {
            // An unknown kalem_turu code is shown as its raw value. Alignment indices 2–5 are the
            // quantity, unit price, amount and net columns.
            k.Tablo(new[] { "Kalem", "Açıklama", "Miktar", "Birim fiyat", "Tutar", "Net" },
                    h.Kalemler.Select(x => new[] { KalemTurleri.TryGetValue(x.Metin("kalem_turu"), out var etiket) ? etiket : x.Metin("kalem_turu"),
                        K(x.Metin("aciklama")), Tr.SayiKisa(x["miktar"]), Tr.ParaBicim(x["birim_fiyat"]), Tr.ParaBicim(x["tutar"]), Tr.ParaBicim(x["net_tutar"]) }),
                    hizalar: new[] { 2, 3, 4, 5 });
            // The discount label gets the joined rate list only when at least one rate applied,
            // and a free-student note when burs is "ucretsiz".
            k.Toplamlar(
                ("Brüt toplam", Tr.ParaBicim(h.Brut)),
                ("İndirim" + (indirim.Count > 0 ? " (" + string.Join(" × ", indirim) + ")" : "") +
                 (s.MetinVeyaNull("burs") == "ucretsiz" ? " · ücretsiz öğrenci" : ""), "− " + Tr.ParaBicim(h.Indirim)),
                ("Matrah", Tr.ParaBicim(h.Matrah)),
                ("KDV (%" + Tr.SayiKisa(s["kdv_orani"]) + ")", Tr.ParaBicim(h.Kdv)),
                ("Genel toplam", Tr.ParaBicim(h.Net)));
            k.Not("Yalnız: " + Tr.Yaziyla(h.Net));
        });

        // Ödeme planı: kaydedilmiş taksitler varsa aynen onlar; yoksa (taslak) önizleme.
        var plan = new List<IReadOnlyList<string>>();
        foreach (var t in taksitler)
            plan.Add(new[] { K(t.Metin("aciklama")), Tr.TarihBicim(t["vade_tarihi"]), Tr.ParaBicim(t["tutar"]) });
        // The preview is built only when the contract has no non-cancelled installments, for
        // example a draft. Saved installments are always printed as stored.
        if (plan.Count == 0)
        {
            // A down payment is listed first and dated on the contract date.
            if (s.Ondalik("pesinat") > 0)
                plan.Add(new[] { "Peşinat", Tr.TarihBicim(s["tarih"]), Tr.ParaBicim(s["pesinat"]) });
            var sayi = s.Tam("taksit_sayisi");
            // The first due date falls back to the contract start when ilk_taksit_tarihi is empty.
            var ilk = !Cevir.Bos(s["ilk_taksit_tarihi"]) ? s.Metin("ilk_taksit_tarihi") : s.Metin("baslangic");
            int n = 0;
            // The amount to split is net_toplam minus pesinat, floored at zero, and
            // TaksitTutarlari divides it into taksit_sayisi parts.
            foreach (var tt in TaksitTutarlari(Math.Max(0, s.Ondalik("net_toplam") - s.Ondalik("pesinat")), sayi))
            {
                // Labels read "n/count", so with 3 installments they are "1/3. taksit", "2/3.
                // taksit" and "3/3. taksit". The due date is computed with Vade from the first
                // date, the zero-based index and odeme_gunu, but only when the date text has at
                // least 10 characters; otherwise the cell is left blank.
                plan.Add(new[] { (n + 1).ToString(Inv) + "/" + sayi.ToString(Inv) + ". taksit",
                                 ilk.Length >= 10 ? Tr.TarihBicim(Vade(ilk, n, s.Tam("odeme_gunu"))) : "", Tr.ParaBicim(tt) });
                n++;
            }
        }
        // An empty IBAN setting is printed as "—" in the payment note.
        string iban = S(app.SektorAyar("odeme_iban", ""));
        b.Kutu("Ödeme planı", k =>
        {
            k.Tablo(new[] { "Taksit", "Vade", "Tutar" }, plan, hizalar: new[] { 2 });
            k.Not("Ödemeler " + (iban.Length > 0 ? iban : "—") + " IBAN numaralı hesaba ya da kurumda yapılır. " +
                  "Yapılan her ödeme en eski vadeli taksitten başlayarak mahsup edilir.");
        });

        // Genel koşullar (kurum işleyişine özel, KDV'siz faaliyet + tüm ücret kalemi mantığı).
        string kesinti = Tr.SayiKisa(app.SektorAyarOndalik("iade_kesinti", 10));
        // Clause 3 is built from sector settings, with defaults of 18:30 closing time, 10 minutes
        // of tolerance and 150 per started 15 minutes. Clause 5 inserts the refund deduction rate,
        // which defaults to 10.
        var kosullar = new[]
        {
            "Kurum, çocuğa sözleşmede belirtilen süre ve paket kapsamında eğitim, bakım ve beslenme hizmeti verir. Resmî tatiller ve kurumun ilan ettiği ara tatiller ücretten düşülmez.",
            "Çocuk yalnızca çocuk kartında “teslim alabilir” olarak tanımlanan kişilere, PIN kodu ya da kimlik kontrolüyle teslim edilir. Teslim yasağı bulunan kişiye (mahkeme kararı vb.) teslim yapılmaz.",
            "Kapanış saatinden (" + AyarSaat(app, "kapanis_saati", "18:30") + ") sonra " + app.SektorAyarTam("gec_tolerans_dk", 10).ToString(Inv) + " dakikalık toleransı aşan teslimlerde, her başlayan 15 dakika için " + Tr.ParaBicim(app.SektorAyar("gec_ucret_15dk", 150)) + " geç alma ücreti uygulanır.",
            "Kurumda ilaç yalnızca veli imzalı ilaç verme izin formuyla, formdaki doz ve saatte verilir.",
            "Sözleşmenin veli tarafından feshinde, eğitim ücretinin kullanılan gün oranındaki kısmı ile eğitim ücretinin %" + kesinti +
            "’i kesinti olarak, kullanılan aylara ait yemek/servis ücretleri ve kayıt ile materyal ücretleri iade edilmez; fazla ödenen tutar iade edilir.",
            "Vadesinde ödenmeyen taksitler için veliye yazılı/elektronik hatırlatma yapılır. Uyuşmazlıklarda kurumun bulunduğu yer tüketici hakem heyeti ve mahkemeleri yetkilidir."
        };
        b.Kutu("Genel koşullar", k =>
        {
            // Clauses are numbered from 1 in array order.
            for (int i = 0; i < kosullar.Length; i++)
                k.Paragraf((i + 1).ToString(Inv) + ". " + kosullar[i], Hiza.Sol, justify: true);
        });

        // İzinler ve KVKK.
        b.Kutu("İzinler ve KVKK", k =>
        {
            // Photo and trip permissions come from the child record, while consent and commercial
            // messaging come from the guardian record.
            k.TanimTablosu(new[]
            {
                ("Fotoğraf çekme ve paylaşma", Izin(cocuk["fotograf_izni"])),
                ("Gezi izni", Izin(cocuk["gezi_izni"])),
                ("Sağlık verisi işlenmesine açık rıza", Izin(veli["acik_riza"])),
                ("Ticari elektronik ileti (İYS)", Izin(veli["ticari_ileti_izni"]))
            });
            k.Not("Kişisel veriler 6698 sayılı KVKK kapsamında, aydınlatma metninde belirtilen amaçlarla " +
                  K(firma) + " tarafından işlenir; çocuğun sağlık verileri yalnızca bakım ve acil durum amacıyla ilgili personelle paylaşılır.");
        });

        b.Imzalar(new Imza("Veli / ödeme sorumlusu", veli.Metin("ad_soyad"), "İmza"),
                  new Imza("Kurum adına", firma, "Kaşe / imza"));
    }

    /// <summary>
    /// Whatever Cevir.Bos treats as empty prints as "□ Hayır"; any other value prints as "Evet".
    /// </summary>
    private static string Izin(object? x) => Cevir.Bos(x) ? "□ Hayır" : "Evet";

    // --- Makbuz ------------------------------------------------------------------
    public static void Makbuz(BelgeYazici b, Kayit t, Uygulama app)
    {
        var veli = app.Bul("veli", t.Tam("veli_id")) ?? new Kayit();
        // The balance is computed for the guardian, not for this payment, and is shown at the
        // bottom of the distribution box.
        var bakiye = VeliBakiye(app, t.Tam("veli_id"));
        b.Kutular(
            new KutuIcerigi("Ödeyen", new[] { "Veli: **" + K(veli.Metin("ad_soyad")) + "**", "Çocuk(lar): " + K(veli.Metin("cocuklar")),
                                              "Telefon: " + Tr.TelefonBicim(veli.MetinVeyaNull("telefon")) }),
            new KutuIcerigi("Makbuz", new[] { "Makbuz no: **" + K(t.Metin("makbuz_no")) + "**", "Tarih: " + Tr.TarihBicim(t["tarih"]),
                "Ödeme şekli: " + app.Goster("tahsilat", "odeme_sekli", t["odeme_sekli"]),
                "Tahsil eden: " + (Cevir.Bos(t["tahsil_eden"]) ? "" : K(app.KullaniciAdi(t.Tam("tahsil_eden")))) }));

        // Tutar büyük, dağıtım tablosu.
        b.Kutu("Tahsil edilen tutar", k =>
        {
            k.Paragraf("**" + Tr.ParaBicim(t["tutar"]) + "**", Hiza.Sol, boyut: 18);
            k.Not("Yalnız: " + Tr.Yaziyla(t.Ondalik("tutar")));
            // The description paragraph appears only when aciklama has text.
            if (S(t["aciklama"]).Length > 0) k.Paragraf("Açıklama: " + K(t.Metin("aciklama")));
        });
        var satirlar = new List<IReadOnlyList<string>>();
        // dagitim holds one "label: amount" entry per line, and empty lines are skipped. The split
        // uses the last ": ", so "Ekim: 1. taksit: 500" becomes "Ekim: 1. taksit" and "500". A
        // line without a separator becomes a label with an empty amount.
        foreach (var line in t.Metin("dagitim").Split('\n').Where(x => x.Length > 0))
        {
            int sep = line.LastIndexOf(": ", StringComparison.Ordinal);
            satirlar.Add(new[] { K(sep >= 0 ? line[..sep] : line), sep < 0 ? "" : line[(sep + 2)..] });
        }
        // A payment with no distribution lines still gets one placeholder row, so the table is
        // never empty.
        if (satirlar.Count == 0) satirlar.Add(new[] { "—", "" });
        b.Kutu("Taksitlere dağıtım", k =>
        {
            k.Tablo(new[] { "Taksit", "Mahsup" }, satirlar, hizalar: new[] { 1 });
            // A balance below -0.004 is labelled an advance and one above 0.004 a debt; anything
            // in between gets no suffix. The absolute value is printed, so -250 shows as 250 with
            // "(avans)".
            k.Toplamlar(("Güncel bakiye" + (bakiye < -0.004M ? " (avans)" : bakiye > 0.004M ? " (borç)" : ""), Tr.ParaBicim(Math.Abs(bakiye))));
        });

        b.Imzalar(new Imza("Ödeyen", veli.Metin("ad_soyad")), new Imza("Tahsil eden", Firma(app)));
    }

    // --- Acil durum kartı --------------------------------------------------------
    public static void AcilDurumKarti(BelgeYazici b, Kayit k, Uygulama app)
    {
        var acil = new List<IReadOnlyList<string>>();
        var yasaklar = new List<string>();
        // Each entry pairs the child-relative link row (Satir) with the person record (Kisi).
        foreach (var y in Yakinlar(app, k.Id))
        {
            var t = y.Satir.Metin("teslim");
            // A relative is listed if flagged as an emergency contact or allowed to pick up the
            // child. A row marked "yasakli" that is also an emergency contact appears both in the
            // table and in the warnings.
            if (!Cevir.Bos(y.Satir["acil_kisi"]) || t == "yetkili")
                acil.Add(new[] { K(y.Kisi.Metin("ad_soyad")), app.Goster("cocuk_yakin", "yakinlik", y.Satir["yakinlik"]), Tr.TelefonBicim(y.Kisi.MetinVeyaNull("telefon")),
                                 Cevir.Bos(y.Satir["acil_kisi"]) ? "" : "Acil kişi" });
            // Pickup bans are collected as bold warning lines, each followed by the link row's
            // note.
            if (t == "yasakli") yasaklar.Add("**TESLİM YASAKLI: " + K(y.Kisi.Metin("ad_soyad")) + "** " + K(y.Satir.Metin("not")));
        }
        // Allergy codes are mapped through AlerjiAdi and joined with commas; an empty list prints
        // "Bilinen alerji yok".
        var alerji = string.Join(", ", Liste(k["alerjiler"]).Select(AlerjiAdi));
        b.Kutu("Acil durum kartı — " + K(k.Metin("ad") + " " + k.Metin("soyad")), x =>
        {
            // The age text is YasMetin applied to the YasAy result for the birth date.
            x.TanimTablosu(new[]
            {
                ("Doğum tarihi / yaş", Tr.TarihBicim(k["dogum_tarihi"]) + " · " + YasMetin(YasAy(k["dogum_tarihi"]))),
                ("Sınıf", Cevir.Bos(k["sinif_id"]) ? "—" : K(app.GorunumAdi("sinif", k.Tam("sinif_id")))),
                ("Alerjiler", "**" + K(alerji.Length > 0 ? alerji : "Bilinen alerji yok") + "** " + K(k.Metin("alerji_notu"))),
                ("Kronik durum", S(k["kronik_durum"]).Length > 0 ? K(k.Metin("kronik_durum")) : "—"),
                ("Kan grubu", app.Goster("cocuk", "kan_grubu", k["kan_grubu"])),
                ("Diyet", S(k["diyet_notu"]).Length > 0 ? K(k.Metin("diyet_notu")) : "—"),
                ("Doktor telefonu", Tr.TelefonBicim(k.MetinVeyaNull("doktor_telefon")))
            });
        });
        b.Kutu("Acil kişiler ve teslim yetkilileri", x =>
        {
            // The fourth column has no header and marks emergency contacts only.
            x.Tablo(new[] { "Ad soyad", "Yakınlık", "Telefon", "" }, acil);
            // Ban warnings follow the table as separate paragraphs, in the order Yakinlar returned
            // them.
            foreach (var yk in yasaklar) x.Paragraf(yk);
        });
        b.Not("Bu kart sınıf ve servis dosyasında saklanır; içindeki sağlık verisi KVKK kapsamında özel nitelikli veridir.");
    }
}
