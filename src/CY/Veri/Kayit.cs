/*
 * Kayit is a mutable field-to-value bag with case-sensitive keys. Its typed readers go through
 * Cevir, so a missing or bad value reads as 0, "" or null instead of throwing. Kosul is an ordered
 * list of conditions that renders itself as a parameterized WHERE body. Its keys may carry an
 * operator after the first space. Uygulama's Listele, Say and Topla pass their parameter list into
 * Kosul.Sql and use the text it returns.
 */
using System.Collections;

namespace CY.Veri;

/// <summary>Bir kaydın alan → değer haritası. Olmayan alan null okunur.</summary>
public sealed class Kayit : IEnumerable<KeyValuePair<string, object?>>
{
    /// <summary>
    /// Ordinal comparison makes "Ad" and "ad" different fields.
    /// </summary>
    private readonly Dictionary<string, object?> _alanlar = new(StringComparer.Ordinal);

    public object? this[string alan]
    {
        get => _alanlar.TryGetValue(alan, out var v) ? v : null;
        // Assigning null stores the key, so Var stays true. Uygulama's column writer relies on
        // this to tell an explicit null from a field that was never supplied.
        set => _alanlar[alan] = value;
    }

    /// <summary>
    /// A record with no id reads as 0.
    /// </summary>
    public long Id => Cevir.Tam(this["id"]);
    public bool Var(string alan) => _alanlar.ContainsKey(alan);
    public bool Sil(string alan) => _alanlar.Remove(alan);
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    /// <summary>
    /// Empty or whitespace-only text gives null. Anything else is rounded to a long, so "abc" gives
    /// 0, not null.
    /// </summary>
    public long? TamVeyaNull(string alan) => Cevir.Metin(this[alan]).Trim().Length == 0 ? null : Cevir.Tam(this[alan]);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public string Metin(string alan) => Cevir.Metin(this[alan]);
    /// <summary>
    /// Null and values that render as "" give null. A whitespace-only string is returned as it is.
    /// </summary>
    public string? MetinVeyaNull(string alan) => this[alan] is { } v && Cevir.Metin(v) is { Length: > 0 } m ? m : null;

    public Kayit Kopya()
    {
        var k = new Kayit();
        // Only the map is new. Object values themselves are shared with the source.
        foreach (var (a, v) in _alanlar) k[a] = v;
        return k;
    }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => _alanlar.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// Liste koşulu: alan → değer. Anahtar işleç taşıyabilir ("durum !=", "tarih >=", "ad ara");
/// dizi değer IN, null IS NULL, ":ay_basi" bu ayın ilk günü demektir.
/// </summary>
public sealed class Kosul : IEnumerable<KeyValuePair<string, object?>>
{
    /// <summary>
    /// A list rather than a dictionary, so enumeration and the generated SQL follow insertion
    /// order.
    /// </summary>
    private readonly List<KeyValuePair<string, object?>> _kosullar = new();

    public object? this[string anahtar]
    {
        // A missing key yields the default pair, whose Value is null.
        get => _kosullar.FirstOrDefault(x => x.Key == anahtar).Value;
        set
        {
            // Setting an existing key removes it and appends it again, which moves it to the end
            // of the order.
            _kosullar.RemoveAll(x => x.Key == anahtar);
            _kosullar.Add(new(anahtar, value));
        }
    }

    public bool Bos => _kosullar.Count == 0;
    /// <summary>
    /// Compares the field name only: "durum !=" counts for "durum".
    /// </summary>
    public bool Var(string alan) => _kosullar.Any(x => Ayir(x.Key).Alan == alan);

    public static Kosul operator +(Kosul a, Kosul b)
    {
        var k = new Kosul();
        foreach (var x in a) k[x.Key] = x.Value;
        foreach (var x in b) k[x.Key] = x.Value;
        return k;
    }

    private static (string Alan, string Islec) Ayir(string anahtar)
    {
        string a = anahtar.Trim();
        int i = a.IndexOf(' ');
        // Splits at the first space: "tarih >=" gives ("tarih", ">="). A key with no space means
        // equality.
        return i < 0 ? (a, "=") : (a[..i], a[(i + 1)..].Trim());
    }

    /// <summary>WHERE gövdesini (boşsa "1=1") ve sırasıyla parametrelerini verir.</summary>
    public string Sql(List<object?> parametreler)
    {
        var parcalar = new List<string>();
        foreach (var (anahtar, deger) in _kosullar)
        {
            var (alan, islec) = Ayir(anahtar);
            // Backticks are stripped from the field name before it is quoted.
            string s = "`" + alan.Replace("`", "") + "`";
            // Only the exact string ":ay_basi" is swapped for the first of this month as
            // yyyy-MM-dd.
            object? v = deger is ":ay_basi" ? Tr.AyBasi() : deger;
            if (islec == "ara")
            {
                // Passes the value as text to the TURKCE_ICERIR SQL function.
                parcalar.Add("TURKCE_ICERIR(" + s + ", ?)");
                parametreler.Add(Cevir.Metin(v));
            }
            else if (v == null)
                parcalar.Add(s + (islec == "!=" ? " IS NOT NULL" : " IS NULL"));
            else if (v is IEnumerable e && v is not string)
            {
                var liste = e.Cast<object?>().ToList();
                // An empty list would give "IN ()", so a constant is used instead: equality
                // matches nothing and "!=" matches everything.
                if (liste.Count == 0) { parcalar.Add(islec == "!=" ? "1=1" : "1=0"); continue; }
                parcalar.Add(s + (islec == "!=" ? " NOT IN (" : " IN (") + string.Join(", ", liste.Select(_ => "?")) + ")");
                parametreler.AddRange(liste);
            }
            else if (islec == "!=")
            {
                // SQL's "NULL <> ?" is not true, so the explicit IS NULL keeps rows with no value.
                parcalar.Add("(" + s + " IS NULL OR " + s + " <> ?)");
                parametreler.Add(v);
            }
            else if (islec is "=" or ">" or "<" or ">=" or "<=")
            {
                parcalar.Add(s + " " + islec + " ?");
                parametreler.Add(v);
            }
            else throw new Hata("Tanımsız koşul işleci: " + islec);
        }
        // Returns "1=1" when there are no conditions, so callers can always append the result
        // after WHERE. Parameters are added in the same order as the '?' marks.
        return parcalar.Count == 0 ? "1=1" : string.Join(" AND ", parcalar);
    }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => _kosullar.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
