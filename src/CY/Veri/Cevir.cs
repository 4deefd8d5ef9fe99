/*
 * Converts loosely typed values from the database or from forms into text, decimals, longs, dates
 * and emptiness flags, and formats them for Turkish display. Cevir is the base layer. Tr and Alan
 * call into it, and Cevir.Ondalik falls back to parsing what Metin renders, so every converter
 * shares Metin's invariant-culture text. Tr adds the Turkish culture, month and day names, phone
 * formats and the number-to-words routine. Alan parses what a user typed into form fields. All
 * parsing names the invariant culture and explicit styles, so results do not depend on the
 * machine's regional settings.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace CY.Veri;

/// <summary>Değer dönüştürücüleri. Veritabanından long, double, string ya da null gelir.</summary>
public static class Cevir
{
    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator and fixed date patterns in every
    /// conversion below.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Null and DBNull become "" rather than null, so callers can test emptiness with
    /// Trim().Length. Flags render as "1"/"0". A DateTime whose time of day is zero drops the time
    /// part. A double keeps up to twelve fractional digits with trailing zeros removed, so 2.50
    /// gives "2.5" and 3.0 gives "3".
    /// </summary>
    public static string Metin(object? v) => v switch
    {
        null or DBNull => "",
        string s => s,
        bool b => b ? "1" : "0",
        DateTime d => d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd", Inv) : d.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        double d => d.ToString("0.############", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => v.ToString() ?? "",
    };

    /// <summary>
    /// Strings count as numeric if they parse with the Float style, which allows surrounding
    /// whitespace, a sign, a decimal point and an exponent: " -1.5e2 " is true. "1,5" is false
    /// because the style has no thousands flag. Booleans are false.
    /// </summary>
    public static bool SayisalMi(object? v) => v switch
    {
        null or DBNull => false,
        long or int or short or byte or decimal or double or float => true,
        string s => decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out _),
        _ => false,
    };

    /// <summary>
    /// Never throws for bad text: empty, null or unparseable input returns 0.
    /// </summary>
    public static decimal Ondalik(object? v)
    {
        switch (v)
        {
            case null or DBNull: return 0;
            case decimal m: return m;
            case long l: return l;
            case int i: return i;
            // NaN and infinities return 0 instead of reaching the decimal cast.
            case double d: return double.IsFinite(d) ? (decimal)d : 0;
            case float f: return float.IsFinite(f) ? (decimal)f : 0;
            case bool b: return b ? 1 : 0;
        }
        // Strings, short, byte and any other type go through Metin and are parsed again: "12.5"
        // gives 12.5, "abc" gives 0, and a short 7 becomes "7" and then 7.
        return decimal.TryParse(Metin(v).Trim(), NumberStyles.Float, Inv, out var x) ? x : 0;
    }

    /// <summary>
    /// long and int skip the decimal path. Everything else rounds half away from zero: "2.5" gives
    /// 3 and -2.5 gives -3.
    /// </summary>
    public static long Tam(object? v) => v switch
    {
        long l => l,
        int i => i,
        _ => (long)Math.Round(Ondalik(v), MidpointRounding.AwayFromZero),
    };

    /// <summary>null, boş metin, 0 ve false boş sayılır (0/1 bayraklar bununla okunur).</summary>
    public static bool Bos(object? v) => v switch
    {
        null or DBNull => true,
        string s => s.Trim().Length == 0,
        bool b => !b,
        long or int or short or byte or decimal or double or float => Ondalik(v) == 0,
        _ => false,
    };

    public static DateTime? Tarih(object? v)
    {
        // A DateTime passes through unchanged. Anything else is rendered with Metin and must match
        // one of the exact formats; no match gives null, not an exception.
        if (v is DateTime d) return d;
        string s = Metin(v).Trim();
        // Both ISO and day-first dotted forms are accepted. "d.M.yyyy H:mm" also lets the day,
        // month and hour be single digits.
        string[] bicimler = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm", "yyyy-MM-dd", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "d.M.yyyy H:mm", "dd.MM.yyyy" };
        // DateTimeStyles.None does not allow surrounding whitespace, which is why the text is
        // trimmed first. Kind stays Unspecified.
        return DateTime.TryParseExact(s, bicimler, Inv, DateTimeStyles.None, out var x) ? x : null;
    }
}

/// <summary>Şimdiki zaman.</summary>
public static class Saat
{
    /// <summary>
    /// The single clock source. Tr's date strings and the yearly record numbers in Uygulama read
    /// the time only through these.
    /// </summary>
    public static DateTime Simdi => DateTime.Now;
    public static DateTime Bugun => DateTime.Today;
}

/// <summary>Türkçe biçimler: 1.234,50 ₺, gg.aa.yyyy, telefon, gün adları, yazıyla tutar.</summary>
public static class Tr
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Comma decimal and dot grouping, so 1234.5 with "#,0.00" gives "1.234,50".
    /// </summary>
    private static readonly NumberFormatInfo Sayi = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = ".", NegativeSign = "-" };
    private static readonly string[] Aylar = { "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık" };
    /// <summary>
    /// Monday comes first, so the index is the ISO day number minus one.
    /// </summary>
    private static readonly string[] Gunler = { "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar" };
    /// <summary>tr-TR (bulunmazsa değişmez kültür): Türkçe sıralama ve büyük/küçük harf.</summary>
    public static readonly CultureInfo Kultur = TurkceKultur();

    /// <summary>
    /// Falls back to the invariant culture when the runtime cannot supply tr-TR, so the static
    /// field initializer does not fail.
    /// </summary>
    private static CultureInfo TurkceKultur()
    {
        try { return CultureInfo.GetCultureInfo("tr-TR"); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    public static string AyBasi() => new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1).ToString("yyyy-MM-dd", Inv);
    /// <summary>
    /// Takes the first of this month, adds a month and steps back a day. This gives the month's
    /// true last day, including 29 for February in a leap year.
    /// </summary>
    public static string AySonu() => new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1).AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// Only the first ten characters are read, so "yyyy-MM-dd HH:mm:ss" reduces to its date.
    /// Unreadable input silently becomes today.
    /// </summary>
    private static DateTime Gun(string tarih) => Cevir.Tarih(tarih.Length >= 10 ? tarih[..10] : tarih) ?? Saat.Bugun;

    /// <summary>Tarihe n gün (birim "day"), ay ("month") ya da yıl ("year") ekler.</summary>
    public static string TarihEkle(string tarih, int n, string birim = "day")
    {
        var d = Gun(tarih);
        // Any unit other than "month" or "year" is treated as days. AddMonths clamps to the month
        // end, so a 31st plus one month lands on the next month's last day.
        d = birim switch { "month" => d.AddMonths(n), "year" => d.AddYears(n), _ => d.AddDays(n) };
        return d.ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>
    /// Both sides are date-only, so the result is whole days. It is negative when bit is before
    /// bas.
    /// </summary>
    public static int GunFarki(string bas, string bit) => (int)(Gun(bit) - Gun(bas)).TotalDays;

    /// <summary>ISO gün numarası: Pazartesi 1 … Pazar 7.</summary>
    public static int IsoGun(DateTime t) => t.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)t.DayOfWeek;
    /// <summary>
    /// Out-of-range numbers are clamped instead of indexing outside the array: 0 shows Pazartesi
    /// and 9 shows Pazar.
    /// </summary>
    public static string GunAdi(int isoGun) => Gunler[(Math.Clamp(isoGun, 1, 7)) - 1];

    public static string TarihBicim(object? deger)
    {
        // Empty values give "". Text that is not a readable date is returned unchanged.
        if (Cevir.Metin(deger).Trim().Length == 0) return "";
        var d = Cevir.Tarih(deger);
        if (d == null) return Cevir.Metin(deger);
        // Time is shown only when the original text was longer than a bare date.
        return Cevir.Metin(deger).Trim().Length > 10 ? d.Value.ToString("dd.MM.yyyy HH:mm", Inv) : d.Value.ToString("dd.MM.yyyy", Inv);
    }

    /// <summary>"14 Aralık 2026" ya da gün adıyla "14 Aralık 2026, Pazartesi".</summary>
    public static string TarihUzun(string tarih, bool gunAdi)
    {
        var d = Gun(tarih);
        return d.Day.ToString(Inv) + " " + Aylar[d.Month - 1] + " " + d.Year.ToString(Inv) + (gunAdi ? ", " + GunAdi(IsoGun(d)) : "");
    }

    /// <summary>
    /// Goes through Ondalik, so unreadable input prints "0,00". -1234.5 with "₺" gives "-1.234,50
    /// ₺".
    /// </summary>
    public static string ParaBicim(object? tutar, string? sembol = null)
        => Cevir.Ondalik(tutar).ToString("#,0.00", Sayi) + (string.IsNullOrEmpty(sembol) ? "" : " " + sembol);

    /// <summary>En çok <paramref name="basamak"/> ondalıkla, sondaki sıfırlar atılarak.</summary>
    public static string SayiKisa(object? sayi, int basamak = 2)
        => sayi == null || Cevir.Metin(sayi).Trim().Length == 0 ? "" : Math.Round(Cevir.Ondalik(sayi), basamak, MidpointRounding.AwayFromZero).ToString("#,0." + new string('#', Math.Max(0, basamak)), Sayi);

    /// <summary>
    /// Keeps only the characters char.IsDigit accepts and drops spaces, '+', parentheses and
    /// dashes.
    /// </summary>
    private static string Rakamlar(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>0532 123 45 67 biçimi; tanınmayan numara olduğu gibi kalır.</summary>
    public static string TelefonBicim(string? telefon)
    {
        string r = Rakamlar(telefon);
        // "+90 532 123 45 67" becomes the digits "905321234567". The 90 is then replaced by 0,
        // giving "05321234567", which is grouped 4-3-2-2 below.
        if (r.Length == 12 && r.StartsWith("90")) r = "0" + r[2..];
        if (r.Length == 10) r = "0" + r;
        // Anything that does not end up as eleven digits starting with 0 returns the caller's
        // original text, not the digits.
        return r.Length == 11 && r[0] == '0' ? r[..4] + " " + r[4..7] + " " + r[7..9] + " " + r[9..] : telefon ?? "";
    }

    /// <summary>wa.me için ülke kodlu rakamlar: 05321234567 → 905321234567.</summary>
    public static string TelefonUluslararasi(string telefon)
    {
        string r = Rakamlar(telefon);
        // An eleven-digit number with a leading zero gets a '9' prefix, turning "05…" into "905…".
        // Ten digits get "90". Other lengths, such as an already international number, are
        // returned as bare digits.
        if (r.Length == 11 && r[0] == '0') return "9" + r;
        if (r.Length == 10) return "90" + r;
        return r;
    }

    /// <summary>
    /// Keeps uzunluk-1 characters plus the ellipsis, so the result is exactly uzunluk long:
    /// ("Merhaba", 5) gives "Merh…".
    /// </summary>
    public static string Kisalt(string metin, int uzunluk) => metin.Length <= uzunluk ? metin : metin[..Math.Max(0, uzunluk - 1)] + "…";

    public static string AltMetin(string metin, int bas, int uzunluk)
    {
        // A start outside the text gives "". The length is clipped to what remains after the
        // start.
        if (bas >= metin.Length || bas < 0) return "";
        return metin.Substring(bas, Math.Min(uzunluk, metin.Length - bas));
    }

    private static readonly string[] Birler = { "", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz" };
    private static readonly string[] Onlar = { "", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan" };
    /// <summary>
    /// The index is the group of three digits counted from the right: 0 for units, 1 for thousands,
    /// and so on.
    /// </summary>
    private static readonly string[] Buyukler = { "", "bin", "milyon", "milyar", "trilyon" };

    private static string Uclu(int n)
    {
        int y = n / 100, o = n / 10 % 10, b = n % 10;
        // Writes 0–999 as joined words with no spaces. A hundreds digit of 1 gives "yüz", not
        // "biryüz": 115 gives "yüzonbeş". 0 gives "".
        return (y == 0 ? "" : (y == 1 ? "" : Birler[y]) + "yüz") + Onlar[o] + Birler[b];
    }

    private static string SayiYazi(long n)
    {
        if (n == 0) return "sıfır";
        var parcalar = new List<string>();
        // Peels three-digit groups from the lowest upward and inserts each at the front.
        for (int i = 0; n > 0; i++, n /= 1000)
        {
            int u = (int)(n % 1000);
            // Empty groups are skipped, so 1000000 gives "birmilyon" with no trailing "bin".
            if (u == 0) continue;
            // A thousands group equal to 1 is written as plain "bin": 1250 gives "bin" +
            // "ikiyüzelli".
            parcalar.Insert(0, (i == 1 && u == 1 ? "" : Uclu(u)) + Buyukler[i]);
        }
        return string.Concat(parcalar);
    }

    /// <summary>Tutarı yazıyla verir: 1.250,50 → "binikiyüzelli Türk lirası elli kuruş".</summary>
    public static string Yaziyla(decimal tutar)
    {
        // The sign is dropped and the amount is rounded to kuruş: 1250.505 gives 1250.51.
        tutar = Math.Round(Math.Abs(tutar), 2, MidpointRounding.AwayFromZero);
        long lira = (long)Math.Floor(tutar);
        // The fractional part times 100 is the kuruş: 51 gives "ellibir kuruş". Zero kuruş leaves
        // that part off.
        int kurus = (int)((tutar - lira) * 100);
        return SayiYazi(lira) + " Türk lirası" + (kurus > 0 ? " " + SayiYazi(kurus) + " kuruş" : "");
    }
}

/// <summary>Form alanı yardımcıları.</summary>
public static class Alan
{
    /// <summary>gg.aa.yyyy ya da yyyy-aa-gg metnini yyyy-aa-gg yapar; okunamazsa null.</summary>
    public static string? TarihCoz(string? metin)
    {
        string s = (metin ?? "").Trim();
        if (s.Length == 0) return null;
        // Longer text with '-' in the fifth position is treated as ISO date-time and cut to its
        // date. Dotted input with a time is not cut, so it fails and returns null.
        return DateTime.TryParseExact(s.Length > 10 && s[4] == '-' ? s[..10] : s, new[] { "yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy", "dd/MM/yyyy" },
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// Yazılan sayı: virgül ondalık ayracı, noktalar binlik ("1.234,50", "38,5", "19.500"); virgül yoksa ardından
    /// tam üç rakam gelen nokta binlik, diğer nokta ondalık ayracıdır ("37.8").
    /// </summary>
    public static bool SayiCoz(string? metin, out decimal sonuc)
    {
        // Removes all whitespace first, so "1 234,5" reads as "1234,5".
        string s = new((metin ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        // With a comma present, every dot is removed and the comma becomes the point: "1.234,50"
        // gives "1234.50". Otherwise, a dot followed by exactly three digits and then no further
        // digit is removed: "19.500" gives "19500" and "1.234.567" gives "1234567". "37.8" keeps
        // its dot.
        s = s.Contains(',') ? s.Replace(".", "").Replace(',', '.') : Regex.Replace(s, @"\.(?=\d{3}(?!\d))", "");
        // Only a leading sign and one decimal point are allowed, so leftover separators, exponents
        // or letters make it return false.
        return decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out sonuc);
    }
}
