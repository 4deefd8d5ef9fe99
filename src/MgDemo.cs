/*
 * Seeds a demo database with a full preschool setup whose dates are all offsets from today and
 * from the term boundaries returned by Mg.Donem. Yukle is the single entry point and runs in a
 * fixed order, because each stage reads ids or rows written by an earlier one. That order is:
 * classes, staff, parents, children, contracts, payments, ten weekdays of attendance, today's
 * attendance, daily reports, medication, menus, incident reports and trip fees. Lookup
 * dictionaries keyed by class key, child first name and parent full name carry ids between stages.
 * Every save goes through app.Kaydet with the same silent save option.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Veri;

namespace MinikGunce;

/// <summary>
/// Gerçekçi demo verisi tohumu. Son iki haftanın yoklamaları, günlük
/// raporları, menüler, olaylar, taksitler ve ilaç uygulamaları
/// "bugün" üzerinden göreli üretilir; demo ne zaman açılırsa açılsın anlamlıdır.
/// </summary>
public static class MgDemo
{
    /// <summary>
    /// Invariant culture keeps the zero-padded times and numeric strings built below identical on
    /// every machine locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Builds a child's extra-flag dictionary from (name, value) pairs. ToDictionary throws on a
    /// repeated name, so each flag may appear at most once per call. With no arguments it returns
    /// an empty dictionary.
    /// </summary>
    static Dictionary<string, object> E(
        params (string ad, object deger)[] x) =>
        x.ToDictionary(p => p.ad, p => p.deger);

    /// <summary>
    /// Pads to at least two digits, so 7 becomes "07" and 45 stays "45". This gives the fixed-width
    /// HH:mm strings that the ordinal time comparisons below rely on.
    /// </summary>
    static string N2(long x) => x.ToString("00", Inv);

    /// <summary>
    /// Shifts a date string by n days through Tr.TarihEkle with the "day" unit. A negative n moves
    /// into the past, so GunEkle(bugun, -2) is two days ago.
    /// </summary>
    internal static string GunEkle(string t, int n) =>
        Tr.TarihEkle(t, n, "day");

    /// <summary>
    /// Holds one enrolled child: name, sex, class key, the mother's and optional father's full
    /// names, and a comma-separated allergy list where empty means none. Ek carries optional flags
    /// that later stages test with ContainsKey or TryGetValue, such as "kist", "pesin", "gecikir",
    /// "kismi" or "servis".
    /// </summary>
    sealed record CocukTanim(
        string Ad, string Soyad, string Cins, string Sinif, string Anne,
        string? Baba, string Alerji, Dictionary<string, object> Ek);

    /// <summary>
    /// Writes the whole demo dataset into app. Contracts read child rows back from the database,
    /// payments read installment rows, and daily reports read attendance, so the stages cannot be
    /// reordered. The local functions Ucret and SozlesmeKalemleri are declared at the end but can
    /// be called from anywhere in the method.
    /// </summary>
    public static void Yukle(Uygulama app)
    {
        // bd and bit are the term start and end date strings. Contracts run from bd (or later) to
        // bit, and the child birth dates are anchored on bd.
        var (bd, bit) = Mg.Donem(app);
        // The education-year value is stamped on every class and contract, so all seeded rows
        // belong to the same year.
        string e = Mg.EgitimYili(app);
        // The same save option is passed as the last argument of every Kaydet call in this method.
        var s = KaydetSecenek.SessizSecenek;
        // Every relative date below is computed from this one value, so the data stays consistent
        // even if the run crosses midnight.
        string bugun = Tr.Bugun();
        app.AyarYaz("firma_adi", "Papatya Bahçesi Anaokulu ve Kreşi");

        // The four user ids returned here are linked to staff rows below. The front-desk user is
        // also recorded as collector on each payment, and the two teacher ids become the
        // administering staff on medication doses.
        long kOnburo = app.KullaniciOlustur("Elif Kaya", "onburo@demo.local", "Demo1234", "on_buro");
        long kOgret = app.KullaniciOlustur("Zeynep Arslan", "ogretmen@demo.local", "Demo1234", "ogretmen");
        long kOgret2 = app.KullaniciOlustur("Merve Şahin", "ogretmen2@demo.local", "Demo1234", "ogretmen");
        long kMutfak = app.KullaniciOlustur("Hatice Demir", "mutfak@demo.local", "Demo1234", "mutfak");

        // ---- Sınıflar -------------------------------------------------------
        var sinif = new[]
        {
            ("minik", "Minikler", "ashb_gunduz_bakimevi", 12, 24, 8, 4, (1, "Zemin kat bebek odası")),
            ("papatya","Papatyalar","ashb_gunduz_bakimevi",25, 36,10, 6, (0, "Zemin kat 2")),
            ("lale", "Laleler", "ashb_kres", 37, 48,14, 8, (0, "1. kat sarı oda")),
            ("gelincik","Gelincikler","ashb_kres", 49, 60, 16, 10, (0, "1. kat kırmızı oda")),
            ("yildiz","Yıldızlar","meb_anaokulu", 61, 72, 18, 10, (0, "2. kat anasınıfı")),
        };
        // Maps each class key (the first tuple item) to the id returned by Kaydet. Staff, children
        // and the waiting-list entries resolve their class through it, so an unknown key throws
        // KeyNotFoundException.
        var sinifId = new Dictionary<string, long>();
        // The nested tuple deconstructs its last element into the baby-class flag and the room
        // text. The age band yasMin..yasMax is in months and is reused later to spread birth
        // dates.
        foreach (var (k, ad, birim, yasMin, yasMax, kapasite, oran, (bebek, derslik)) in sinif)
            sinifId[k] = app.Kaydet("sinif", new Kayit
            {
                ["ad"] = ad,
                ["kurum_birimi"] = birim,
                ["egitim_yili"] = e,
                ["yas_min_ay"] = yasMin,
                ["yas_max_ay"] = yasMax,
                ["kapasite"] = kapasite,
                ["max_oran"] = oran,
                ["bebek_sinifi"] = bebek,
                ["uyku_kontrol_dk"] = 15,
                ["derslik"] = derslik,
                ["oturum"] = "tam_gun",
                ["aktif"] = 1,
            }, null, null, s);

        // ---- Personel -------------------------------------------------------
        foreach (var (ad, gorev, k, kullanici, saglikRaporu, ilkYardim) in new[]
        {
            ("Ayten Yıldırım", "mudur", (string?)null, (long?)null, 220, 400),
            ("Zeynep Arslan", "ogretmen", "papatya", (long?)kOgret, 25, 300),
            ("Merve Şahin", "ogretmen", "lale", (long?)kOgret2, 190, 12),
            ("Büşra Aydın", "ogretmen", "gelincik", (long?)null, 160, 250),
            ("Selin Koç", "ogretmen", "yildiz", (long?)null, 300, 180),
            ("Gülay Çelik", "bakici", "minik", (long?)null, -6, 200),
            ("Fatma Öztürk", "bakici", "minik", (long?)null, 140, 330),
            ("Derya Kurt", "yardimci_ogretmen", "papatya", (long?)null, 210, 90),
            ("Hatice Demir", "mutfak", (string?)null, (long?)kMutfak, 18, 260),
            ("Elif Kaya", "on_buro", (string?)null, (long?)kOnburo, 280, 340),
        })
        {
            // Every date is an offset from today. A negative saglikRaporu, such as -6, yields a
            // date in the past, while small positives such as 12 or 18 land just ahead. Kitchen
            // staff get a fixed hygiene expiry 22 days ahead; everyone else gets a random 60 to
            // 500 days.
            var p = new Kayit
            {
                ["ad_soyad"] = ad,
                ["gorev"] = gorev,
                ["sinif_id"] = k is null ? null : sinifId[k],
                ["kullanici_id"] = kullanici,
                ["telefon"] = Demo.Telefon(),
                ["tckn"] = Demo.Tckn(),
                ["ise_giris"] = GunEkle(bugun, -(int)Demo.Sayi(200, 2400)),
                ["saglik_raporu_bitis"] = GunEkle(bugun, saglikRaporu), // <0 → süresi dolmuş
                ["ilk_yardim_bitis"] = GunEkle(bugun, ilkYardim),
                ["hijyen_bitis"] = GunEkle(bugun, gorev == "mutfak" ? 22 : (int)Demo.Sayi(60, 500)),
                ["adli_sicil_tarihi"] = GunEkle(bugun, -(int)Demo.Sayi(30, 700)),
                ["calisma_onayi"] = 1,
                ["aktif"] = 1,
            };
            // A single staff member, matched by exact name, gets a leave window running from
            // yesterday to two days ahead, so today falls inside it.
            if (ad == "Derya Kurt")
            {
                p["izin_bas"] = GunEkle(bugun, -1);
                p["izin_bit"] = GunEkle(bugun, 2);
                p["izin_turu"] = "rapor";
            }
            // Staff ids are not kept, because no later stage references them.
            app.Kaydet("personel", p, null, null, s);
        }

        // ---- Veliler (tekilleştirilir: aile = tek veli) --------------------
        var meslekler = new[] { "Öğretmen", "Mühendis", "Hemşire", "Muhasebeci", "Avukat", "Doktor", "Bankacı", "Mimar", "Esnaf", "Yazılımcı", "Eczacı", "Satış temsilcisi" };
        var mahalle = new[] { "Özlüce", "Ataevler", "Beşevler", "Görükle", "İhsaniye", "Fethiye", "Konak", "Odunluk", "Üçevler", "Altınşehir" };
        // Parent ids keyed by full name. The medication instructions later look parents up here by
        // exact name.
        var veliId = new Dictionary<string, long>();
        // Creates a parent the first time a name is seen and returns the cached id after that. Two
        // children listing the same mother and father therefore share the same parent rows. The
        // extra fields in ek are applied only on that first creation; a later call with different
        // ek for the same name is ignored.
        long Veli(string ad, Kayit? ek = null)
        {
            // This deduplication is why siblings point to one parent row. The cost is that two
            // distinct people with identical names would be merged.
            if (veliId.TryGetValue(ad, out var mevcut)) return mevcut;
            // When ek is given, its fields (employer data, for instance) are the starting point,
            // and the common contact fields below are written on top.
            var c = ek?.Kopya() ?? new Kayit();
            c["ad_soyad"] = ad;
            c["telefon"] = Demo.Telefon();
            c["eposta"] = Demo.Eposta(ad);
            c["tckn"] = Demo.Tckn();
            c["meslek"] = Demo.Sec(meslekler);
            // The address is assembled from a random neighbourhood plus random street and door
            // numbers, formatted with invariant culture.
            c["adres"] = Demo.Sec(mahalle) + " Mah. " + Demo.Sayi(1, 60).ToString(Inv) + ". Sok. No:" + Demo.Sayi(1, 40).ToString(Inv) + " Nilüfer / Bursa";
            // The consent date falls 40 to 120 days before today.
            c["kvkk_aydinlatma_tarihi"] = GunEkle(bugun, -(int)Demo.Sayi(40, 120));
            c["acik_riza"] = 1;
            c["ticari_ileti_izni"] = Demo.Olasilik(40) ? 1 : 0;
            // The id is stored before it is returned, so the very next call with the same name
            // hits the cache.
            return veliId[ad] = app.Kaydet("veli", c, null, null, s);
        }

        // ---- Çocuklar -------------------------------------------------------
        var cocuklar = new List<CocukTanim>();

        // Minikler
        cocuklar.Add(new CocukTanim("Defne", "Yılmaz", "kiz", "minik", "Seda Yılmaz", "Burak Yılmaz", "sut", E(("isveren", "Uludağ Tekstil San. ve Tic. A.Ş."))));
        // An empty allergy string means no allergy. The child row below stores null in that case,
        // and no diet note is looked up.
        cocuklar.Add(new CocukTanim("Ali Kaan", "Öztürk", "erkek", "minik", "Gizem Öztürk", "Onur Öztürk", "", E()));
        cocuklar.Add(new CocukTanim("Elif Naz", "Şimşek", "kiz", "minik", "Büşra Şimşek", null, "", E()));
        // The "kist" flag makes the contract start 41 days after the term start. It also gives the
        // child 8 installments and a pro-rated month count.
        cocuklar.Add(new CocukTanim("Mert", "Aslan", "erkek", "minik", "Ece Aslan", "Tolga Aslan", "", E(("kist", true))));

        // Papatyalar
        cocuklar.Add(new CocukTanim("Ada", "Kılıç", "kiz", "papatya", "Melis Kılıç", "Emre Kılıç", "", E()));
        cocuklar.Add(new CocukTanim("Ömer Asaf","Demirtaş","erkek","papatya","Hande Demirtaş","Serkan Demirtaş", "", E(("bakici", "Gülsüm Er"))));
        cocuklar.Add(new CocukTanim("Zeynep Ela","Çetin","kiz","papatya","Tuğba Çetin","Kaan Çetin","balik", E(("isveren", "Nilüfer Otomotiv Yan Sanayi A.Ş."))));
        // The allergy value doubles as a key into diyetAciklama below; only the first
        // comma-separated entry is looked up.
        cocuklar.Add(new CocukTanim("Kerem","Aksoy","erkek","papatya","Pınar Aksoy","Murat Aksoy","yumurta", E()));
        cocuklar.Add(new CocukTanim("Duru","Yalçın","kiz","papatya","Neslihan Yalçın","Hakan Yalçın","", E()));
        // "gecikir" leaves some recent installments unpaid during the payment stage.
        cocuklar.Add(new CocukTanim("Yusuf","Polat","erkek","papatya","Sevgi Polat","Cem Polat","", E(("gecikir", true))));

        // Laleler
        cocuklar.Add(new CocukTanim("Asya","Korkmaz","kiz","lale","Derya Korkmaz","Cengiz Korkmaz","yer_fistigi,sert_kabuklu", E(("yasakli_baba", true), ("anneanne", "Nermin Uçar"))));
        // This child repeats a mother and father already listed in another class, so Veli returns
        // the existing parent ids instead of creating new ones.
        cocuklar.Add(new CocukTanim("Emir","Aksoy","erkek","lale","Pınar Aksoy","Murat Aksoy","", E()));
        // "kismi" halves the payment of installments that fell due in the last 25 days.
        cocuklar.Add(new CocukTanim("Nehir","Güneş","kiz","lale","Aslı Güneş","Barış Güneş","", E(("kismi", true))));
        cocuklar.Add(new CocukTanim("Aras","Erdem","erkek","lale","Ceren Erdem",null,"", E(("gecikir", true))));
        // "personel" applies the staff discount setting on the contract.
        cocuklar.Add(new CocukTanim("Lina","Koç","kiz","lale","Selin Koç",null,"", E(("personel", true))));

        // Gelincikler
        cocuklar.Add(new CocukTanim("Ela", "Bulut", "kiz", "gelincik", "Oya Bulut", "Volkan Bulut", "", E()));
        cocuklar.Add(new CocukTanim("Çınar","Kaplan","erkek","gelincik","İrem Kaplan","Ozan Kaplan","", E()));
        cocuklar.Add(new CocukTanim("Mira","Tekin","kiz","gelincik","Burcu Tekin","Sinan Tekin","", E(("gecikir", true))));
        cocuklar.Add(new CocukTanim("Eymen","Avcı","erkek","gelincik","Yasemin Avcı","Ferhat Avcı","gluten", E()));
        // "ucretsiz" sets the contract's scholarship field to "ucretsiz" and changes its note.
        cocuklar.Add(new CocukTanim("Azra","Doğan","kiz","gelincik","Esra Doğan","Mehmet Doğan","", E(("ucretsiz", true))));
        cocuklar.Add(new CocukTanim("Selim","Er","erkek","gelincik","Merve Er","Tamer Er","", E(("fesih", true))));

        // Yıldızlar
        cocuklar.Add(new CocukTanim("Deniz","Yalçın","erkek","yildiz","Neslihan Yalçın","Hakan Yalçın","", E()));
        // "pesin" gives a single installment dated on the signing day, no down payment, and the
        // cash-payment discount.
        cocuklar.Add(new CocukTanim("Poyraz","Arıkan","erkek","yildiz","Gamze Arıkan","Uğur Arıkan","", E(("pesin", true))));
        // "servis" adds a transport line to the contract items, and that line is not discounted.
        cocuklar.Add(new CocukTanim("İpek","Sarı","kiz","yildiz","Nazlı Sarı","Kemal Sarı","", E(("servis", true), ("gecikir", true))));
        cocuklar.Add(new CocukTanim("Atlas","Bozkurt","erkek","yildiz","Elif Bozkurt","Caner Bozkurt","", E(("pesin", true))));
        // The "ozel" value 10 is copied as-is into the contract's special discount field. Children
        // without this flag get 0.
        cocuklar.Add(new CocukTanim("Masal","Uysal","kiz","yildiz","Didem Uysal","Erkan Uysal","susam", E(("ozel", 10))));

        // Demo.Sec draws from this array, so "tavsiye", which appears twice, can come up more
        // often than the other sources.
        var kaynaklar = new[] { "tavsiye", "instagram", "google", "web_formu", "tabela", "tavsiye", "kardes" };

        // Alerjiye göre diyet notları
        var diyetAciklama = new Dictionary<string, string>
        {
            ["sut"] = "Laktozsuz süt ve bitkisel yoğurt",
            ["gluten"] = "Çölyak: glutensiz ekmek ve makarna",
            ["yumurta"] = "Yumurtasız kahvaltı",
            ["balik"] = "Balık günü tavuk",
            ["susam"] = "Simit yerine susamsız poğaça",
            ["yer_fistigi"] = "Fındık/fıstık içeren tatlı verilmez"
        };

        // Doğum tarihleri sınıfın yaş bandına göre dağıtılır
        var yasDagitim = sinif.ToDictionary(x => x.Item1, x => (x.Item4, x.Item5));
        // The term start as a date object. Birth dates are counted back from it, so ages fit the
        // class bands at the start of the term, not today.
        var v = Mg.TarihNesnesi(bd);
        // Keyed by first name, so child first names must be unique. A repeated name would
        // overwrite the earlier id, and every later lookup would hit the second child.
        var cocukId = new Dictionary<string, long>();
        // For each child, the parent ids whose handover value is "yetkili". Pickups in the
        // attendance records are drawn only from this list, so a parent marked "yasakli" never
        // appears as the person collecting the child.
        var yetkiliVeliler = new Dictionary<string, List<long>>();
        for (int i = 0; i < cocuklar.Count; i++)
        {
            var ct = cocuklar[i];
            var (aMin, aMax) = yasDagitim[ct.Sinif];
            // The age in months is spread inside the class band using the child's list index. For
            // example, with the band 12–24 the step is max(1, 10) = 10: i=0 gives 13 and i=1 gives
            // 13 + 5 = 18. The result always lies between aMin+1 and aMax-2, and Math.Max prevents
            // a modulo by zero on very narrow bands.
            int yas = aMin + 1 + (i * 5) % Math.Max(1, aMax - aMin - 2);
            // Up to 20 extra days are subtracted so that children in the same class do not share a
            // birthday.
            var dogum = v.AddMonths(-yas).AddDays(-Demo.Sayi(0, 20));
            var dogumS = Mg.TarihMetni(dogum);
            // Employer data exists only for children flagged "isveren". It is passed to the
            // mother's Veli call, so it reaches the database only if that mother is being created
            // for the first time.
            Kayit? isveren = ct.Ek.ContainsKey("isveren")
                ? new Kayit
                {
                    ["isveren_kres_yardimi"] = 1,
                    ["isveren_unvani"] = ct.Ek["isveren"],
                    ["isveren_vkn"] = Demo.Vkn(),
                }
                : null;
            // The mother comes first and is always the authorised pickup, emergency contact and
            // payer. Father, grandmother and caretaker rows are appended only when present. A
            // father under the "yasakli_baba" flag is recorded as neither a pickup, an emergency
            // contact nor a payer.
            var yakinlar = new[]
            {
                new Kayit
                {
                    // Calling Veli here, while building the list, is what creates the parent rows
                    // before the child row exists.
                    ["veli_id"] = Veli(ct.Anne, isveren),
                    ["yakinlik"] = "anne",
                    ["teslim"] = "yetkili",
                    ["acil_kisi"] = 1,
                    ["odeme_sorumlusu"] = 1,
                },
            }.Concat(ct.Baba is null ? Array.Empty<Kayit>() : new[]
            {
                ct.Ek.ContainsKey("yasakli_baba")
                    ? new Kayit
                    {
                        ["veli_id"] = Veli(ct.Baba),
                        ["yakinlik"] = "baba",
                        ["teslim"] = "yasakli",
                        ["acil_kisi"] = 0,
                        ["odeme_sorumlusu"] = 0,
                        ["not"] = "Bursa 3. Aile Mahkemesi koruma kararı — teslim yasak, görürseniz müdüre haber verin",
                    }
                    : new Kayit
                    {
                        ["veli_id"] = Veli(ct.Baba),
                        ["yakinlik"] = "baba",
                        ["teslim"] = "yetkili",
                        ["acil_kisi"] = 1,
                        ["odeme_sorumlusu"] = 0,
                    },
            })
            .Concat(ct.Ek.ContainsKey("anneanne") ? new[]
            {
                new Kayit { ["veli_id"] = Veli((string)ct.Ek["anneanne"]), ["yakinlik"] = "buyukanne", ["teslim"] = "yetkili", ["acil_kisi"] = 1, ["odeme_sorumlusu"] = 0 },
            } : Array.Empty<Kayit>())
            .Concat(ct.Ek.ContainsKey("bakici") ? new[]
            {
                new Kayit { ["veli_id"] = Veli((string)ct.Ek["bakici"]), ["yakinlik"] = "bakici", ["teslim"] = "yetkili", ["acil_kisi"] = 0, ["odeme_sorumlusu"] = 0, ["not"] = "Hafta içi 16:30 sonrası alır" },
            } : Array.Empty<Kayit>())
            .ToList();
            // The guardian rows are passed as the child's detail rows. The half-day package goes
            // to indices where i % 7 == 3 (3, 10, 17, 24). A health report 350 days old goes to
            // indices where i % 6 == 0. The diet note requires both an allergy and a matching
            // entry for its first item.
            cocukId[ct.Ad] = app.Kaydet("cocuk", new Kayit
            {
                ["ad"] = ct.Ad,
                ["soyad"] = ct.Soyad,
                ["cinsiyet"] = ct.Cins,
                ["dogum_tarihi"] = dogumS,
                ["tckn"] = Demo.Tckn(),
                ["sinif_id"] = sinifId[ct.Sinif],
                ["kayit_durumu"] = "aktif",
                ["hizmet_paketi"] = (i % 7 == 3) ? "yarim_gun" : "tam_gun",
                ["alerjiler"] = ct.Alerji.Length > 0 ? ct.Alerji : null,
                ["alerji_notu"] = ct.Alerji.Length > 0 ? "Tepkide kurdeşen; antihistaminik veli dolabında." : null,
                ["diyet_notu"] = ct.Alerji.Length > 0 && diyetAciklama.TryGetValue(ct.Alerji.Split(',')[0], out var dn) ? dn : null,
                ["kronik_durum"] = ct.Ad == "Atlas" ? "Hafif astım — efor sonrası inhaler (çantasında)" : null,
                ["kan_grubu"] = Demo.Sec(new[] { "ap", "0p", "bp", "abp", "an", "bilinmiyor" }),
                ["saglik_raporu_tarihi"] = GunEkle(bugun, (i % 6 == 0) ? -350 : -(int)Demo.Sayi(40, 300)),
                ["doktor_telefon"] = Demo.SabitTelefon("224"),
                ["fotograf_izni"] = ct.Ad != "Asya" && ct.Ad != "Eymen" ? 1 : 0,
                ["gezi_izni"] = 1,
                ["kvkk_riza_tarihi"] = GunEkle(bd, -(int)Demo.Sayi(10, 70)),
                ["aday_kaynak"] = Demo.Sec(kaynaklar),
                ["kayit_tarihi"] = GunEkle(bd, -(int)Demo.Sayi(15, 90)),
                ["e_okul_kayitli"] = ct.Sinif == "yildiz" ? 1 : 0,
                ["e_okul_no"] = ct.Sinif == "yildiz" ? Demo.Sayi(1000, 9999).ToString(Inv) : null,
            }, null, yakinlar, s);
            // The "yetkili" filter is taken from the same list that was just saved. The list
            // therefore matches the child's stored guardians and leaves out the restricted father.
            yetkiliVeliler[ct.Ad] = yakinlar.Where(r => r.Metin("teslim") == "yetkili").Select(r => r.Tam("veli_id")).ToList();
        }
        // Aday ve bekleme listesi çocukları
        app.Kaydet("cocuk", new Kayit
        {
            ["ad"] = "Alya",
            ["soyad"] = "Karaca",
            ["cinsiyet"] = "kiz",
            ["dogum_tarihi"] = Mg.TarihMetni(v.AddMonths(-40)),
            ["kayit_durumu"] = "aday",
            ["aday_kaynak"] = "instagram",
            ["tanitim_ziyaret_tarihi"] = GunEkle(bugun, 2),
            ["istenen_baslangic"] = GunEkle(bugun, 20),
            ["notlar"] = "Annesi çalışıyor; tam gün ve servis istiyor.",
        }, null, new[]
        {
            new Kayit { ["veli_id"] = Veli("Banu Karaca"), ["yakinlik"] = "anne", ["teslim"] = "yetkili", ["acil_kisi"] = 1, ["odeme_sorumlusu"] = 1 },
        }, s);
        // This entry and the prospect before it are not added to cocuklar. No contract, attendance
        // or payment is generated for them.
        app.Kaydet("cocuk", new Kayit
        {
            ["ad"] = "Bora",
            ["soyad"] = "Şen",
            ["cinsiyet"] = "erkek",
            ["dogum_tarihi"] = Mg.TarihMetni(v.AddMonths(-14)),
            ["kayit_durumu"] = "bekleme_listesi",
            ["sinif_id"] = sinifId["minik"],
            ["aday_kaynak"] = "tavsiye",
            ["tanitim_ziyaret_tarihi"] = GunEkle(bugun, -12),
            ["istenen_baslangic"] = GunEkle(bugun, 45),
        }, null, new[]
        {
            new Kayit { ["veli_id"] = Veli("Ayşe Şen"), ["yakinlik"] = "anne", ["teslim"] = "yetkili", ["acil_kisi"] = 1, ["odeme_sorumlusu"] = 1 },
        }, s);
        // The id is kept because a draft contract is attached to this pre-registered child right
        // after the regular contracts. Its start, 14 days ahead, matches the requested start date,
        // and its month count comes from Mg.KistAy over that start.
        var onKayitId = app.Kaydet("cocuk", new Kayit
        {
            ["ad"] = "Talya",
            ["soyad"] = "Aydemir",
            ["cinsiyet"] = "kiz",
            ["dogum_tarihi"] = Mg.TarihMetni(v.AddMonths(-30)),
            ["kayit_durumu"] = "on_kayit",
            ["sinif_id"] = sinifId["papatya"],
            ["aday_kaynak"] = "google",
            ["tanitim_ziyaret_tarihi"] = GunEkle(bugun, -4),
            ["istenen_baslangic"] = GunEkle(bugun, 14),
        }, null, new[]
        {
            new Kayit { ["veli_id"] = Veli("Gökçe Aydemir"), ["yakinlik"] = "anne", ["teslim"] = "yetkili", ["acil_kisi"] = 1, ["odeme_sorumlusu"] = 1 },
        }, s);

        // ---------- Sözleşmeler + taksitler -------------------------------
        var sozId = new Dictionary<string, long>();
        // Attendance compares each day against the start date so that no records appear before a
        // child started.
        var baslangiclar = new Dictionary<string, string>();  // kıst tespiti için
        // The half-month ratio, read from the sector settings with 0.5 as the fallback, is passed
        // to every Mg.KistAy call when pro-rating contract months.
        var yarim = app.SektorAyarOndalik("yarim_ay_orani", 0.5m);
        foreach (var ct in cocuklar)
        {
            long cid = cocukId[ct.Ad];
            // The package and paying parent are read back from the saved child row instead of
            // being recomputed. The null-forgiving operator assumes the row saved above exists.
            var ch = app.Db.Satir("SELECT `hizmet_paketi`, `odeyen_veli_id` FROM `cocuk` WHERE `id` = ?", cid)!;
            bool kist = ct.Ek.ContainsKey("kist");
            // Mid-term children start 41 days after the term start; all others start on bd.
            string bas = kist ? GunEkle(bd, 41) : bd;   // ara dönemde başlar
            // The month quantity used for the education, meal and transport lines. Mid-term
            // children get fewer months than children who start on bd.
            decimal ay = Mg.KistAy(bas, bd, bit, yarim);
            bool pesin = ct.Ek.ContainsKey("pesin");
            // Mid-term contracts are signed 5 days before their start; the rest are signed 20 to
            // 75 days before the term.
            string imza = kist ? GunEkle(bas, -5) : GunEkle(bd, -(int)Demo.Sayi(20, 75));
            // The first installment date keeps the "yyyy-MM-" prefix of a date and forces the day
            // to "05", matching payment day 5. For mid-term children the month is taken from 30
            // days after their start. Cash payers instead get the signing date and a single
            // installment; mid-term children get 8 installments and the rest get 10. The down
            // payment equals the material plus registration fees, except for cash payers, who have
            // none.
            sozId[ct.Ad] = app.Kaydet("sozlesme", new Kayit
            {
                ["cocuk_id"] = cid,
                ["veli_id"] = ch.Tam("odeyen_veli_id"),
                ["egitim_yili"] = e,
                ["tarih"] = imza,
                ["baslangic"] = bas,
                ["bitis"] = bit,
                ["hizmet_paketi"] = ch["hizmet_paketi"],
                ["personel_indirim"] = ct.Ek.ContainsKey("personel") ? app.SektorAyarOndalik("personel_indirim", 20m) : 0m,
                ["pesin_indirim"] = pesin ? app.SektorAyarOndalik("pesin_indirim", 5m) : 0m,
                ["ozel_indirim"] = ct.Ek.TryGetValue("ozel", out var oi) ? oi : 0,
                ["burs"] = ct.Ek.ContainsKey("ucretsiz") ? "ucretsiz" : "yok",
                ["kdv_orani"] = app.SektorAyarOndalik("kdv_orani", 10m),
                ["pesinat"] = pesin ? 0m : Ucret("ucret_materyal") + Ucret("ucret_kayit"),
                ["taksit_sayisi"] = pesin ? 1 : kist ? 8 : 10,
                ["ilk_taksit_tarihi"] = pesin
                    ? imza
                    : kist ? GunEkle(bas, 30).Substring(0, 8) + "05" : bd.Substring(0, 8) + "05",
                ["odeme_gunu"] = 5,
                ["durum"] = "aktif",
                ["notlar"] = kist ? "Ara dönem kaydı (kıst ücret)." : ct.Ek.ContainsKey("ucretsiz") ? "Ücretsiz öğrenci kontenjanı (burs kurulu kararı)." : null,
            }, null, SozlesmeKalemleri(ch.Metin("hizmet_paketi"), ay, ct.Ek.ContainsKey("servis")), s);
            // Stored so the attendance stage can skip days before each child's contract start.
            baslangiclar[ct.Ad] = bas;
        }
        // Ön kayıttaki çocuk için taslak sözleşme
        app.Kaydet("sozlesme", new Kayit
        {
            ["cocuk_id"] = onKayitId,
            ["egitim_yili"] = e,
            ["tarih"] = bugun,
            ["baslangic"] = GunEkle(bugun, 14),
            ["bitis"] = bit,
            ["hizmet_paketi"] = "tam_gun",
            ["kdv_orani"] = app.SektorAyarOndalik("kdv_orani", 10m),
            ["pesinat"] = 0,
            ["taksit_sayisi"] = 8,
            ["ilk_taksit_tarihi"] = GunEkle(bugun, 30).Substring(0, 8) + "05",
            ["odeme_gunu"] = 5,
            ["durum"] = "taslak",
        }, null, SozlesmeKalemleri("tam_gun", Mg.KistAy(GunEkle(bugun, 14), bd, bit, yarim), false), s);

        // ---------- Tahsilatlar (vadesi gelen taksitler ödenmiş) ------------
        foreach (var ct in cocuklar)
        {
            long cid = cocukId[ct.Ad];
            // The paying parent is taken from the contract row, so each payment is booked against
            // the parent the contract names.
            long vid = app.Db.DegerTam("SELECT `veli_id` FROM `sozlesme` WHERE `id` = ?", sozId[ct.Ad]);
            // Only installments due on or before today are listed, oldest first. Future
            // installments stay unpaid.
            var taksitler = app.Listele("taksit", new Kosul { ["sozlesme_id"] = sozId[ct.Ad], ["vade_tarihi <="] = bugun }, "vade_tarihi ASC");
            foreach (var t in taksitler)
            {
                // Due dates are "yyyy-MM-dd" strings, which makes ordinal comparison
                // chronological. For "gecikir" children, regular installments due within the last
                // 40 days are skipped and remain overdue. Down-payment rows are always paid.
                string vade = Mg.Gun(t["vade_tarihi"]);
                // Bilerek "taksit" türünden bazıları geciktirilir
                if (ct.Ek.ContainsKey("gecikir") && t.Metin("tur") == "taksit" && string.CompareOrdinal(vade, GunEkle(bugun, -40)) > 0) continue;
                // For "kismi" children, regular installments due within the last 25 days are paid
                // at half the amount, rounded to 2 decimals; for example, 1000 becomes 500.
                decimal tutar = t.Ondalik("tutar");
                // Kısmi ödeme: son 25 günde vadesi gelen taksitler yarım ödenmiş
                if (ct.Ek.ContainsKey("kismi") && string.CompareOrdinal(vade, GunEkle(bugun, -25)) > 0 && t.Metin("tur") == "taksit")
                    tutar = Mg.Yuvarla(tutar / 2, 2);
                // Installments with a zero or negative amount get no payment row.
                if (tutar <= 0) continue;
                // Down payments are paid on their due date. Other installments are paid 0 to 4
                // days early.
                string odeme = t.Metin("tur") == "pesinat" ? vade : GunEkle(vade, -(int)Demo.Sayi(0, 4));
                // The payment date is capped at today, so an early-payment offset never produces a
                // future date.
                app.Kaydet("tahsilat", new Kayit
                {
                    ["tarih"] = string.CompareOrdinal(odeme, bugun) < 0 ? odeme : bugun,
                    ["veli_id"] = vid,
                    ["tutar"] = tutar,
                    ["odeme_sekli"] = Demo.Sec(new[] { "havale", "havale", "havale", "kredi_karti", "nakit" }),
                    ["aciklama"] = ct.Ad + " · " + t.Metin("aciklama"),
                    ["tahsil_eden"] = kOnburo,
                }, null, null, s);
            }
        }
        // Selim'in sözleşmesi feshedildi
        string fTar = GunEkle(bugun, -9), fBas = GunEkle(bd, 20);
        // The termination date is the later of bd+20 and nine days ago. This keeps it from falling
        // before the contract had run for 20 days. The row is updated in place by passing the
        // stored contract id.
        app.Kaydet("sozlesme", new Kayit
        {
            ["durum"] = "feshedildi",
            ["fesih_tarihi"] = string.CompareOrdinal(fBas, fTar) > 0 ? fBas : fTar,
            ["fesih_nedeni"] = "Ailenin İzmir’e taşınması",
        }, sozId["Selim"], null, s);

        // ---------- Son 10 çalışma günü: yoklama ---------------------------
        var gunler = new List<string>();
        // Walks back from today, which itself is excluded, and collects the 10 most recent days
        // whose Tr.IsoGun value is below 6.
        string d = bugun;
        while (gunler.Count < 10)
        {
            d = GunEkle(d, -1);
            if (Tr.IsoGun(Mg.TarihNesnesi(d)) < 6) gunler.Add(d);
        }
        // After the reversal, index 0 is the oldest day and the last index is the most recent one.
        gunler.Reverse();   // eski → yeni
        // The most recent and second most recent collected days. These are the days on which three
        // children are forced to be picked up late.
        string gecGun = gunler[^1], dunGun = gunler[^2];
        // The terminated child is left out of every attendance and report loop.
        var normal = cocuklar.Where(c => c.Ad != "Selim").ToList();
        // Returns a meal-portion value; "hepsi" has three of the five slots, so it is the most
        // frequent outcome.
        string Ogun() => Demo.Sec(new[] { "hepsi", "hepsi", "hepsi", "yarisi", "az" });

        foreach (var g in gunler)
        {
            foreach (var ct in normal)
            {
                // Dates are compared as ordinal strings. A mid-term child gets no record for days
                // before its contract start.
                if (string.CompareOrdinal(g, baslangiclar[ct.Ad]) < 0) continue; // o tarihte henüz aktif değil
                long cid = cocukId[ct.Ad];
                // Geç alınan günlerde çocuk kesin gelmiş sayılır
                bool gecAlinanGun = ct.Ad == "Ela" && g == gecGun || ct.Ad == "Poyraz" && g == gecGun || ct.Ad == "Çınar" && g == dunGun;
                // On the forced late-pickup days the roll is fixed at 100, so the child always
                // lands in the attended branch and gets its late checkout time.
                long olasilik = gecAlinanGun ? 100 : Demo.Sayi(1, 100);
                // Rolls up to 7 become parent-notified excused absences, and 8 to 10 become
                // unnotified absences. Everything else is a normal attended day.
                if (olasilik <= 7)
                {
                    // Hastalık / aile ziyareti — veli bildirdi
                    app.Kaydet("yoklama", new Kayit
                    {
                        ["cocuk_id"] = cid,
                        ["tarih"] = g,
                        ["durum"] = "izinli",
                        ["veli_bildirdi"] = 1,
                        ["arama_durumu"] = "ulasildi",
                        ["gelmeme_nedeni"] = Demo.Sec(new[] { "Hastalık", "Aile ziyareti", "Doktor randevusu" }),
                    }, null, null, s);
                }
                else if (olasilik <= 10)
                {
                    // Bildirmeden devamsızlık
                    app.Kaydet("yoklama", new Kayit
                    {
                        ["cocuk_id"] = cid,
                        ["tarih"] = g,
                        ["durum"] = "gelmedi",
                        ["veli_bildirdi"] = 0,
                        ["arama_durumu"] = "ulasildi",
                        ["gelmeme_nedeni"] = "Sabah ateşlenmiş, haber vermeyi unutmuşlar",
                    }, null, null, s);
                }
                else
                {
                    // Normal geldi
                    long gSaat = Demo.Sayi(16, 18), gDk = Demo.Sayi(0, 59);
                    // The random checkout falls between hours 16 and 18. Any value after "18:25",
                    // such as 18:40, is pulled back to "18:20", so only the three forced cases
                    // below end up after 18:30.
                    string cikis = N2(gSaat) + ":" + N2(gDk);
                    if (string.CompareOrdinal(cikis, "18:25") > 0) cikis = "18:20";
                    if (ct.Ad == "Ela" && g == gecGun) cikis = "18:52"; // 18:30 sonrası
                    if (ct.Ad == "Poyraz" && g == gecGun) cikis = "19:05";
                    if (ct.Ad == "Çınar" && g == dunGun) cikis = "18:47";
                    // The person picking up is drawn from the authorised guardians only. Every
                    // child has at least the mother in that list.
                    long teslimAlan = Demo.Sec(yetkiliVeliler[ct.Ad]);
                    // The arrival time is an hour from Demo.Sayi(7, 8) with a minute from
                    // Demo.Sayi(30, 59), zero-padded.
                    var gS = Demo.Sayi(7, 8);
                    var gD = Demo.Sayi(30, 59);
                    app.Kaydet("yoklama", new Kayit
                    {
                        ["cocuk_id"] = cid,
                        ["tarih"] = g,
                        ["durum"] = "geldi",
                        ["giris_saati"] = N2(gS) + ":" + N2(gD),
                        ["getiren"] = ct.Anne,
                        ["cikis_saati"] = cikis,
                        ["teslim_alan_id"] = teslimAlan,
                        ["dogrulama"] = "pin",
                    }, null, null, s);
                }
            }
        }

        // ---------- Çınar'ın geç alma ücretleri açık, veli bakiyesine dağıtılır
        foreach (var gt in app.Db.Satirlar("SELECT `id`, `veli_id` FROM `taksit` WHERE `tur` = 'gec_alma' AND `cocuk_id` = ?", cocukId["Çınar"]))
        {
            // Late-pickup fee installments of one child are set to open, and Mg.VeliDagit is then
            // run for the parent on each row. This runs after the attendance stage, so any such
            // rows written by the checkouts above are included.
            app.Db.Guncelle("taksit", new Kayit { ["durum"] = "acik" }, gt.Id);
            Mg.VeliDagit(app, gt.Tam("veli_id"));
        }

        // ---------- Bugünkü yoklama -----------------------------------------
        for (int i = 0; i < normal.Count; i++)
        {
            // The index i feeds the arrival minute below and so gives each child a different
            // arrival time.
            var ct = normal[i];
            long cid = cocukId[ct.Ad];
            // Two named children are recorded as excused for today with a parent-given reason.
            bool disarida = ct.Ad is "Ada" or "Masal";
            if (disarida)
            {
                app.Kaydet("yoklama", new Kayit
                {
                    ["cocuk_id"] = cid,
                    ["tarih"] = bugun,
                    ["durum"] = "izinli",
                    ["veli_bildirdi"] = 1,
                    ["arama_durumu"] = "ulasildi",
                    ["gelmeme_nedeni"] = ct.Ad == "Ada" ? "Grip, doktor raporu getirecek" : "Aile düğünü",
                }, null, null, s);
                continue;
            }
            // Three children get no record for today at all, which is different from an explicit
            // absence.
            if (ct.Ad is "Yusuf" or "Aras" or "Eymen") continue;   // henüz gelmedi → kayıt yok
            // One child has an unnotified absence where the family could not be reached.
            if (ct.Ad == "Mira")
            {
                app.Kaydet("yoklama", new Kayit
                {
                    ["cocuk_id"] = cid, ["tarih"] = bugun, ["durum"] = "gelmedi",
                    ["veli_bildirdi"] = 0, ["arama_durumu"] = "ulasilamadi",
                }, null, null, s);
                continue;
            }
            // The arrival minute is i*3 % 50 + 5, which always lies between 05 and 54. For
            // example, i=5 gives 08:20 and i=20 gives 08:15. Only two named children get a fever
            // reading or an observation note.
            app.Kaydet("yoklama", new Kayit
            {
                ["cocuk_id"] = cid,
                ["tarih"] = bugun,
                ["durum"] = "geldi",
                ["giris_saati"] = "08:" + N2(i * 3 % 50 + 5),
                ["getiren"] = ct.Anne,
                ["ates"] = ct.Ad == "Kerem" ? 37.9m : null,
                ["gozlem_notu"] = ct.Ad == "Kerem" ? "Burnu akıyor, gözlemde" : ct.Ad == "Çınar" ? "Dizinde bahçeden kalma sıyrık var" : null,
            }, null, null, s);
        }

        // ---------- Son günlerin günlük raporları (aile paylaşımının içeriği)
        var etkinlikler = new[]
        {
            "Parmak boyası", "Bahçe oyunu", "Hikâye saati", "Müzik ve ritim",
            "Oyun hamuru", "Drama: hayvanlar", "Sonbahar yaprakları kolajı"
        };
        // Covers the three most recent collected weekdays plus today. It has to run after both
        // attendance stages, because each report depends on the stored attendance row.
        foreach (var g in gunler.Skip(gunler.Count - 3).Append(bugun))
        {
            foreach (var ct in normal)
            {
                // Reports are generated only for the three younger classes.
                if (ct.Sinif is not ("minik" or "papatya" or "lale")) continue;
                // A report is written only when an attendance row exists for that child and day
                // with status "geldi". Absent and unrecorded children get none.
                var yoklama = Mg.YoklamaBugun(app, cocukId[ct.Ad], g);
                if (yoklama is null || yoklama.Metin("durum") != "geldi") continue;
                // Today's reports are left as drafts holding only the breakfast value. Diaper
                // classes also get a starting diaper count of 1.
                if (g == bugun)
                {
                    // Bugünkü: sınıf öğretmeni henüz hazırlıyor (taslak)
                    var taslak = new Kayit
                    {
                        ["cocuk_id"] = cocukId[ct.Ad],
                        ["tarih"] = g,
                        ["kahvalti"] = Ogun(),
                        ["durum"] = "taslak",
                    };
                    if (ct.Sinif == "minik") taslak["bez_sayisi"] = 1;
                    app.Kaydet("gunluk_rapor", taslak, null, null, s);
                    continue;
                }
                // Diaper classes get sleep checks every 15 minutes, a diaper count and a bottle
                // volume. The other classes get a toilet count instead.
                bool bez = ct.Sinif == "minik";
                string bas = "12:" + N2(Demo.Sayi(30, 59));
                // Past reports are published with a timestamp between 17:10 and 17:50 on the same
                // day.
                app.Kaydet("gunluk_rapor", new Kayit
                {
                    ["cocuk_id"] = cocukId[ct.Ad],
                    ["tarih"] = g,
                    ["kahvalti"] = Ogun(),
                    ["ogle"] = Ogun(),
                    ["ikindi"] = Ogun(),
                    ["uyku_bas"] = bas,
                    ["uyku_bit"] = "14:" + N2(Demo.Sayi(0, 40)),
                    ["uyku_kontrolleri"] = bez ? "13:00; 13:15; 13:30; 13:45; 14:00" : null,
                    ["bez_sayisi"] = bez ? Demo.Sayi(3, 5) : 0,
                    ["tuvalet_sayisi"] = bez ? 0 : Demo.Sayi(2, 4),
                    ["biberon_ml"] = bez ? Demo.Sayi(150, 300) : null,
                    ["ruh_hali"] = Demo.Sec(new[] { "neseli", "neseli", "sakin", "yorgun", "huysuz" }),
                    ["etkinlik"] = Demo.Sec(etkinlikler),
                    ["ihtiyac"] = Demo.Olasilik(20) ? Demo.Sec(new[] { "Bez", "Yedek kıyafet", "Islak mendil" }) : null,
                    ["ogretmen_notu"] = Demo.Olasilik(30) ? "Arkadaşlarıyla çok uyumlu oynadı." : null,
                    ["durum"] = "yayinlandi",
                    // Geçmiş günlerin günlükleri akşam yayımlanmış
                    ["yayin_zamani"] = g + " 17:" + N2(Demo.Sayi(10, 50)) + ":00",
                }, null, null, s);
            }
        }

        // ---------- İlaç talimatı: Kerem'e antibiyotik (2 gündür) -------------
        long kerem = cocukId["Kerem"];
        // The instruction spans from two days ago to four days ahead, with two daily doses. The
        // instruction id is kept so that the doses below attach to it.
        long talimat = app.Kaydet("ilac_talimati", new Kayit
        {
            ["cocuk_id"] = kerem,
            ["ilac_adi"] = "Amoksisilin şurup (antibiyotik)",
            ["doz"] = "5 ml",
            ["verilis"] = "surup",
            ["saat_1"] = "10:00",
            ["saat_2"] = "15:00",
            ["baslangic"] = GunEkle(bugun, -2),
            ["bitis"] = GunEkle(bugun, 4),
            ["veli_id"] = veliId["Pınar Aksoy"],
            ["veli_onay"] = 1,
            ["not"] = "Buzdolabında saklanır, çalkalanarak verilir.",
        }, null, null, s);
        // Son 2 gün iki doz da verilmiş (dün öğleden sonraki doz gecikmeli);
        // bugün henüz verilmedi
        foreach (var gun in new[] { GunEkle(bugun, -2), GunEkle(bugun, -1) })
        {
            // Each dose is recorded through Mg.IlacVer, and the administering staff on that day's
            // rows is then overwritten with the first teacher's id. The update repeats after the
            // second dose because it targets every row of the instruction for that date.
            Mg.IlacVer(app, talimat, "10:00", gun, "10:04", "");
            app.Db.Sorgu("UPDATE `ilac_verme` SET `veren` = ? WHERE `talimat_id` = ? AND `tarih` = ?", kOgret, talimat, gun);
            // Only yesterday's afternoon dose is logged at 15:22; the earlier day uses 15:05.
            Mg.IlacVer(app, talimat, "15:00", gun, gun == GunEkle(bugun, -1) ? "15:22" : "15:05", "");
            app.Db.Sorgu("UPDATE `ilac_verme` SET `veren` = ? WHERE `talimat_id` = ? AND `tarih` = ?", kOgret, talimat, gun);
        }
        // Defne burun damlası: veli onayı bekleniyor
        app.Kaydet("ilac_talimati", new Kayit
        {
            ["cocuk_id"] = cocukId["Defne"],
            ["ilac_adi"] = "Serum fizyolojik burun damlası",
            ["doz"] = "Her buruna 2 damla",
            ["verilis"] = "damla",
            ["saat_1"] = "12:30",
            ["baslangic"] = bugun,
            ["bitis"] = GunEkle(bugun, 3),
            ["veli_id"] = veliId["Seda Yılmaz"],
            ["veli_onay"] = 0,
            ["not"] = "Veli formu akşam imzalayıp getirecek.",
        }, null, null, s);
        // Ali Kaan: ateş düşürücü talimatı
        app.Kaydet("ilac_talimati", new Kayit
        {
            ["cocuk_id"] = cocukId["Ali Kaan"],
            ["ilac_adi"] = "Parasetamol şurup (ateş düşürücü)",
            ["doz"] = "4 ml",
            ["verilis"] = "surup",
            ["saat_1"] = "13:00",
            ["baslangic"] = bugun,
            ["bitis"] = bugun,
            ["veli_id"] = veliId["Gizem Öztürk"],
            ["veli_onay"] = 1,
            ["not"] = "Ateş 38 °C üzerindeyse verilir; önce veliyi arayın.",
        }, null, null, s);

        // ---------- Nehir: antihistaminik talimatı ----------------------------
        var nehirTalimati = app.Kaydet("ilac_talimati", new Kayit
        {
            ["cocuk_id"] = cocukId["Nehir"],
            ["ilac_adi"] = "Desloratadin şurup (antihistaminik)",
            ["doz"] = "2,5 ml",
            ["verilis"] = "surup",
            ["saat_1"] = "09:00",
            ["baslangic"] = GunEkle(bugun, -12),
            ["bitis"] = bugun,
            ["veli_id"] = veliId["Aslı Güneş"],
            ["veli_onay"] = 1,
        }, null, null, s);
        // 12 ile 6 gün öncesi arasındaki hafta içi sabah dozları verilmiş
        foreach (var gun in new[] { GunEkle(bugun, -12), GunEkle(bugun, -11), GunEkle(bugun, -10), GunEkle(bugun, -9), GunEkle(bugun, -8), GunEkle(bugun, -7), GunEkle(bugun, -6) })
        {
            // Days whose IsoGun value is 6 or more are skipped, so only weekday morning doses are
            // logged. After this loop every dose of this instruction is reassigned to the second
            // teacher, and the end date is then moved back to six days ago. The doses are written
            // before the end date is moved.
            if (Tr.IsoGun(Mg.TarihNesnesi(gun)) >= 6) continue;
            // The administration minute is random, between 09:00 and 09:25.
            Mg.IlacVer(app, nehirTalimati, "09:00", gun, "09:" + N2(Demo.Sayi(0, 25)), "");
        }
        // Bu dozları ikinci öğretmen vermiş
        app.Db.Sorgu(
            "UPDATE `ilac_verme` SET `veren` = ? " +
            "WHERE `talimat_id` = ?", kOgret2, nehirTalimati);
        // Bitiş 6 gün öncesine çekilir
        app.Kaydet("ilac_talimati", new Kayit { ["bitis"] = GunEkle(bugun, -6) }, nehirTalimati, null, s);

        // ---------- Menü: bugünden 10 gün öncesi ve sonrası -------------------
        var menu = new[]
        {
            ("Haşlanmış yumurta, beyaz peynir, zeytin, tam buğday ekmeği, süt", "Mercimek çorbası, tavuk sote, bulgur pilavı, yoğurt", "Elmalı kek, ıhlamur", "yumurta,sut,gluten"),
            ("Menemen, kaşar peyniri, domates, salatalık, ekmek", "Ezogelin çorbası, fırın köfte, patates püresi, ayran", "Meyve tabağı", "yumurta,sut,gluten"),
            ("Simit, beyaz peynir, ceviz, bal", "Sebze çorbası, fırında somon, pirinç pilavı, mevsim salata", "Sütlaç", "susam,sut,sert_kabuklu,gluten,balik"),
            ("Peynirli omlet, zeytin, ekmek, taze sıkma portakal suyu", "Yayla çorbası, etli kuru fasulye, pirinç pilavı, turşu", "Kakaolu puding", "yumurta,sut,gluten"),
            ("Krep, labne, çilek reçeli, süt", "Domates çorbası, fırın tavuk but, sebzeli makarna, yoğurt", "Fındıklı kurabiye, meyve suyu", "gluten,sut,yumurta,sert_kabuklu"),
            ("Yulaf lapası, muz, tarçın", "Tarhana çorbası, zeytinyağlı taze fasulye, bulgur pilavı, cacık", "Mısır patlağı, ayran", "gluten,sut"),
            ("Tost (kaşarlı), domates, salatalık, süt", "Kereviz çorbası, etli nohut, pirinç pilavı, salata", "Yoğurtlu meyve", "gluten,sut,kereviz"),
        };
        for (int g = -10; g <= 10; g++)
        {
            // Covers today plus or minus 10 days.
            string t = GunEkle(bugun, g);
            // Days whose IsoGun value is 6 or more are skipped, with one exception: today always
            // gets a menu whatever its day.
            if (g != 0 && Tr.IsoGun(Mg.TarihNesnesi(t)) >= 6) continue;
            // Adding 70 keeps the modulo non-negative for negative offsets. For example, g = -10
            // gives 60 % 7 = 4, and g = 3 gives 73 % 7 = 3. Today always gets the first menu.
            var m = g == 0 ? menu[0] : menu[((g + 70) % menu.Length)];
            // Menus more than 5 days ahead stay drafts; all others are published.
            app.Kaydet("menu", new Kayit
            {
                ["tarih"] = t,
                ["kahvalti"] = m.Item1,
                ["ogle"] = m.Item2,
                ["ikindi"] = m.Item3,
                ["alerjenler"] = m.Item4,
                ["durum"] = g > 5 ? "taslak" : "yayinlandi",
                ["diyet_alternatif"] = "Süt alerjisi: laktozsuz süt / bitkisel yoğurt. Çölyak: glutensiz ekmek. Yumurta alerjisi: peynirli kahvaltı tabağı.",
            }, null, null, s);
        }

        // ---------- Olay tutanakları --------------------------------------
        (string ad, int gun, string tur, string yer, string siddet, string olay, string mudahale, int? dk, string durum, int sevk)[]
            olay = new (string, int, string, string, string, string, string, int?, string, int)[]
            {
                ("Çınar", -1, "dusme", "Bahçe", "hafif", "Kaydıraktan inerken dizinin üstüne düştü, dizinde sıyrık oluştu.", "Yara temizlendi, yara bandı yapıldı, buz uygulandı.", 20, "kapandi", 0),
                ("Emir", -3, "isirma", "Sınıf", "orta", "Oyuncak paylaşımı sırasında arkadaşı tarafından kolundan ısırıldı; diş izi var, kanama yok.", "Soğuk uygulama yapıldı, iki çocuk ayrıldı, iki veliye de bilgi verildi.", 35, "veli_bilgilendirildi", 0),
                ("Asya", -9, "alerjik_reaksiyon", "Yemekhane", "ciddi", "Doğum günü pastasından sonra dudaklarda şişlik ve kurdeşen başladı (pastada fındık olduğu sonradan anlaşıldı).", "Veli dolabındaki antihistaminik verildi, 112 arandı, Çekirge Devlet Hastanesi acile sevk edildi.", 8, "kapandi", 1),
                ("Ali Kaan", 0, "cizik", "Sınıf", "hafif", "Masanın köşesine çarparak alnında küçük bir çizik oluştu.", "Temizlendi, gözlem altında.", null, "acik", 0),
            };
        // Each incident has a day offset from today and a random time between 10:00 and 15:59.
        foreach (var o in olay)
        {
            var saat = Demo.Sayi(10, 15);
            var dakika = Demo.Sayi(0, 59);
            string zaman = GunEkle(bugun, o.gun) + " " + N2(saat) + ":" + N2(dakika) + ":00";
            // The string is parsed back into a DateTime so that the parent-notification time can
            // be computed by adding minutes.
            DateTime olayZamani = DateTime.ParseExact(zaman, "yyyy-MM-dd HH:mm:ss", Inv);
            // The notification time is the incident time plus dk minutes; for example, 10:15 with
            // dk 20 gives 10:35. When dk is null, the field stays null. After the incidents, each
            // child in the oldest class gets one open fee installment of 450 due in 6 days.
            app.Kaydet("olay_tutanagi", new Kayit
            {
                ["cocuk_id"] = cocukId[o.ad],
                ["tarih_saat"] = zaman,
                ["tur"] = o.tur,
                ["yer"] = o.yer,
                ["siddet"] = o.siddet,
                ["aciklama"] = o.olay,
                ["mudahale"] = o.mudahale,
                ["saglik_sevk"] = o.sevk,
                ["tanik"] = Demo.Sec(new[] { "Zeynep Arslan", "Merve Şahin", "Büşra Aydın" }),
                ["veli_bilgilendirme"] = o.dk is null ? null : olayZamani.AddMinutes(o.dk.Value).ToString("yyyy-MM-dd HH:mm:ss", Inv),
                ["durum"] = o.durum,
            }, null, null, s);
        }

        // ---------- Gezi ücreti (Yıldızlar) ---------------------------------
        foreach (var ad in new[] { "Deniz", "Poyraz", "İpek", "Atlas", "Masal" })
            app.Kaydet("taksit", new Kayit
            {
                ["tur"] = "ek_ucret",
                ["cocuk_id"] = cocukId[ad],
                ["aciklama"] = "Bilim merkezi gezisi · " + ad,
                ["vade_tarihi"] = GunEkle(bugun, 6),
                ["tutar"] = 450,
                ["durum"] = "acik",
            }, null, null, s);

        // ---- küçük yardımcılar ---------------------------------------------
        decimal Ucret(string k) => app.SektorAyarOndalik(k, 0m);

        // Builds the contract line items. Education, meals and optional transport are charged per
        // month, with ay as the quantity, so a pro-rated ay scales them directly. Material is a
        // one-off line, and so is registration unless kayit is false. Prices come from Ucret,
        // which reads sector settings and falls back to 0.
        List<Kayit> SozlesmeKalemleri(string paket, decimal ay, bool servis, bool kayit = true)
        {
            // Only the education and meal lines are marked discountable. The staff, cash and
            // special discounts on the contract can therefore apply only to them.
            var liste = new List<Kayit>
            {
                new() { ["kalem_turu"] = "egitim", ["aciklama"] = (paket == "tam_gun" ? "Tam gün" : "Yarım gün") + " eğitim ve bakım", ["miktar"] = ay, ["birim_fiyat"] = Ucret(paket == "tam_gun" ? "ucret_tam_gun" : "ucret_yarim_gun"), ["indirim_uygulanir"] = 1 },
                new() { ["kalem_turu"] = "yemek", ["aciklama"] = "Yemek", ["miktar"] = ay, ["birim_fiyat"] = Ucret("ucret_yemek"), ["indirim_uygulanir"] = 1 },
            };
            // The transport line uses the same month count but is not discountable.
            if (servis) liste.Add(new Kayit { ["kalem_turu"] = "servis", ["aciklama"] = "Servis — Özlüce güzergâhı", ["miktar"] = ay, ["birim_fiyat"] = Ucret("ucret_servis"), ["indirim_uygulanir"] = 0 });
            // Material and registration use a quantity of 1 whatever the month count. They are the
            // same two fees that make up the down payment of non-cash contracts.
            liste.Add(new Kayit { ["kalem_turu"] = "materyal", ["aciklama"] = "Yıllık materyal ve kırtasiye", ["miktar"] = 1, ["birim_fiyat"] = Ucret("ucret_materyal"), ["indirim_uygulanir"] = 0 });
            if (kayit) liste.Add(new Kayit { ["kalem_turu"] = "kayit", ["aciklama"] = "Kayıt ücreti", ["miktar"] = 1, ["birim_fiyat"] = Ucret("ucret_kayit"), ["indirim_uygulanir"] = 0 });
            // The list is passed to Kaydet as the detail rows of the contract being saved.
            return liste;
        }
    }
}
