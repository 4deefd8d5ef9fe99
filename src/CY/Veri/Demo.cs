/*
 * Produces random but well-formed sample values for demo records. Every value comes from
 * Random.Shared, so output changes on each run and cannot be repeated from a seed.
 */
using System.Globalization;

namespace CY.Veri;

/// <summary>Demo verisi için rastgele ama geçerli değerler.</summary>
public static class Demo
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>min ile max arasında (ikisi dahil) bir tam sayı.</summary>
    public static long Sayi(long min, long max) => Random.Shared.NextInt64(min, max + 1);
    /// <summary>
    /// 0 is never true. 100 or more is always true.
    /// </summary>
    public static bool Olasilik(int yuzde) => Random.Shared.Next(100) < yuzde;
    /// <summary>
    /// An empty list throws, because index 0 does not exist.
    /// </summary>
    public static T Sec<T>(IReadOnlyList<T> secenekler) => secenekler[Random.Shared.Next(secenekler.Count)];

    /// <summary>
    /// Digits are drawn independently, so leading zeros can appear.
    /// </summary>
    private static string Rakam(int adet) => string.Concat(Enumerable.Range(0, adet).Select(_ => Random.Shared.Next(10).ToString(Inv)));

    /// <summary>05xx ile başlayan 11 haneli cep telefonu.</summary>
    public static string Telefon() => "05" + Sec(new[] { "30", "32", "33", "35", "36", "41", "42", "43", "44", "45", "52", "53", "54", "55" }) + Rakam(7);
    /// <summary>
    /// The area code is used as given, with no length check.
    /// </summary>
    public static string SabitTelefon(string alanKodu) => "0" + alanKodu + Rakam(7);

    /// <summary>Sağlama haneleri doğru 11 haneli T.C. kimlik numarası.</summary>
    public static string Tckn()
    {
        var d = new int[11];
        // The first digit is 1–9, so the number never starts with zero.
        d[0] = Random.Shared.Next(1, 10);
        for (int i = 1; i < 9; i++) d[i] = Random.Shared.Next(10);
        int tek = d[0] + d[2] + d[4] + d[6] + d[8], cift = d[1] + d[3] + d[5] + d[7];
        // Seven times the sum of the odd-position digits minus the even-position sum, taken mod
        // 10. The second mod keeps the result non-negative: a difference of -13 gives -3, then 7.
        d[9] = ((tek * 7 - cift) % 10 + 10) % 10;
        // The last digit is the sum of the first ten digits mod 10.
        d[10] = (d.Take(10).Sum()) % 10;
        return string.Concat(d.Select(x => x.ToString(Inv)));
    }

    /// <summary>
    /// Ten digits in total, the first non-zero.
    /// </summary>
    public static string Vkn() => Random.Shared.Next(1, 10).ToString(Inv) + Rakam(9);

    /// <summary>Addan türetilmiş bir e-posta: "Seda Yılmaz" → seda.yilmaz@ornek.com.tr</summary>
    public static string Eposta(string ad)
    {
        // Turkish letters are mapped to ASCII after lowercasing so the address stays ASCII.
        string a = ad.ToLowerInvariant().Replace('ı', 'i').Replace('ğ', 'g').Replace('ü', 'u').Replace('ş', 's').Replace('ö', 'o').Replace('ç', 'c');
        // Each word keeps only ASCII letters and digits, and words are joined with dots: "Ali-Can
        // Er" gives "alican.er".
        a = string.Join(".", a.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => new string(p.Where(char.IsAsciiLetterOrDigit).ToArray())));
        return a + "@ornek.com.tr";
    }
}
