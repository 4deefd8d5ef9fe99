/*
 * Business rules and save hooks for a childcare centre: contract pricing with compounding
 * discounts and VAT, instalment plans, spreading each parent's payments over their instalments,
 * termination settlements, enrolment checks, attendance with pickup authorisation and late-pickup
 * fees, daily reports, medication doses, menu allergen clashes and incident reports. The methods
 * ending in Once validate and fill in a record before it is saved and return it, while those
 * ending in Sonra react after the save. SozlesmeSonra leads to TaksitPlani or FesihUygula, and
 * both end by calling VeliDagit, which rebuilds every paid and remaining amount for one parent
 * from scratch. While those plans save several instalments, the thread-static Ertele flag makes
 * TaksitSonra skip its own redistribution, so it runs once at the end. Money is rounded to two
 * decimals with halves away from zero, and amounts within 0.004 are treated as equal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using CY.Arayuz;
using CY.Veri;

namespace MinikGunce;

/// <summary>Bahçe yardımcıları. Para ve vade hesapları KAYIT'ta ondalık; yuvarlama tam sayı kuruş,
/// taksitler arasında küsur kuruş sarkıtma yok (son taksit farkı alır).</summary>
public static class Mg
{
    /// <summary>
    /// Every parse and format below uses the invariant culture, so digits, separators and
    /// "yyyy-MM-dd" text do not change with the server's culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Halves round away from zero rather than to even: 2.345 becomes 2.35, where banker's rounding
    /// would give 2.34.
    /// </summary>
    public static decimal Yuvarla(decimal x, int basamak) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Keeps only the first ten characters, so a "yyyy-MM-dd HH:mm:ss" value becomes its date part;
    /// shorter text is returned unchanged.
    /// </summary>
    public static string Gun(object? s) { string a = Cevir.Metin(s); return a.Length >= 10 ? a[..10] : a; }
    /// <summary>
    /// Two values match when their texts are equal, or when both are numeric and differ by less
    /// than 0.0001, so "5" and "5.00" count as the same value.
    /// </summary>
    public static bool AyniDeger(object? e, object? y) => Cevir.Metin(e) == Cevir.Metin(y) || (Cevir.SayisalMi(e) && Cevir.SayisalMi(y) && Math.Abs(Cevir.Ondalik(e) - Cevir.Ondalik(y)) < 0.0001m);
    /// <summary>
    /// True when nobody is logged in at all, or when the current user is an administrator.
    /// </summary>
    public static bool Yetkili(Uygulama app) => app.Kimlik.Kullanici == null || app.Kimlik.Yonetici;
    /// <summary>
    /// Any collection other than a string becomes "", so list values never leak into text fields;
    /// everything else is converted to trimmed text.
    /// </summary>
    public static string S(object? v) => v is System.Collections.IEnumerable e && v is not string ? "" : Cevir.Metin(v).Trim();

    // — zaman (ZAMAN: "HH:mm") —
    private static readonly Regex SaatDeseni = new(@"^(\d{1,2})[:.](\d{2})", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts a one- or two-digit hour, ":" or "." as the separator and two-digit minutes. The
    /// pattern is anchored only at the start, so trailing seconds are ignored. "9.05" gives
    /// "09:05", while "24:00" and "7:60" give null.
    /// </summary>
    public static string? Hm(object? saat) { var m = SaatDeseni.Match(S(saat)); if (!m.Success) return null; int h = int.Parse(m.Groups[1].Value, Inv), d = int.Parse(m.Groups[2].Value, Inv); return h >= 24 || d >= 60 ? null : h.ToString("00", Inv) + ":" + d.ToString("00", Inv); }
    /// <summary>
    /// Minutes since midnight, read from the normalised "HH:mm" text: "09:05" gives 9·60 + 5 = 545.
    /// Null when Hm cannot read the value.
    /// </summary>
    public static int? Dk(object? saat) { var h = Hm(saat); return h == null ? null : int.Parse(h[..2], Inv) * 60 + int.Parse(h[3..], Inv); }
    public static string SimdiSaat() => Saat.Simdi.ToString("HH:mm", Inv);
    /// <summary>
    /// A setting that is not a valid time falls back to the given default, so callers always get a
    /// usable "HH:mm".
    /// </summary>
    public static string AyarSaat(Uygulama app, string anahtar, string varsayilan) => Hm(app.SektorAyar(anahtar, varsayilan)) ?? varsayilan;
    /// <summary>
    /// Months before August belong to the year that started the previous calendar year: month 3
    /// returns the previous year, month 9 the current one.
    /// </summary>
    public static int YilBas() => Saat.Simdi.Month < 8 ? Saat.Simdi.Year - 1 : Saat.Simdi.Year;                      // eğitim yılı 1 Ağustos
    /// <summary>
    /// The default is "start-(start+1)" from YilBas; a non-empty egitim_yili setting replaces it
    /// unchanged.
    /// </summary>
    public static string EgitimYili(Uygulama app) { int y = YilBas(); string v = y.ToString(Inv) + "-" + (y + 1).ToString(Inv); return S(app.SektorAyar("egitim_yili", v)) is { Length: > 0 } a ? a : v; }
    /// <summary>
    /// The term defaults to 1 September of the start year through 30 June of the next. Either end
    /// can be overridden by a setting, and both are cut to their date part.
    /// </summary>
    public static (string Bas, string Bit) Donem(Uygulama app) { int y = YilBas(); string bas = y.ToString(Inv) + "-09-01", bit = (y + 1).ToString(Inv) + "-06-30"; string b = S(app.SektorAyar("donem_baslangic", bas)), t = S(app.SektorAyar("donem_bitis", bit)); return (Gun(b.Length > 0 ? b : bas), Gun(t.Length > 0 ? t : bit)); }
    /// <summary>
    /// Whole months from birth to the reference date, which is today unless given. One month is
    /// taken off when the day of the month has not yet been reached: birth on day 20 of month 1 and
    /// reference day 10 of month 4 of the same year gives 3 − 1 = 2. A negative result becomes 0.
    /// Null when the birth date is not plain "yyyy-MM-dd".
    /// </summary>
    public static int? YasAy(object? dogum, string? tarih = null) { var s = Gun(S(dogum)); if (!TarihDeseni.IsMatch(s)) return null; string t = Gun(string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih); int P(string x, int k, int m) => int.Parse(x.Substring(k, m), Inv); int db = P(s, 0, 4), dh = P(s, 5, 2), dg = P(s, 8, 2), tb = P(t, 0, 4), th = P(t, 5, 2), tg = P(t, 8, 2); return Math.Max(0, (tb - db) * 12 + (th - dh) - (tg < dg ? 1 : 0)); }
    /// <summary>
    /// Under 24 months the text is in months only; otherwise whole years plus any remaining months:
    /// 30 gives "2 yaş 6 ay", 36 gives "3 yaş", and null gives "".
    /// </summary>
    public static string YasMetin(int? ay) => ay is not int a ? "" : a < 24 ? a.ToString(Inv) + " aylık" : (a / 12).ToString(Inv) + " yaş" + (a % 12 != 0 ? " " + (a % 12).ToString(Inv) + " ay" : "");
    private static readonly Regex TarihDeseni = new(@"^\d{4}-\d{2}-\d{2}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Used by CocukSonra: a pickup contact whose PIN does not match exactly six digits gets a new
    /// one from PinUret.
    /// </summary>
    private static readonly Regex PinDeseni = new(@"^\d{6}$", RegexOptions.CultureInvariant);

    // — listeler —
    public static List<string> Liste(object? v) => (v as System.Collections.IEnumerable is { } e && v is not string ? e.Cast<object>() : S(v).Split(',').Cast<object>()).Select(x => S(x)).Where(x => x.Length > 0).ToList();
    /// <summary>
    /// Allergen codes for menus mapped to display labels. Unknown codes are shown as they are by
    /// AlerjenAdi.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Alerjenler = new Dictionary<string, string>() { ["gluten"] = "Gluten", ["kabuklu_deniz"] = "Kabuklu deniz ürünü", ["yumurta"] = "Yumurta", ["balik"] = "Balık", ["yer_fistigi"] = "Yer fıstığı", ["soya"] = "Soya", ["sut"] = "Süt", ["sert_kabuklu"] = "Sert kabuklu meyve", ["kereviz"] = "Kereviz", ["hardal"] = "Hardal", ["susam"] = "Susam", ["sulfit"] = "Sülfit", ["acibakla"] = "Acı bakla", ["yumusakca"] = "Yumuşakça" };
    /// <summary>
    /// The same fourteen codes as Alerjenler plus two child-only entries. MenuCakisma compares
    /// codes directly, so the shared keys must stay spelled the same in both tables.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> CocukAlerji = new Dictionary<string, string>() { ["gluten"] = "Gluten", ["kabuklu_deniz"] = "Kabuklu deniz ürünü", ["yumurta"] = "Yumurta", ["balik"] = "Balık", ["yer_fistigi"] = "Yer fıstığı", ["soya"] = "Soya", ["sut"] = "Süt", ["sert_kabuklu"] = "Sert kabuklu meyve", ["kereviz"] = "Kereviz", ["hardal"] = "Hardal", ["susam"] = "Susam", ["sulfit"] = "Sülfit", ["acibakla"] = "Acı bakla", ["yumusakca"] = "Yumuşakça", ["ilac"] = "İlaç alerjisi", ["diger"] = "Diğer (nota bakın)" };
    public static string AlerjiAdi(string a) => CocukAlerji.TryGetValue(a, out var e) ? e : a;
    public static string AlerjenAdi(string a) => Alerjenler.TryGetValue(a, out var e) ? e : a;
    public static readonly IReadOnlyDictionary<string, string> KalemTurleri = new Dictionary<string, string>() { ["egitim"] = "Eğitim / bakım ücreti", ["yemek"] = "Yemek", ["servis"] = "Servis", ["materyal"] = "Materyal ve kırtasiye", ["kayit"] = "Kayıt ücreti", ["diger"] = "Diğer" };
    /// <summary>
    /// The keys are the only values RaporIsle accepts for the kahvalti, ogle and ikindi fields.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Ogun = new Dictionary<string, string>() { ["hepsi"] = "Hepsini yedi", ["yarisi"] = "Yarısını yedi", ["az"] = "Az yedi", ["yemedi"] = "Yemedi" };
    /// <summary>
    /// A list rather than a dictionary, so the order of the mood options is kept; RaporIsle checks
    /// ruh_hali values against its keys.
    /// </summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> Ruh = new List<KeyValuePair<string, string>>() { new("neseli", "Neşeli"), new("sakin", "Sakin"), new("huysuz", "Huysuz"), new("yorgun", "Yorgun"), new("hasta", "Hasta gibi") };
    public static readonly IReadOnlyDictionary<string, string> YoklamaDurum = new Dictionary<string, string>() { ["geldi"] = "Geldi", ["gelmedi"] = "Gelmedi", ["izinli"] = "İzinli (veli bildirdi)", ["raporlu"] = "Raporlu" };

    /// <summary>
    /// Counts calendar months from the "yyyy-MM" prefixes and ignores the day: month 11 of one year
    /// to month 2 of the next gives 12 + (2 − 11) = 3.
    /// </summary>
    public static int AyFarki(string a, string b) => (int.Parse(b.Substring(0, 4), Inv) - int.Parse(a.Substring(0, 4), Inv)) * 12 + (int.Parse(b.Substring(5, 2), Inv) - int.Parse(a.Substring(5, 2), Inv));
    /// <summary>
    /// Validation errors are joined with " · "; any other exception shows only its message.
    /// </summary>
    public static string HataMetni(Exception e) => e is DogrulamaHatasi h && h.Hatalar.Count > 0 ? string.Join(" · ", h.Hatalar.Values) : e.Message;
    /// <summary>
    /// Builds a WhatsApp chat link with the number in international form and the message
    /// URL-escaped. Returns null when no phone is given.
    /// </summary>
    public static string? WhatsApp(string telefon, string mesaj) { string t = S(telefon); return t.Length == 0 ? null : "https://wa.me/" + Tr.TelefonUluslararasi(t) + "?text=" + Uri.EscapeDataString(mesaj); }
    public static string Firma(Uygulama app) => S(app.Ayar("firma_adi", null)) is { Length: > 0 } a ? a : "kurumumuz";

    // — eğitimci görevleri —
    public static readonly string[] Egitimci = ["ogretmen", "yardimci_ogretmen", "bakici"];

    /// <summary>
    /// Text that does not parse as "yyyy-MM-dd" quietly becomes today's date rather than throwing.
    /// </summary>
    public static DateTime TarihNesnesi(string t) => DateTime.TryParseExact(Gun(t), "yyyy-MM-dd", Inv, DateTimeStyles.None, out var x) ? x : Saat.Bugun;
    public static string TarihMetni(DateTime d) => d.ToString("yyyy-MM-dd", Inv);

    // — yetki —
    public static bool OgretmenMi(Uygulama app) => app.Kimlik.Kullanici != null && app.Kimlik.Rol == "ogretmen";

    /// <summary>
    /// Finds the class of the logged-in user through their active staff row, taking the lowest id
    /// when there are several. Null when there is no user id or no such row with a class.
    /// </summary>
    public static long? OgretmenSinif(Uygulama app)
    {
        long id = app.Kimlik.KullaniciId ?? 0;
        if (id == 0) return null;
        object? v = app.Db.Deger("SELECT `sinif_id` FROM `personel` WHERE `kullanici_id` = ? AND `aktif` = 1 AND `sinif_id` IS NOT NULL ORDER BY `id` LIMIT 1", id);
        return v is null or DBNull ? null : Cevir.Tam(v);
    }

    /// <summary>
    /// Non-teachers get an empty condition, which adds no filter. A teacher is limited to their own
    /// class, and a teacher without a class gets sinif_id = 0.
    /// </summary>
    public static Kosul SinifKosul(Uygulama app) => !OgretmenMi(app) ? new Kosul() : new Kosul { ["sinif_id"] = OgretmenSinif(app) ?? 0 };
    /// <summary>
    /// Requires a logged-in user with read permission on taksit.
    /// </summary>
    public static bool MuhasebeGorur(Uygulama app) => app.Kimlik.Kullanici != null && app.Kimlik.Izin("taksit", "oku");

    // — hesap makineleri —

    /// <summary>Dönem içinde başlayan kayıt için ücretlendirilecek ay sayısı; ayın 15'inden sonra başlayan ilk ay <paramref name="yarim"/> sayılır.</summary>
    public static decimal KistAy(string bas, string donemBas, string donemBit, decimal yarim = 0.5m)
    {
        // Dates are compared as ordinal strings, which matches date order only for zero-padded
        // "yyyy-MM-dd".
        bas = Gun(bas);
        // A start after the term end has nothing to charge.
        if (string.CompareOrdinal(bas, donemBit) > 0) return 0;
        // A start on or before the term start pays the whole term, counted inclusively: from month
        // 9 to month 6 of the next year gives 9 + 1 = 10.
        if (string.CompareOrdinal(bas, donemBas) <= 0) return AyFarki(donemBas, donemBit) + 1;
        // A start on day 20 with four months left until the term end gives 4 + 0.5 = 4.5 months; a
        // start on day 10 gives 4 + 1 = 5.
        return AyFarki(bas, donemBit) + (int.Parse(bas.Substring(8, 2), Inv) < 15 ? 1m : yarim);
    }

    /// <summary>
    /// The four discount percentages compound instead of adding up, and each is first clamped to
    /// 0–100. For example, 10% and 20% give 0.9 × 0.8 = 0.72, which is a 28% total rather than 30%.
    /// </summary>
    public static decimal IndirimCarpani(Kayit s)
    {
        decimal carpan = 1;
        foreach (var a in new[] { "kardes_indirim", "personel_indirim", "pesin_indirim", "ozel_indirim" })
            carpan *= 1 - Math.Min(100m, Math.Max(0m, s.Ondalik(a))) / 100;
        return carpan;
    }

    /// <summary>
    /// Splits a VAT-inclusive amount. The base is rounded and the VAT is the remainder, so base
    /// plus VAT always equals the input: 100 at 10% gives 90.91 and 9.09.
    /// </summary>
    public static (decimal Matrah, decimal Kdv) KdvAyir(decimal dahil, decimal oran) { decimal m = Yuvarla(dahil / (1 + oran / 100), 2); return (m, Yuvarla(dahil - m, 2)); }

    /// <summary>
    /// Prices each contract line. The amount is quantity × unit price. The net amount is zero for
    /// education lines under a full scholarship, carries the discount multiplier when
    /// indirim_uygulanir is set, and is the full amount otherwise. The totals are sums of these
    /// rounded line values.
    /// </summary>
    public static SozlesmeHesabi SozlesmeHesap(Kayit s, IEnumerable<Kayit> kalemler)
    {
        decimal carpan = IndirimCarpani(s);
        bool ucretsiz = (s.MetinVeyaNull("burs") ?? "yok") == "ucretsiz";
        decimal brut = 0, net = 0;
        var liste = new List<Kayit>();
        foreach (var k in kalemler)
        {
            // tutar and net_tutar are written onto the Kopya() result, and these are the records
            // returned in Kalemler.
            Kayit m = k.Kopya();
            decimal tutar = Yuvarla(m.Ondalik("miktar") * m.Ondalik("birim_fiyat"), 2);
            string tur = S(m["kalem_turu"]);
            decimal n = ucretsiz && tur == "egitim" ? 0 : !Cevir.Bos(m["indirim_uygulanir"]) ? Yuvarla(tutar * carpan, 2) : tutar;
            brut += tutar;
            net += n;
            m["tutar"] = tutar;
            m["net_tutar"] = n;
            liste.Add(m);
        }
        net = Yuvarla(net, 2);
        var (matrah, kdv) = KdvAyir(net, s.Ondalik("kdv_orani"));
        // Oran is taken from the multiplier alone, regardless of which lines are discounted: a
        // multiplier of 0.72 reports 28 even if only one line qualified.
        return new SozlesmeHesabi(liste, Yuvarla(brut, 2), net, Yuvarla(brut - net, 2), Yuvarla((1 - carpan) * 100, 2), matrah, kdv);
    }

    /// <summary>
    /// Counts the parent's other active or draft contracts for the same year, leaving out this
    /// contract and any contract of the same child. None gives 0, one sibling gives kardes_indirim
    /// (default 10) and two or more give kardes_indirim_3 (default 15).
    /// </summary>
    public static decimal KardesOrani(Uygulama app, long veliId, string yil, long haricId = 0, long cocukId = 0)
    {
        if (veliId == 0) return 0;
        long n = app.Db.DegerTam("SELECT COUNT(*) FROM `sozlesme` WHERE `veli_id` = ? AND `egitim_yili` = ? AND `durum` IN ('aktif','taslak') AND `id` <> ? AND `cocuk_id` <> ?", veliId, yil, haricId, cocukId);
        if (n <= 0) return 0;
        return n < 2 ? app.SektorAyarOndalik("kardes_indirim", 10m) : app.SektorAyarOndalik("kardes_indirim_3", 15m);
    }

    /// <summary>Taksit tutarları: arada küsur kuruş sarkıtma, son taksit farkı alır.</summary>
    public static List<decimal> TaksitTutarlari(decimal kalan, long n)
    {
        // A count below one becomes one instalment.
        int adet = (int)Math.Max(1, n);
        // Every instalment but the last is cut down to whole cents. A tiny epsilon is added before
        // flooring, so a quotient that decimal division leaves a hair under a whole cent does not
        // lose that cent.
        decimal ara = Math.Floor(kalan / adet * 100 + 0.000001m) / 100;
        var tutarlar = Enumerable.Repeat(ara, adet).ToList();
        // The last instalment takes the remainder: 1000 over 3 gives 333.33, 333.33 and 1000 −
        // 666.66 = 333.34.
        tutarlar[adet - 1] = Yuvarla(kalan - ara * (adet - 1), 2);
        return tutarlar;
    }

    /// <summary>İlk tarihten i ay sonraki vade — vade günü verilmezse ilk tarihten alınır.</summary>
    public static string Vade(string ilk, int i, long? gun = null)
    {
        // The due day comes from gun when it is positive, otherwise from the first date, and is
        // clamped to 1–28 so it exists in every month. A first date on day 31 with no day given is
        // due on day 28.
        int g = (int)Math.Max(1L, Math.Min(28L, gun is > 0 ? gun.Value : long.Parse(ilk.Substring(8, 2), Inv)));
        // Months are added to the first of the month, so the day cannot roll over; i = 2 from
        // month 11 lands in month 1 of the next year.
        var d = new DateTime(int.Parse(ilk.Substring(0, 4), Inv), int.Parse(ilk.Substring(5, 2), Inv), 1).AddMonths(i);
        return d.ToString("yyyy-MM-", Inv) + g.ToString("00", Inv);
    }

    // ═══════════════════════════════════════════════════════════════════════
    // HOOK'LAR
    // ═══════════════════════════════════════════════════════════════════════
    [ThreadStatic] private static bool _ertele;
    /// <summary>
    /// Passing a value sets the flag and passing nothing only reads it. The flag is per thread, so
    /// a plan being saved on one thread does not silence TaksitSonra on another.
    /// </summary>
    public static bool Ertele(bool? deger = null) { if (deger != null) _ertele = (bool)deger; return _ertele; }

    // — sözleşme —
    public static Kayit SozlesmeOnce(Kayit s, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // When no lines are passed, an existing contract uses its saved lines. A new contract
        // without lines prices to zero.
        kalemler ??= eski != null ? app.Kalemler("sozlesme", eski.Id) : new List<Kayit>();
        // Without an explicit payer, the child's odeyen_veli_id is copied; if that is empty the
        // check below rejects the save.
        if (!Cevir.Bos(s["cocuk_id"]) && Cevir.Bos(s["veli_id"]))
        {
            Kayit? c = app.Db.Satir("SELECT `odeyen_veli_id` FROM `cocuk` WHERE `id` = ?", s.Tam("cocuk_id"));
            s["veli_id"] = c != null && !Cevir.Bos(c["odeyen_veli_id"]) ? (object)c.Tam("odeyen_veli_id") : null;
        }
        if (Cevir.Bos(s["veli_id"]))
            throw new Hata("Ödeme sorumlusu veli seçilmelidir (çocuk kartındaki yakınlar tablosunda “ödeme sorumlusu” işaretlenebilir).");
        // The sibling discount is filled in automatically only on a new contract whose field is
        // null; an explicit 0 entered by the user is kept.
        if (eski == null && s["kardes_indirim"] == null)
            s["kardes_indirim"] = KardesOrani(app, s.Tam("veli_id"), S(s["egitim_yili"]), 0, s.Tam("cocuk_id"));
        // Nulls become 0 so the pricing and the stored totals always have numbers to work with.
        foreach (var a in new[] { "kardes_indirim", "personel_indirim", "pesin_indirim", "ozel_indirim", "pesinat" })
            if (s[a] == null) s[a] = 0;
        var h = SozlesmeHesap(s, kalemler);
        decimal sinir = app.SektorAyarOndalik("max_indirim", 50m);
        // The cap comes from max_indirim (default 50), with 0.001 of slack for rounding.
        // Administrators are not limited by it.
        if (h.Oran > sinir + 0.001m && !app.Kimlik.Yonetici)
            throw new Hata("Toplam indirim oranı %" + Tr.SayiKisa(h.Oran, 4) + ", üst sınır %" + Tr.SayiKisa(sinir, 4) + ". Bu indirimi yalnızca müdür kaydedebilir.");
        s["brut_toplam"] = h.Brut;
        s["net_toplam"] = h.Net;
        s["indirim_toplam"] = h.Indirim;
        s["indirim_orani"] = h.Oran;
        s["matrah"] = h.Matrah;
        s["kdv_tutari"] = h.Kdv;
        // A down payment equal to the net total is allowed within half a cent.
        if (s.Ondalik("pesinat") > h.Net + 0.004m)
            throw new Hata("Peşinat, net sözleşme tutarından büyük olamaz.");
        if (!Cevir.Bos(s["baslangic"]) && !Cevir.Bos(s["bitis"]) && string.CompareOrdinal(Gun(s["bitis"]), Gun(s["baslangic"])) < 0)
            throw new Hata("Sözleşme bitişi başlangıçtan önce olamaz.");
        if (s.Metin("durum") == "feshedildi" && Cevir.Bos(s["fesih_tarihi"]))
            s["fesih_tarihi"] = Tr.Bugun();
        // A terminated contract can never move back to another status; it can only be replaced by
        // a new contract.
        if (eski != null && eski.Metin("durum") == "feshedildi" && s.Metin("durum") != "feshedildi")
            throw new Hata("Feshedilmiş sözleşme yeniden açılamaz; yeni sözleşme düzenleyin.");
        return s;
    }

    /// <summary>
    /// Re-prices the saved lines and writes net_tutar back only where it differs by more than
    /// 0.004; a missing stored value reads as −1, which forces the write.
    /// </summary>
    public static void SozlesmeSonra(Kayit s, Kayit? eski, Uygulama app)
    {
        long id = s.Id;
        foreach (var k in SozlesmeHesap(s, app.Kalemler("sozlesme", id)).Kalemler)
        {
            object? v = app.Db.Deger("SELECT `net_tutar` FROM `sozlesme_kalem` WHERE `id` = ?", k.Id);
            decimal kayitli = v is null or DBNull ? -1 : Cevir.Ondalik(v);
            if (Math.Abs(k.Ondalik("net_tutar") - kayitli) > 0.004m)
                app.Db.Guncelle("sozlesme_kalem", new Kayit { ["net_tutar"] = k["net_tutar"] }, k.Id);
        }
        if (s.Metin("durum") == "aktif")
        {
            // The plan is rebuilt when the contract has just become active, or when any field that
            // shapes the instalments changed; missing old values compare as "".
            bool degisti = eski == null || eski.Metin("durum") != "aktif";
            foreach (var a in new[] { "net_toplam", "pesinat", "taksit_sayisi", "ilk_taksit_tarihi", "odeme_gunu", "tarih", "veli_id" })
                if (!AyniDeger(eski?[a] ?? "", s[a] ?? "")) degisti = true;
            if (degisti) TaksitPlani(app, s);
        }
        else if (s.Metin("durum") == "feshedildi" && (eski == null || eski.Metin("durum") != "feshedildi"))
            FesihUygula(app, s);
    }

    /// <summary>Ödenmemiş peşinat / taksitleri siler, kalan tutarı yeniden taksitlendirir.</summary>
    public static void TaksitPlani(Uygulama app, Kayit s)
    {
        // The plan covers only down-payment and regular instalments that are not cancelled. Other
        // kinds, such as late-pickup fees, are never touched here.
        long id = s.Id;
        var mevcut = app.Listele("taksit", new Kosul { ["sozlesme_id"] = id, ["tur"] = new[] { "pesinat", "taksit" }, ["durum !="] = "iptal" }, "vade_tarihi ASC, id ASC", null, 0);
        // Instalments that already carry money are kept as they are; every unpaid one is deleted
        // and recreated below.
        var odenmis = mevcut.Where(t => t.Ondalik("odenen") > 0.004m).ToList();
        foreach (var t in mevcut)
            if (t.Ondalik("odenen") <= 0.004m) app.Db.SilId("taksit", t.Id);
        decimal net = s.Ondalik("net_toplam"), pesinat = s.Ondalik("pesinat");
        var yeni = new List<Kayit>();
        bool pesinatOdenmis = odenmis.Any(t => t.Metin("tur") == "pesinat");
        // The down payment is recreated only when no paid down payment exists; it falls due on the
        // contract date, or today if there is none.
        if (pesinat > 0.004m && !pesinatOdenmis)
            yeni.Add(new Kayit { ["tur"] = "pesinat", ["taksit_no"] = 0, ["aciklama"] = "Peşinat", ["vade_tarihi"] = Gun(Cevir.Bos(s["tarih"]) ? Tr.Bugun() : s.Metin("tarih")), ["tutar"] = pesinat });
        var taksitler = odenmis.Where(t => t.Metin("tur") == "taksit").ToList();
        // Net minus the down payment minus the full amounts of the paid instalments: 10000 − 1000
        // − 2×1500 = 6000.
        decimal kalan = Yuvarla(net - pesinat - taksitler.Sum(t => t.Ondalik("tutar")), 2);
        if (kalan > 0.004m)
        {
            // The remaining amount is spread over what is left of taksit_sayisi, never fewer than
            // one: six planned with two paid gives four new instalments.
            long adet = Math.Max(1L, Math.Max(1L, s.Tam("taksit_sayisi")) - taksitler.Count);
            string ilk = Gun(!Cevir.Bos(s["ilk_taksit_tarihi"]) ? s.Metin("ilk_taksit_tarihi") : !Cevir.Bos(s["baslangic"]) ? s.Metin("baslangic") : Tr.Bugun());
            int once = taksitler.Count;
            long toplam = once + adet;
            int i = 0;
            foreach (decimal tutar in TaksitTutarlari(kalan, adet))
            {
                int no = once + i + 1;
                // Numbering and due dates continue after the kept instalments: with two kept, the
                // next is "3/6" and falls due two months after the first date.
                yeni.Add(new Kayit { ["tur"] = "taksit", ["taksit_no"] = no, ["aciklama"] = no.ToString(Inv) + "/" + toplam.ToString(Inv) + ". taksit", ["vade_tarihi"] = Vade(ilk, once + i, s.Tam("odeme_gunu")), ["tutar"] = tutar });
                i++;
            }
        }
        // Ertele stops TaksitSonra from redistributing after each save; it is reset in finally
        // even if a save throws, and the single VeliDagit call below does the work once.
        Ertele(true);
        try
        {
            foreach (var t in yeni)
            {
                t["sozlesme_id"] = id;
                t["cocuk_id"] = s.Tam("cocuk_id");
                t["veli_id"] = s.Tam("veli_id");
                t["durum"] = "acik";
                app.Kaydet("taksit", t, null, null, new KaydetSecenek { Sessiz = true, Denetim = false });
            }
        }
        finally
        {
            Ertele(false);
        }
        VeliDagit(app, s.Tam("veli_id"));
    }

    /// <summary>
    /// Works out what a terminating parent owes. Education is charged by days used, meal and bus
    /// lines by months used up to their quantity, and other lines in full, plus a cancellation
    /// deduction of iade_kesinti percent of education. The total is capped at the contract net.
    /// </summary>
    public static FesihHesabi FesihHesap(Uygulama app, Kayit s)
    {
        string bas = Gun(s["baslangic"]), bit = Gun(s["bitis"]);
        string fesih = Gun(Cevir.Bos(s["fesih_tarihi"]) ? Tr.Bugun() : s.Metin("fesih_tarihi"));
        // At least one day, so a contract without a proper range cannot divide by zero.
        int toplamGun = Math.Max(1, Tr.GunFarki(bas, bit));
        // Termination on or before the start date counts no days and no months as used.
        bool baslamadan = string.CompareOrdinal(fesih, bas) <= 0;
        int kullanilan = baslamadan ? 0 : Math.Min(toplamGun, Tr.GunFarki(bas, fesih));
        // The start month counts as used: terminating two calendar months after the start bills 3
        // months.
        int ay = baslamadan ? 0 : AyFarki(bas, fesih) + 1;
        var h = SozlesmeHesap(s, app.Kalemler("sozlesme", s.Id));
        decimal egitim = 0, aylik = 0, kistsiz = 0;
        foreach (var k in h.Kalemler)
        {
            decimal net = k.Ondalik("net_tutar");
            string tur = k.Metin("kalem_turu");
            if (tur == "egitim")
                egitim += net;
            else if (tur is "yemek" or "servis")
            {
                decimal miktar = Math.Max(1m, k.Ondalik("miktar"));
                // A meal line of net 2000 over 10 months with three months used adds 2000 / 10 × 3
                // = 600.
                aylik += net / miktar * Math.Min(miktar, ay);
            }
            else
                kistsiz += net;
        }
        decimal kesintiOrani = app.SektorAyarOndalik("iade_kesinti", 10m);
        decimal egitimHak = Yuvarla(egitim * kullanilan / toplamGun, 2);
        decimal kesinti = Yuvarla(egitim * kesintiOrani / 100, 2);
        decimal hak = Yuvarla(Math.Min(h.Net, egitimHak + kesinti + aylik + kistsiz), 2);
        decimal tahsil = Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`odenen`), 0) FROM `taksit` WHERE `sozlesme_id` = ?", s.Id), 2);
        // Fark is collected minus owed. With education 10000, 90 of 300 days used (3000), a 10%
        // deduction (1000), 600 for meals and 3000 collected, the amount owed is 4600 and Fark is
        // −1600, meaning the parent still owes 1600.
        return new FesihHesabi(toplamGun, kullanilan, egitim, egitimHak, kesintiOrani, kesinti, Yuvarla(aylik, 2), kistsiz, hak, tahsil, Yuvarla(tahsil - hak, 2));
    }

    public static void FesihUygula(Uygulama app, Kayit s)
    {
        long id = s.Id;
        // Instalments with nothing paid are cancelled; partly paid ones are cut to what was paid
        // and marked as paid, so nothing is left open.
        app.Db.Sorgu("UPDATE `taksit` SET `durum` = 'iptal', `kalan` = 0 WHERE `sozlesme_id` = ? AND COALESCE(`odenen`, 0) = 0 AND `durum` IN ('acik','kismi','onay_bekliyor')", id);
        foreach (var t in app.Db.Satirlar("SELECT `id`, `odenen` FROM `taksit` WHERE `sozlesme_id` = ? AND `durum` = 'kismi'", id))
            app.Db.Guncelle("taksit", new Kayit { ["tutar"] = Yuvarla(t.Ondalik("odenen"), 2), ["kalan"] = 0, ["durum"] = "odendi" }, t.Id);
        var h = FesihHesap(app, s);
        // Only a shortfall creates a charge. An overpayment stays in the parent's payments, and
        // VeliDagit places it on other instalments or reports it as an advance.
        if (h.Fark < -0.004m)
        {
            Ertele(true);
            try
            {
                // The settlement charge is a taksit numbered 99 and falls due on the termination
                // date.
                app.Kaydet("taksit", new Kayit { ["sozlesme_id"] = id, ["cocuk_id"] = s.Tam("cocuk_id"), ["veli_id"] = s.Tam("veli_id"), ["tur"] = "taksit", ["taksit_no"] = 99, ["aciklama"] = "Fesih hak ediş farkı", ["vade_tarihi"] = Gun(s["fesih_tarihi"]), ["tutar"] = -h.Fark, ["durum"] = "acik" }, null, null, KaydetSecenek.SessizSecenek);
            }
            finally
            {
                Ertele(false);
            }
        }
        VeliDagit(app, s.Tam("veli_id"));
        Kayit? c = app.Db.Satir("SELECT `kayit_durumu` FROM `cocuk` WHERE `id` = ?", s.Tam("cocuk_id"));
        // Only a child who is active, on leave or pre-registered is marked as having left; other
        // statuses are not changed.
        if (c != null && c.Metin("kayit_durumu") is "aktif" or "izinli" or "on_kayit")
        {
            string neden = S(s["fesih_nedeni"]);
            app.Db.Guncelle("cocuk", new Kayit { ["kayit_durumu"] = "ayrildi", ["ayrilis_tarihi"] = Gun(s["fesih_tarihi"]), ["ayrilis_nedeni"] = neden.Length > 0 ? neden : "Sözleşme feshi" }, s.Tam("cocuk_id"));
        }
    }

    // — taksit / tahsilat —
    public static Kayit TaksitOnce(Kayit t, Kayit? eski, Uygulama app)
    {
        // New instalments start with nothing paid. odenen is set afterwards only by VeliDagit from
        // the parent's payments.
        if (eski == null)
        {
            t["odenen"] = 0;
            t["hatirlatma_sayisi"] = 0;
        }
        // Missing child and parent are copied from the contract first, then the parent falls back
        // to the child's paying parent.
        if (!Cevir.Bos(t["sozlesme_id"]) && (Cevir.Bos(t["cocuk_id"]) || Cevir.Bos(t["veli_id"])))
        {
            Kayit? s = app.Db.Satir("SELECT `cocuk_id`, `veli_id` FROM `sozlesme` WHERE `id` = ?", t.Tam("sozlesme_id"));
            if (Cevir.Bos(t["cocuk_id"])) t["cocuk_id"] = s?["cocuk_id"];
            if (Cevir.Bos(t["veli_id"])) t["veli_id"] = s?["veli_id"];
        }
        if (Cevir.Bos(t["veli_id"]) && !Cevir.Bos(t["cocuk_id"]))
            t["veli_id"] = app.Db.Satir("SELECT `odeyen_veli_id` FROM `cocuk` WHERE `id` = ?", t.Tam("cocuk_id"))?["odeyen_veli_id"];
        if (Cevir.Bos(t["veli_id"]))
            throw new Hata("Taksitin ödeme sorumlusu veli bilgisi gerekli.");
        decimal odenen = Yuvarla(t.Ondalik("odenen"), 2), tutar = Yuvarla(t.Ondalik("tutar"), 2);
        string durum = t.MetinVeyaNull("durum") ?? "acik";
        // Cancelling an instalment that already carries payments is refused, so distributed money
        // cannot vanish.
        if (durum == "iptal" && odenen > 0.004m)
            throw new Hata("Tahsilat dağıtılmış taksit iptal edilemez; önce ilgili tahsilatı düzeltin.");
        if (tutar + 0.004m < odenen)
            throw new Hata("Taksit tutarı, ona dağıtılmış tahsilattan (" + Tr.ParaBicim(odenen, "₺") + ") küçük olamaz.");
        // Only an administrator can move an instalment out of onay_bekliyor to anything other than
        // itself or iptal.
        if (eski != null && eski.Metin("durum") == "onay_bekliyor" && durum is not ("onay_bekliyor" or "iptal") && !app.Kimlik.Yonetici)
            throw new Hata("Onay bekleyen ücreti (geç alma vb.) yalnızca müdür onaylayabilir.");
        // Open, partly paid and paid statuses are recalculated from the amounts: a due of 500 with
        // 200 paid becomes kismi with 300 remaining. A zero amount is never counted as paid. Other
        // statuses are kept as they are.
        if (durum is "acik" or "kismi" or "odendi")
            durum = odenen >= tutar - 0.004m && tutar > 0 ? "odendi" : odenen > 0.004m ? "kismi" : "acik";
        t["durum"] = durum;
        t["kalan"] = durum == "iptal" ? 0m : Yuvarla(tutar - odenen, 2);
        return t;
    }

    /// <summary>
    /// Does nothing while Ertele is set. Otherwise it redistributes for the current parent, and
    /// also for the previous parent when the instalment moved between parents.
    /// </summary>
    public static void TaksitSonra(Kayit t, Kayit? eski, Uygulama app)
    {
        if (Ertele()) return;
        VeliDagit(app, t.Tam("veli_id"));
        if (eski != null && eski.Tam("veli_id") != t.Tam("veli_id"))
            VeliDagit(app, eski.Tam("veli_id"));
    }

    /// <summary>Velinin tahsilatlarını vade sırasıyla taksitlere dağıtır; taksit ödenen / kalan / durum alanlarını günceller.</summary>
    public static void VeliDagit(Uygulama app, long veliId)
    {
        // Matches payments to instalments first come, first served. Payments are taken by date and
        // instalments by due date, number and id. Only acik, kismi and odendi instalments take
        // part, so pending or cancelled charges get no money.
        if (veliId == 0) return;
        var taksitler = app.Db.Satirlar("SELECT `id`, `tutar`, `odenen`, `kalan`, `durum`, `aciklama`, `vade_tarihi` FROM `taksit` WHERE `veli_id` = ? AND `durum` IN ('acik','kismi','odendi') ORDER BY `vade_tarihi` ASC, COALESCE(`taksit_no`, 0) ASC, `id` ASC", veliId);
        var tahsilatlar = app.Db.Satirlar("SELECT `id`, `tutar`, `dagitim` FROM `tahsilat` WHERE `veli_id` = ? ORDER BY `tarih` ASC, `id` ASC", veliId);
        // Paid amounts are rebuilt from zero on every call, so the stored odenen values never feed
        // into the result.
        var dagilan = taksitler.ToDictionary(t => t.Id, _ => 0m);
        // The cursor sira is shared by all payments, so each payment continues where the previous
        // one stopped. With instalments of 500 and 500 and payments of 700 and 400, the first
        // payment fills 500 + 200, and the second fills 300 and leaves 100 as an advance.
        int sira = 0, adet = taksitler.Count;
        foreach (var th in tahsilatlar)
        {
            decimal kalan = Yuvarla(th.Ondalik("tutar"), 2);
            var satirlar = new List<string>();
            while (kalan > 0.004m && sira < adet)
            {
                Kayit t = taksitler[sira];
                long id = t.Id;
                decimal acik = Yuvarla(t.Ondalik("tutar") - dagilan[id], 2);
                // Instalments of zero or negative amount, or already full, are skipped.
                if (acik <= 0.004m)
                {
                    sira++;
                    continue;
                }
                decimal pay = Math.Min(kalan, acik);
                dagilan[id] = Yuvarla(dagilan[id] + pay, 2);
                kalan = Yuvarla(kalan - pay, 2);
                satirlar.Add(t.Metin("aciklama") + " (vade " + Tr.TarihBicim(t["vade_tarihi"]) + "): " + Tr.ParaBicim(pay, "₺"));
                if (dagilan[id] >= t.Ondalik("tutar") - 0.004m) sira++;
            }
            if (kalan > 0.004m)
                satirlar.Add("Avans (açık taksit kalmadı): " + Tr.ParaBicim(kalan, "₺"));
            string dagitim = string.Join("\n", satirlar);
            // The distribution text is written only when it changed, which avoids needless
            // updates.
            if (dagitim != th.Metin("dagitim"))
                app.Db.Guncelle("tahsilat", new Kayit { ["dagitim"] = dagitim }, th.Id);
        }
        foreach (var t in taksitler)
        {
            decimal odenen = Yuvarla(dagilan[t.Id], 2), tutar = Yuvarla(t.Ondalik("tutar"), 2);
            string durum = odenen >= tutar - 0.004m && tutar > 0 ? "odendi" : odenen > 0.004m ? "kismi" : "acik";
            // An instalment is updated only when its paid amount, status or remaining amount
            // differs from what is stored.
            if (Math.Abs(odenen - t.Ondalik("odenen")) > 0.004m || durum != t.Metin("durum") || Math.Abs(tutar - odenen - t.Ondalik("kalan")) > 0.004m)
                app.Db.Guncelle("taksit", new Kayit { ["odenen"] = odenen, ["kalan"] = Yuvarla(tutar - odenen, 2), ["durum"] = durum }, t.Id);
        }
    }

    /// <summary>
    /// Charges minus payments for the parent. A positive value is money owed and a negative value
    /// is credit. Cancelled and pending charges are not counted.
    /// </summary>
    public static decimal VeliBakiye(Uygulama app, long veliId)
    {
        decimal borc = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`), 0) FROM `taksit` WHERE `veli_id` = ? AND `durum` IN ('acik','kismi','odendi')", veliId);
        decimal odeme = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`), 0) FROM `tahsilat` WHERE `veli_id` = ?", veliId);
        return Yuvarla(borc - odeme, 2);
    }

    /// <summary>
    /// The unpaid remainder of open or partly paid instalments whose due date is before today.
    /// </summary>
    public static decimal VeliGeciken(Uygulama app, long veliId) => Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`kalan`), 0) FROM `taksit` WHERE `veli_id` = ? AND `durum` IN ('acik','kismi') AND `vade_tarihi` < ?", veliId, Tr.Bugun()), 2);

    public static string BorcMesaji(Uygulama app, Kayit veli, decimal tutar) => "Sayın " + veli.Metin("ad_soyad") + ", " + Firma(app) + " olarak hatırlatmak isteriz: vadesi geçmiş " + Tr.ParaBicim(tutar, "₺") + " tutarında ödemeniz bulunmaktadır. Ödemenizi yaptıysanız bu mesajı dikkate almayınız. İyi günler dileriz.";

    // — çocuk —
    public static Kayit CocukOnce(Kayit c, Kayit? eski, Uygulama app)
    {
        // Default status when none is given is aday.
        string durum = c.MetinVeyaNull("kayit_durumu") ?? "aday";
        long id = eski?.Id ?? 0;
        if (durum == "aktif" && !Cevir.Bos(c["sinif_id"]))
        {
            long sinifId = c.Tam("sinif_id");
            Kayit? sinif = app.Db.Satir("SELECT * FROM `sinif` WHERE `id` = ?", sinifId);
            if (sinif != null)
            {
                // The child itself is excluded from the count, and a new child uses id 0. A
                // capacity of 0 means no limit; with capacity 20 and 20 other active children, the
                // save is refused.
                long dolu = app.Db.DegerTam("SELECT COUNT(*) FROM `cocuk` WHERE `sinif_id` = ? AND `kayit_durumu` = 'aktif' AND `id` <> ?", sinifId, id);
                long kapasite = sinif.Tam("kapasite");
                if (kapasite > 0 && dolu + 1 > kapasite)
                    throw new Hata(sinif.Metin("ad") + " sınıfının kapasitesi dolu (" + dolu.ToString(Inv) + "/" + kapasite.ToString(Inv) + "). Çocuğu “Bekleme listesi” durumuyla kaydedin ya da başka sınıf seçin.");
                // The age range is checked only when the class, the active status or the birth
                // date changes, so older assignments are not blocked again on later edits.
                bool degisti = eski == null || eski.Tam("sinif_id") != sinifId || eski.Metin("kayit_durumu") != "aktif" || eski.Metin("dogum_tarihi") != c.Metin("dogum_tarihi");
                int? yas = YasAy(c["dogum_tarihi"], Donem(app).Bas);
                long? min = sinif.TamVeyaNull("yas_min_ay"), max = sinif.TamVeyaNull("yas_max_ay");
                // Age is measured at the start of the term. A missing bound compares as false in
                // C#, so it never triggers the check. Administrators may override it.
                if (degisti && yas != null && (yas < min || yas > max) && !app.Kimlik.Yonetici)
                    throw new Hata("Çocuğun yaşı (" + YasMetin(yas) + ") " + sinif.Metin("ad") + " sınıfının yaş aralığı (" + min?.ToString(Inv) + "–" + max?.ToString(Inv) + " ay) dışında. Bu atamayı yalnızca müdür yapabilir.");
            }
            if (Cevir.Bos(c["kayit_tarihi"]))
                c["kayit_tarihi"] = Tr.Bugun();
        }
        if (durum == "bekleme_listesi" && Cevir.Bos(c["bekleme_sira"]))
            c["bekleme_sira"] = app.Db.DegerTam("SELECT COALESCE(MAX(`bekleme_sira`), 0) FROM `cocuk` WHERE `kayit_durumu` = 'bekleme_listesi' AND `id` <> ?", id) + 1;
        if ((durum is "ayrildi" or "mezun") && Cevir.Bos(c["ayrilis_tarihi"]))
            c["ayrilis_tarihi"] = Tr.Bugun();
        // The health report renewal is 365 days after the report date and is cleared when there is
        // no report date.
        c["saglik_raporu_yenileme"] = !Cevir.Bos(c["saglik_raporu_tarihi"]) ? Tr.TarihEkle(Gun(c["saglik_raporu_tarihi"]), 365, "day") : null;
        return c;
    }

    /// <summary>
    /// Draws a uniform six-digit number from the cryptographic generator; the range matches
    /// PinDeseni.
    /// </summary>
    public static string PinUret() => RandomNumberGenerator.GetInt32(100000, 1000000).ToString(Inv);

    /// <summary>
    /// Gives a new PIN to every authorised pickup contact whose PIN is not six digits. The first
    /// contact flagged as payer becomes the child's paying parent, but only when that field is
    /// still empty.
    /// </summary>
    public static void CocukSonra(Kayit c, Kayit? eski, Uygulama app)
    {
        long id = c.Id;
        long? odeyen = null;
        foreach (var y in app.Kalemler("cocuk", id))
        {
            if (y.Metin("teslim") == "yetkili" && !PinDeseni.IsMatch(S(y["pin"])))
                app.Db.Guncelle("cocuk_yakin", new Kayit { ["pin"] = PinUret() }, y.Id);
            if (odeyen == null && !Cevir.Bos(y["odeme_sorumlusu"]) && !Cevir.Bos(y["veli_id"]))
                odeyen = y.Tam("veli_id");
        }
        if (Cevir.Bos(c["odeyen_veli_id"]) && odeyen > 0)
            app.Db.Guncelle("cocuk", new Kayit { ["odeyen_veli_id"] = odeyen }, id);
    }

    /// <summary>
    /// Relative rows without a linked parent, or whose parent row is missing, are left out.
    /// </summary>
    public static List<Yakin> Yakinlar(Uygulama app, long cocukId)
    {
        var liste = new List<Yakin>();
        foreach (var y in app.Kalemler("cocuk", cocukId))
        {
            Kayit? kisi = !Cevir.Bos(y["veli_id"]) ? app.Db.Satir("SELECT `id`, `ad_soyad`, `telefon`, `foto` FROM `veli` WHERE `id` = ?", y.Tam("veli_id")) : null;
            if (kisi != null) liste.Add(new Yakin(y, kisi));
        }
        return liste;
    }

    /// <summary>Teslim yasağı varsa ya da kişi yetkili değilse hata verir; yetkili yakın satırını döndürür.</summary>
    public static Kayit TeslimDenetle(Uygulama app, long cocukId, long veliId)
    {
        // A ban is checked across all rows first, so a ban on a person wins even if another row
        // for them says yetkili.
        var satirlar = app.Db.Satirlar("SELECT * FROM `cocuk_yakin` WHERE `cocuk_id` = ? AND `veli_id` = ?", cocukId, veliId);
        string ad = S(app.Db.DegerMetin("SELECT `ad_soyad` FROM `veli` WHERE `id` = ?", veliId));
        string kim = ad.Length > 0 ? ad : "Seçilen kişi";
        foreach (var y in satirlar)
            if (y.Metin("teslim") == "yasakli")
                throw new Hata("TESLİM YASAĞI: " + kim + " bu çocuğu teslim alamaz" + (S(y["not"]).Length > 0 ? " (" + y.Metin("not") + ")" : "") + ".");
        foreach (var y in satirlar)
            if (y.Metin("teslim") == "yetkili") return y;
        // The message tells apart a person who has relative rows but no authorisation from one who
        // is not listed at all.
        throw new Hata(satirlar.Count > 0 ? kim + " teslim yetkilisi değil; çocuk teslim edilemez." : kim + " çocuğun yakın listesinde yok; çocuk teslim edilemez.");
    }

    // — yoklama —
    public static Kayit? YoklamaBugun(Uygulama app, long cocukId, string? tarih = null) => app.Db.Satir("SELECT * FROM `yoklama` WHERE `cocuk_id` = ? AND `tarih` = ?", cocukId, string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih);

    /// <summary>
    /// Fees are charged for each started 15 minutes beyond the tolerance. With closing at 18:30 and
    /// exit at 19:07, that is 37 minutes, 27 beyond a tolerance of 10, which rounds up to 2 blocks:
    /// 2 × 150 = 300. An unreadable exit time counts as 0 minutes.
    /// </summary>
    public static (int Dakika, decimal Ucret) GecAlma(Uygulama app, string cikis)
    {
        int kapanis = Dk(AyarSaat(app, "kapanis_saati", "18:30")) ?? 0;
        int dakika = Math.Max(0, (Dk(cikis) ?? 0) - kapanis);
        long tolerans = app.SektorAyarTam("gec_tolerans_dk", 10);
        decimal birim = app.SektorAyarOndalik("gec_ucret_15dk", 150m);
        decimal ucret = dakika > tolerans ? Math.Ceiling((decimal)(dakika - tolerans) / 15) * birim : 0;
        return (dakika, Yuvarla(ucret, 2));
    }

    /// <summary>
    /// The class is copied from the child at save time, so the record keeps the class the child was
    /// in on that day.
    /// </summary>
    public static Kayit YoklamaOnce(Kayit y, Kayit? eski, Uygulama app)
    {
        long cocukId = y.Tam("cocuk_id");
        Kayit? cocuk = cocukId != 0 ? app.Db.Satir("SELECT `id`, `sinif_id` FROM `cocuk` WHERE `id` = ?", cocukId) : null;
        if (cocuk == null) throw new Hata("Çocuk bulunamadı.");
        y["sinif_id"] = cocuk.TamVeyaNull("sinif_id");
        string tarih = Gun(y.MetinVeyaNull("tarih") ?? Tr.Bugun());
        // One attendance record per child per date; the record being edited is excluded by its id.
        if (!Cevir.Bos(app.Db.Deger("SELECT `id` FROM `yoklama` WHERE `cocuk_id` = ? AND `tarih` = ? AND `id` <> ?", cocukId, tarih, eski?.Id ?? 0)))
            throw new Hata("Bu çocuğun " + Tr.TarihBicim(tarih) + " tarihli yoklama kaydı zaten var; o kaydı düzenleyin.");
        string durum = y.MetinVeyaNull("durum") ?? "geldi";
        string? giris = Hm(y["giris_saati"]), cikis = Hm(y["cikis_saati"]);
        // Times are allowed only on a "came" record, so an absence cannot carry entry or exit
        // times.
        if (durum != "geldi" && (giris != null || cikis != null))
            throw new Hata("Giriş ya da çıkış saati olan kaydın durumu “Geldi” olmalıdır.");
        int gec = 0;
        decimal ucret = 0;
        if (cikis != null)
        {
            if (giris == null) throw new Hata("Giriş saati olmadan çıkış kaydedilemez.");
            if (Dk(cikis) < Dk(giris)) throw new Hata("Çıkış saati giriş saatinden önce olamaz.");
            if (Cevir.Bos(y["teslim_alan_id"])) throw new Hata("Çıkışta çocuğu teslim alan kişi seçilmelidir.");
            // Every exit runs the same pickup authorisation check as the check-out screen,
            // including bans.
            TeslimDenetle(app, cocukId, y.Tam("teslim_alan_id"));
            (gec, ucret) = GecAlma(app, cikis);
        }
        // Without an exit time the fee is reset to 0, and YoklamaSonra then removes a
        // still-pending fee.
        y["gec_dakika"] = gec;
        y["gec_ucret"] = ucret;
        return y;
    }

    /// <summary>
    /// Keeps a single late-pickup charge per attendance record. It is created as onay_bekliyor and
    /// due 7 days later, or updated while still pending when the amount changed. It is deleted when
    /// the fee drops to zero. An approved charge is never changed here, and nothing is created if
    /// the child has no paying parent.
    /// </summary>
    public static void YoklamaSonra(Kayit y, Kayit? eski, Uygulama app)
    {
        long id = y.Id;
        Kayit? taksit = app.Db.Satir("SELECT `id`, `durum`, `tutar` FROM `taksit` WHERE `yoklama_id` = ? AND `tur` = 'gec_alma'", id);
        decimal ucret = y.Ondalik("gec_ucret");
        if (ucret > 0.004m)
        {
            Kayit? cocuk = app.Db.Satir("SELECT `odeyen_veli_id`, `ad` FROM `cocuk` WHERE `id` = ?", y.Tam("cocuk_id"));
            long veli = cocuk?.Tam("odeyen_veli_id") ?? 0;
            if (veli == 0) return;
            string aciklama = "Geç alma " + y.Tam("gec_dakika").ToString(Inv) + " dk · " + Tr.TarihBicim(y["tarih"]) + " · " + cocuk!.Metin("ad");
            if (taksit == null)
                app.Kaydet("taksit", new Kayit { ["tur"] = "gec_alma", ["yoklama_id"] = id, ["cocuk_id"] = y.Tam("cocuk_id"), ["veli_id"] = veli, ["aciklama"] = aciklama, ["vade_tarihi"] = Tr.TarihEkle(Gun(y["tarih"]), 7, "day"), ["tutar"] = ucret, ["durum"] = "onay_bekliyor" }, null, null, KaydetSecenek.SessizSecenek);
            else if (taksit.Metin("durum") == "onay_bekliyor" && Math.Abs(taksit.Ondalik("tutar") - ucret) > 0.004m)
                app.Kaydet("taksit", new Kayit { ["tutar"] = ucret, ["aciklama"] = aciklama }, taksit.Id, null, KaydetSecenek.SessizSecenek);
        }
        else if (taksit != null && taksit.Metin("durum") == "onay_bekliyor")
            app.Db.SilId("taksit", taksit.Id);
    }

    /// <summary>
    /// Pending late-pickup charges are deleted; any others only lose their link, so approved
    /// charges stay on the parent's account.
    /// </summary>
    public static void YoklamaSil(Kayit y, Uygulama app)
    {
        app.Db.Sorgu("DELETE FROM `taksit` WHERE `yoklama_id` = ? AND `durum` = 'onay_bekliyor'", y.Id);
        app.Db.Sorgu("UPDATE `taksit` SET `yoklama_id` = NULL WHERE `yoklama_id` = ?", y.Id);
    }

    /// <summary>
    /// Checks in an active child. An existing record for the day, such as an absence, is
    /// overwritten to "came" through its id, but a second entry is refused.
    /// </summary>
    public static (bool Uyari, string Mesaj) Giris(Uygulama app, long cocukId, string getiren, object? ates, string @not, string? saat = null, string? tarih = null)
    {
        Kayit? cocuk = app.Db.Satir("SELECT * FROM `cocuk` WHERE `id` = ?", cocukId);
        if (cocuk == null || cocuk.Metin("kayit_durumu") != "aktif") throw new Hata("Aktif kayıtlı çocuk bulunamadı.");
        tarih = string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih;
        string giris = Hm(saat) ?? SimdiSaat();
        Kayit? y = YoklamaBugun(app, cocukId, tarih);
        if (y != null && y.Metin("durum") == "geldi" && !Cevir.Bos(y["giris_saati"]))
            throw new Hata(cocuk.Metin("ad") + " " + cocuk.Metin("soyad") + " bugün " + Hm(y["giris_saati"]) + " saatinde giriş yaptı.");
        decimal? derece = null;
        // Temperature text may use a comma as the decimal separator.
        if (ates is decimal d) derece = d;
        else if (S(ates).Length > 0) derece = Cevir.Ondalik(S(ates).Replace(',', '.'));
        app.Kaydet("yoklama", new Kayit { ["cocuk_id"] = cocukId, ["tarih"] = tarih, ["durum"] = "geldi", ["giris_saati"] = giris, ["getiren"] = getiren.Length > 0 ? getiren : null, ["ates"] = derece, ["gozlem_notu"] = @not.Length > 0 ? @not : null, ["veli_bildirdi"] = 0 }, y?.Id, null, KaydetSecenek.SessizSecenek);
        decimal esik = app.SektorAyarOndalik("ates_esigi", 37.8m);
        // A missing temperature compares as false, so only a reading at or above ates_esigi
        // (default 37.8) gives the warning.
        if (derece >= esik)
            return (true, cocuk.Metin("ad") + " giriş yaptı. DİKKAT: ateş " + Tr.SayiKisa(derece, 4) + " °C (eşik " + Tr.SayiKisa(esik, 4) + " °C) — veliyle görüşün, çocuğu gözlemde tutun.");
        return (false, cocuk.Metin("ad") + " " + cocuk.Metin("soyad") + " giriş yaptı (" + giris + ").");
    }

    /// <summary>
    /// Checks a child out after confirming that check-in happened today and no exit is recorded
    /// yet. Pickup authorisation comes next, then the chosen verification: an unknown method
    /// becomes pin, pin must match the contact's PIN, yonetici needs an administrator, and kimlik
    /// needs nothing more here.
    /// </summary>
    public static Kayit? Cikis(Uygulama app, long cocukId, long veliId, string pin, string dogrulama, string? saat = null, string? tarih = null)
    {
        tarih = string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih;
        Kayit? y = YoklamaBugun(app, cocukId, tarih);
        if (y == null || y.Metin("durum") != "geldi" || Cevir.Bos(y["giris_saati"]))
            throw new Hata("Bu çocuğun bugün girişi yapılmamış; önce giriş kaydedin.");
        if (!Cevir.Bos(y["cikis_saati"]))
            throw new Hata("Çocuk " + Hm(y["cikis_saati"]) + " saatinde teslim edilmiş.");
        if (veliId == 0) throw new Hata("Teslim alan kişiyi seçin.");
        Kayit yakin = TeslimDenetle(app, cocukId, veliId);
        if (dogrulama is not ("pin" or "kimlik" or "yonetici")) dogrulama = "pin";
        if (dogrulama == "pin" && S(yakin["pin"]) != S(pin))
            throw new Hata("PIN hatalı; teslim yapılmadı. Kimliği kontrol edip “Kimlik kontrolü” ile teslim edebilirsiniz.");
        if (dogrulama == "yonetici" && !app.Kimlik.Yonetici)
            throw new Hata("“Müdür onayıyla” teslimi yalnızca müdür kaydedebilir.");
        app.Kaydet("yoklama", new Kayit { ["cikis_saati"] = Hm(saat) ?? SimdiSaat(), ["teslim_alan_id"] = veliId, ["dogrulama"] = dogrulama }, y.Id, null, KaydetSecenek.SessizSecenek);
        // The record is read back after saving so the caller gets the stored values.
        return app.Bul("yoklama", y.Id);
    }

    /// <summary>Bugün gelmeyen ve velisine ulaşılamamış aktif çocuklar.</summary>
    public static List<Gelmeyen> Gelmeyenler(Uygulama app, string? tarih = null)
    {
        // Lists active children, limited to the teacher's class, who either have no record for the
        // day or are marked absent with no notice from the parent and no successful call. izinli
        // and raporlu children are not listed.
        tarih = string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih;
        Kosul kosul = new Kosul { ["kayit_durumu"] = "aktif" } + SinifKosul(app);
        var yoklamalar = new Dictionary<long, Kayit>();
        foreach (var y in app.Db.Satirlar("SELECT * FROM `yoklama` WHERE `tarih` = ?", tarih))
            yoklamalar[y.Tam("cocuk_id")] = y;
        var liste = new List<Gelmeyen>();
        foreach (var c in app.Listele("cocuk", kosul, "ad ASC", null, 0))
        {
            yoklamalar.TryGetValue(c.Id, out var y);
            if (y == null || (y.Metin("durum") == "gelmedi" && Cevir.Bos(y["veli_bildirdi"]) && y.Metin("arama_durumu") != "ulasildi"))
                liste.Add(new Gelmeyen(c, y));
        }
        return liste;
    }

    /// <summary>
    /// Always records against today, whatever day the caller shows. bildirdi makes the child
    /// excused and reached, ulasildi makes them absent but reached, and any other value records a
    /// failed call.
    /// </summary>
    public static void GelmediIsaretle(Uygulama app, long cocukId, string islem)
    {
        Kayit? y = YoklamaBugun(app, cocukId, null);
        if (y != null && y.Metin("durum") == "geldi") throw new Hata("Çocuk bugün giriş yapmış.");
        Kayit k = islem switch
        {
            "bildirdi" => new Kayit { ["durum"] = "izinli", ["veli_bildirdi"] = 1, ["arama_durumu"] = "ulasildi" },
            "ulasildi" => new Kayit { ["durum"] = "gelmedi", ["veli_bildirdi"] = 0, ["arama_durumu"] = "ulasildi" },
            _ => new Kayit { ["durum"] = "gelmedi", ["veli_bildirdi"] = 0, ["arama_durumu"] = "ulasilamadi" },
        };
        k["cocuk_id"] = cocukId;
        k["tarih"] = Tr.Bugun();
        app.Kaydet("yoklama", k, y?.Id, null, KaydetSecenek.SessizSecenek);
    }

    /// <summary>Sınıf başına içerideki çocuk / görevdeki eğitimci oranı.</summary>
    public static List<SinifOrani> SinifOranlari(Uygulama app, string? tarih = null)
    {
        // Inside means came with no exit yet. Staff are educators in the class, except those whose
        // leave covers the date; a leave with no end date counts as a single day.
        tarih = string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih;
        var liste = new List<SinifOrani>();
        foreach (var s in app.Listele("sinif", new Kosul { ["aktif"] = 1 }, "yas_min_ay ASC", null, 0))
        {
            long id = s.Id;
            long iceride = app.Db.DegerTam("SELECT COUNT(*) FROM `yoklama` WHERE `sinif_id` = ? AND `tarih` = ? AND `durum` = 'geldi' AND `cikis_saati` IS NULL", id, tarih);
            long personel = app.Db.DegerTam("SELECT COUNT(*) FROM `personel` WHERE `sinif_id` = ? AND `aktif` = 1 AND `gorev` IN ('ogretmen','yardimci_ogretmen','bakici') AND NOT (`izin_bas` IS NOT NULL AND `izin_bas` <= ? AND COALESCE(`izin_bit`, `izin_bas`) >= ?)", id, tarih, tarih);
            // The divisor is at least 1. Asim is set when children are present with no staff, or
            // when the unrounded ratio exceeds max_oran: 13 children with 2 staff gives 6.5, which
            // is over a limit of 6.
            decimal oran = (decimal)iceride / Math.Max(1L, personel);
            long sinir = s.Tam("max_oran");
            liste.Add(new SinifOrani(s, iceride, personel, Yuvarla(oran, 1), sinir, iceride > 0 && (personel == 0 || oran > sinir)));
        }
        return liste;
    }

    // — günlük rapor —
    public static Kayit RaporOnce(Kayit r, Kayit? eski, Uygulama app)
    {
        // The class is copied from the child, and only one report is allowed per child per date.
        long cocukId = r.Tam("cocuk_id");
        Kayit? cocuk = cocukId != 0 ? app.Db.Satir("SELECT `sinif_id` FROM `cocuk` WHERE `id` = ?", cocukId) : null;
        if (cocuk == null) throw new Hata("Çocuk bulunamadı.");
        r["sinif_id"] = cocuk.TamVeyaNull("sinif_id");
        string tarih = Gun(r.MetinVeyaNull("tarih") ?? Tr.Bugun());
        if (!Cevir.Bos(app.Db.Deger("SELECT `id` FROM `gunluk_rapor` WHERE `cocuk_id` = ? AND `tarih` = ? AND `id` <> ?", cocukId, tarih, eski?.Id ?? 0)))
            throw new Hata("Bu çocuğun " + Tr.TarihBicim(tarih) + " günlük raporu zaten var.");
        int? bas = Dk(r["uyku_bas"]), bit = Dk(r["uyku_bit"]);
        // Sleep that crosses midnight wraps around: 23:30 to 00:45 gives (45 − 1410 + 1440) % 1440
        // = 75 minutes.
        r["uyku_dk"] = bas != null && bit != null ? (object)((bit.Value - bas.Value + 1440) % 1440) : null;
        // The publish time is stamped only the first time a report is saved as published.
        if ((r.MetinVeyaNull("durum") ?? "taslak") == "yayinlandi" && Cevir.Bos(r["yayin_zamani"]))
            r["yayin_zamani"] = Tr.Simdi();
        return r;
    }

    /// <summary>Tek dokunuşluk rapor işlemleri ("kahvalti:hepsi", "uyku_bas", "bez", "not" …).</summary>
    public static void RaporIsle(Uygulama app, long cocukId, string tarih, string islem, string metin = "")
    {
        // Applies one "type:value" action, split at the first colon, to the child's report for the
        // date. Only the touched fields are saved, and a missing report is created as a draft.
        Kayit? r = app.Db.Satir("SELECT * FROM `gunluk_rapor` WHERE `cocuk_id` = ? AND `tarih` = ?", cocukId, tarih);
        string[] parca = islem.Split(':', 2);
        string tur = parca[0];
        string deger = parca.Length > 1 ? parca[1] : "";
        string saat = SimdiSaat();
        var k = new Kayit();
        switch (tur)
        {
            case "kahvalti":
            case "ogle":
            case "ikindi":
                if (!Ogun.ContainsKey(deger)) throw new Hata("Geçersiz öğün değeri.");
                k[tur] = deger;
                break;
            // A new sleep start clears the end and the earlier checks, so each sleep starts fresh.
            case "uyku_bas":
                k["uyku_bas"] = saat;
                k["uyku_bit"] = null;
                k["uyku_kontrolleri"] = null;
                break;
            case "uyku_bit":
                // Ending or checking sleep without an open sleep is silently ignored.
                if (r == null || Cevir.Bos(r["uyku_bas"])) return;
                k["uyku_bit"] = saat;
                break;
            case "uyku_kontrol":
                if (r == null || Cevir.Bos(r["uyku_bas"]) || !Cevir.Bos(r["uyku_bit"])) return;
                k["uyku_kontrolleri"] = NotEkle(r["uyku_kontrolleri"], saat);
                break;
            case "bez":
                // Counters and bottle millilitres add to the stored values, starting from 0 when
                // there is no report.
                k["bez_sayisi"] = (r?.Tam("bez_sayisi") ?? 0) + 1;
                break;
            case "tuvalet":
                k["tuvalet_sayisi"] = (r?.Tam("tuvalet_sayisi") ?? 0) + 1;
                break;
            case "biberon":
                long ml = Cevir.SayisalMi(metin) ? Cevir.Tam(metin) : 0;
                if (ml <= 0) throw new Hata("Biberon miktarını metin kutusuna ml olarak yazın.");
                k["biberon_ml"] = (r?.Tam("biberon_ml") ?? 0) + ml;
                break;
            case "ruh":
                if (!Ruh.Any(x => x.Key == deger)) throw new Hata("Geçersiz ruh hali.");
                k["ruh_hali"] = deger;
                break;
            case "etkinlik":
            case "not":
            case "ihtiyac":
                if (metin.Length == 0) throw new Hata("Önce metin kutusuna yazın.");
                string alan = tur == "not" ? "ogretmen_notu" : tur;
                // Free-text fields are appended with "; " instead of replacing earlier entries.
                k[alan] = NotEkle(r?[alan], metin);
                break;
            default:
                throw new Hata("Bilinmeyen işlem.");
        }
        if (r == null)
        {
            k["cocuk_id"] = cocukId;
            k["tarih"] = tarih;
            k["durum"] = "taslak";
        }
        app.Kaydet("gunluk_rapor", k, r?.Id, null, new KaydetSecenek { Sessiz = true, Denetim = false });
    }

    /// <summary>Sınıfın günlük raporlarını yayınlar; yayınlanan sayısı ile eksik rapor uyarılarını döndürür.</summary>
    public static (int Yayinlanan, List<string> Eksikler) RaporYayinla(Uygulama app, long sinifId, string tarih)
    {
        // Lists children marked present who have no report, or whose breakfast, lunch or mood is
        // empty. These are warnings only: all reports of the class for the date are still
        // published inside one transaction, and only status changes are counted.
        var raporlar = new Dictionary<long, Kayit>();
        foreach (var rapor in app.Listele("gunluk_rapor", new Kosul { ["sinif_id"] = sinifId, ["tarih"] = tarih }, null, null, 0))
            raporlar[rapor.Tam("cocuk_id")] = rapor;
        var eksikler = new List<string>();
        foreach (long cocukId in app.Db.KolonTam("SELECT `cocuk_id` FROM `yoklama` WHERE `sinif_id` = ? AND `tarih` = ? AND `durum` = 'geldi'", sinifId, tarih))
        {
            string ad = app.GorunumAdi("cocuk", cocukId);
            if (!raporlar.TryGetValue(cocukId, out var r))
            {
                eksikler.Add(ad + ": rapor girilmedi");
                continue;
            }
            var bos = new[] { ("kahvaltı", "kahvalti"), ("öğle", "ogle"), ("ruh hali", "ruh_hali") }.Where(x => S(r[x.Item2]).Length == 0).Select(x => x.Item1).ToList();
            if (bos.Count > 0)
                eksikler.Add(ad + ": " + string.Join(", ", bos) + " boş");
        }
        int n = 0;
        app.Db.Islem(() =>
        {
            foreach (var k in raporlar.Values)
                if (k.Metin("durum") != "yayinlandi")
                {
                    app.Kaydet("gunluk_rapor", new Kayit { ["durum"] = "yayinlandi", ["yayin_zamani"] = Tr.Simdi() }, k.Id, null, KaydetSecenek.SessizSecenek);
                    n++;
                }
        });
        return (n, eksikler);
    }

    /// <summary>
    /// Builds the plain-text report for sharing. Empty fields show "—". Sleep, nappy, toilet and
    /// bottle lines appear only when there is data.
    /// </summary>
    public static string RaporMetin(Uygulama app, Kayit r)
    {
        string G(string a) => S(r[a]).Length > 0 ? app.Goster("gunluk_rapor", a, r[a]) : "—";
        var satirlar = new List<string> { app.GorunumAdi("cocuk", r.Tam("cocuk_id")) + " · " + Tr.TarihBicim(r["tarih"]) + " günlük raporu", "Kahvaltı: " + G("kahvalti"), "Öğle: " + G("ogle"), "İkindi: " + G("ikindi") };
        if (!Cevir.Bos(r["uyku_bas"]))
            satirlar.Add("Uyku: " + Hm(r["uyku_bas"]) + "–" + (Hm(r["uyku_bit"]) ?? "…") + (r["uyku_dk"] != null ? " (" + r.Tam("uyku_dk").ToString(Inv) + " dk)" : ""));
        if (r.Tam("bez_sayisi") != 0 || r.Tam("tuvalet_sayisi") != 0)
            satirlar.Add("Bez: " + r.Tam("bez_sayisi").ToString(Inv) + " · Tuvalet: " + r.Tam("tuvalet_sayisi").ToString(Inv));
        if (r.Tam("biberon_ml") != 0)
            satirlar.Add("Biberon: " + r.Tam("biberon_ml").ToString(Inv) + " ml");
        satirlar.Add("Ruh hali: " + G("ruh_hali"));
        foreach (var (alan, baslik) in new[] { ("etkinlik", "Etkinlik"), ("ihtiyac", "Göndermeniz gerekenler"), ("ogretmen_notu", "Öğretmen notu") })
            if (S(r[alan]).Length > 0) satirlar.Add(baslik + ": " + r.Metin(alan));
        return string.Join("\n", satirlar);
    }

    // — ilaç —
    public static List<string> TalimatSaatler(Kayit t)
    {
        // Up to three dose times are normalised, de-duplicated and sorted as text, which is time
        // order for "HH:mm"; "9:00" and "09.00" count as one dose.
        var saatler = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var a in new[] { "saat_1", "saat_2", "saat_3" })
            if (Hm(t[a]) is string h) saatler.Add(h);
        return saatler.ToList();
    }

    /// <summary>
    /// Also copies the child's class onto the instruction so lists can filter by class.
    /// </summary>
    public static Kayit TalimatOnce(Kayit t, Kayit? eski, Uygulama app)
    {
        if (!Cevir.Bos(t["cocuk_id"]))
        {
            Kayit? c = app.Db.Satir("SELECT `sinif_id` FROM `cocuk` WHERE `id` = ?", t.Tam("cocuk_id"));
            t["sinif_id"] = c != null && !Cevir.Bos(c["sinif_id"]) ? (object)c.Tam("sinif_id") : null;
        }
        if (!Cevir.Bos(t["bitis"]) && !Cevir.Bos(t["baslangic"]) && string.CompareOrdinal(Gun(t["bitis"]), Gun(t["baslangic"])) < 0)
            throw new Hata("Bitiş tarihi başlangıçtan önce olamaz.");
        if (TalimatSaatler(t).Count == 0)
            throw new Hata("En az bir doz saati girin.");
        string durum = t.MetinVeyaNull("durum") ?? "onay_bekliyor";
        // The status follows the parent's approval: without it an instruction cannot be active,
        // and with it a pending one becomes active.
        if (Cevir.Bos(t["veli_onay"]) && durum == "aktif") durum = "onay_bekliyor";
        else if (!Cevir.Bos(t["veli_onay"]) && durum == "onay_bekliyor") durum = "aktif";
        // An active instruction whose end date has passed is marked finished on save.
        if (durum == "aktif" && !Cevir.Bos(t["bitis"]) && string.CompareOrdinal(Gun(t["bitis"]), Tr.Bugun()) < 0)
            durum = "tamamlandi";
        t["durum"] = durum;
        return t;
    }

    /// <summary>
    /// Dose records can only be created, never edited. A dose is accepted only under an approved,
    /// active instruction, inside its dates, at one of its planned times, and not already given for
    /// that time and date.
    /// </summary>
    public static Kayit VermeOnce(Kayit v, Kayit? eski, Uygulama app)
    {
        if (eski != null) throw new Hata("İlaç verme kaydı sonradan değiştirilemez.");
        Kayit? t = !Cevir.Bos(v["talimat_id"]) ? app.Db.Satir("SELECT * FROM `ilac_talimati` WHERE `id` = ?", v.Tam("talimat_id")) : null;
        if (t == null) throw new Hata("İlaç talimatı bulunamadı.");
        if (Cevir.Bos(t["veli_onay"]))
            throw new Hata("Veli imzalı onayı alınmamış talimatla ilaç verilemez (" + t.Metin("ilac_adi") + ").");
        if (t.Metin("durum") != "aktif")
            throw new Hata("Talimat aktif değil; ilaç verilemez.");
        string tarih = Gun(v.MetinVeyaNull("tarih") ?? Tr.Bugun());
        if (string.CompareOrdinal(tarih, Gun(t["baslangic"])) < 0 || (!Cevir.Bos(t["bitis"]) && string.CompareOrdinal(tarih, Gun(t["bitis"])) > 0))
            throw new Hata("Talimatın geçerlilik tarihleri dışında ilaç verilemez.");
        string? planli = Hm(v["planli_saat"]);
        if (planli == null || !TalimatSaatler(t).Contains(planli))
            throw new Hata("Bu doz saati talimatta yok.");
        foreach (var o in app.Db.Satirlar("SELECT `planli_saat`, `verilme_saati`, `veren` FROM `ilac_verme` WHERE `talimat_id` = ? AND `tarih` = ?", t.Id, tarih))
            if (Hm(o["planli_saat"]) == planli)
            {
                string veren = !Cevir.Bos(o["veren"]) ? app.KullaniciAdi(o.Tam("veren")) : "";
                throw new Hata("Çift doz engellendi: " + t.Metin("ilac_adi") + " " + planli + " dozu " + Hm(o["verilme_saati"]) + " saatinde" + (veren.Length > 0 ? " " + veren + " tarafından" : "") + " verilmiş.");
            }
        string verilme = Hm(v["verilme_saati"]) ?? SimdiSaat();
        int gecikme = (Dk(verilme) ?? 0) - (Dk(planli) ?? 0);
        v["tarih"] = tarih;
        v["planli_saat"] = planli;
        v["verilme_saati"] = verilme;
        v["gecikme_dk"] = gecikme;
        // Delay is given time minus planned time: planned 09:00 and given 09:20 is 20 minutes,
        // which is gecikmeli. More than 15 minutes either way is late or early.
        v["durum"] = gecikme > 15 ? "gecikmeli" : gecikme < -15 ? "erken" : "zamaninda";
        v["cocuk_id"] = t.Tam("cocuk_id");
        v["sinif_id"] = t.TamVeyaNull("sinif_id");
        return v;
    }

    /// <summary>
    /// Fills the date and given time from the clock when they are missing and records the current
    /// user as the giver; the checks run in VermeOnce.
    /// </summary>
    public static long IlacVer(Uygulama app, long talimatId, string saat, string? tarih = null, string? verilme = null, string @not = "") =>
        app.Kaydet("ilac_verme", new Kayit { ["talimat_id"] = talimatId, ["tarih"] = string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih, ["planli_saat"] = saat, ["verilme_saati"] = string.IsNullOrEmpty(verilme) ? SimdiSaat() : verilme, ["veren"] = app.Kimlik.KullaniciId, ["not"] = @not.Length > 0 ? @not : null }, null, null, KaydetSecenek.SessizSecenek);

    /// <summary>Bugünün dozları saat sırasıyla: verildi / gecikti / zamani / bekliyor.</summary>
    public static List<Doz> IlacBugun(Uygulama app, long? sinifId = null)
    {
        // One entry per planned dose today, for active instructions in range and optionally one
        // class.
        string bugun = Tr.Bugun();
        int simdi = Dk(SimdiSaat()) ?? 0;
        var kosul = new Kosul { ["durum"] = "aktif", ["baslangic <="] = bugun };
        if (sinifId is long sinif && sinif != 0) kosul["sinif_id"] = sinif;
        var dozlar = new List<Doz>();
        foreach (var t in app.Listele("ilac_talimati", kosul, "id ASC", null, 0))
        {
            if (!Cevir.Bos(t["bitis"]) && string.CompareOrdinal(Gun(t["bitis"]), bugun) < 0) continue;
            var verilenler = new Dictionary<string, Kayit>();
            foreach (var o in app.Db.Satirlar("SELECT * FROM `ilac_verme` WHERE `talimat_id` = ? AND `tarih` = ?", t.Id, bugun))
                verilenler[Hm(o["planli_saat"]) ?? ""] = o;
            foreach (string saat in TalimatSaatler(t))
            {
                verilenler.TryGetValue(saat, out var verme);
                int dk = Dk(saat) ?? 0;
                // A dose at 12:00 is zamani from 11:50, gecikti after 12:15 and bekliyor before
                // 11:50; a recorded dose is always verildi.
                string durum = verme != null ? "verildi" : simdi > dk + 15 ? "gecikti" : simdi >= dk - 10 ? "zamani" : "bekliyor";
                dozlar.Add(new Doz(t, saat, durum, verme));
            }
        }
        return dozlar.OrderBy(d => d.Saat, StringComparer.Ordinal).ToList();
    }

    // — menü —
    public static Kayit? MenuGun(Uygulama app, string tarih) => app.Listele("menu", new Kosul { ["tarih"] = tarih }, null, 1, 0).FirstOrDefault();

    /// <summary>Menüdeki alerjenlerle çakışan aktif çocuklar.</summary>
    public static Dictionary<long, Cakisma> MenuCakisma(Uygulama app, Kayit? menu, long? sinifId = null)
    {
        // Returns active children whose allergy codes overlap the menu's, keyed by child id with
        // the shared codes. Codes must match exactly, and an empty menu list returns nothing
        // without a query.
        var sonuc = new Dictionary<long, Cakisma>();
        List<string> alerjenler = menu != null ? Liste(menu["alerjenler"]) : new List<string>();
        if (alerjenler.Count == 0) return sonuc;
        bool sinifli = sinifId.HasValue && sinifId.Value != 0;
        string sql = "SELECT `id`, `ad`, `soyad`, `sinif_id`, `alerjiler`, `diyet_notu` FROM `cocuk` WHERE `kayit_durumu` = 'aktif' AND `alerjiler` IS NOT NULL" + (sinifli ? " AND `sinif_id` = ?" : "");
        foreach (var c in sinifli ? app.Db.Satirlar(sql, sinifId!.Value) : app.Db.Satirlar(sql))
        {
            var ortak = Liste(c["alerjiler"]).Where(alerjenler.Contains).ToList();
            if (ortak.Count > 0) sonuc[c.Id] = new Cakisma(c, ortak);
        }
        return sonuc;
    }

    // — olay tutanağı —
    public static Kayit OlayOnce(Kayit o, Kayit? eski, Uygulama app)
    {
        // Copies the child's class, then derives the minutes from the incident to informing the
        // parent, rounded and never below 0.
        if (!Cevir.Bos(o["cocuk_id"]))
        {
            Kayit? c = app.Db.Satir("SELECT `sinif_id` FROM `cocuk` WHERE `id` = ?", o.Tam("cocuk_id"));
            o["sinif_id"] = c != null && !Cevir.Bos(c["sinif_id"]) ? (object)c.Tam("sinif_id") : null;
        }
        o["bilgilendirme_dk"] = null;
        if (!Cevir.Bos(o["veli_bilgilendirme"]) && !Cevir.Bos(o["tarih_saat"]))
        {
            DateTime? bilgi = Cevir.Tarih(o["veli_bilgilendirme"]), olay = Cevir.Tarih(o["tarih_saat"]);
            if (bilgi != null && olay != null)
                o["bilgilendirme_dk"] = Math.Max(0L, (long)Math.Round((bilgi.Value - olay.Value).TotalSeconds / 60d, MidpointRounding.AwayFromZero));
            // Entering a notification time moves an open incident to veli_bilgilendirildi.
            if ((o.MetinVeyaNull("durum") ?? "acik") == "acik")
                o["durum"] = "veli_bilgilendirildi";
        }
        // A medium or serious incident cannot leave the open status until the parent notification
        // time is recorded.
        if (o.Metin("durum") != "acik" && Cevir.Bos(o["veli_bilgilendirme"]) && o.Metin("siddet") is "orta" or "ciddi")
            throw new Hata("Orta ya da ciddi olayda veli bilgilendirme zamanı girilmeden tutanak kapatılamaz.");
        return o;
    }

    /// <summary>
    /// Appends with "; " to existing text, or returns the new text alone when nothing is stored
    /// yet.
    /// </summary>
    internal static string NotEkle(object? eski, string yeni) => S(eski).Length != 0 ? S(eski) + "; " + yeni : yeni;

    public sealed record SozlesmeHesabi(List<Kayit> Kalemler, decimal Brut, decimal Net, decimal Indirim, decimal Oran, decimal Matrah, decimal Kdv);
    /// <summary>
    /// Fark is Tahsil minus Hak, so a negative value is the amount the parent still owes.
    /// </summary>
    public sealed record FesihHesabi(int ToplamGun, int KullanilanGun, decimal EgitimNet, decimal EgitimHak, decimal KesintiOrani, decimal Kesinti, decimal AylikHak, decimal Kistsiz, decimal Hak, decimal Tahsil, decimal Fark);
    public sealed record Yakin(Kayit Satir, Kayit Kisi);
    public sealed record Gelmeyen(Kayit Cocuk, Kayit? Yoklama);
    /// <summary>
    /// Oran is rounded to one decimal for display, while Asim was decided on the unrounded ratio.
    /// </summary>
    public sealed record SinifOrani(Kayit Sinif, long Iceride, long Personel, decimal Oran, long Sinir, bool Asim);
    public sealed record Doz(Kayit Talimat, string Saat, string Durum, Kayit? Verme);
    public sealed record Cakisma(Kayit Cocuk, List<string> Ortak);
}
