/*
 * Wraps one SQLite connection so callers can write SQL with positional ? placeholders. Komut turns
 * each placeholder into a named @pN parameter through Hazirla, converts each argument with Bagla,
 * and attaches the open transaction if there is one. Reads go through Deger or Satirlar, which
 * turn DBNull into null, and the typed helpers and Guncelle, Ekle and SilId are built on them.
 * Islem keeps a single transaction in _islem, and every command created while it runs joins that
 * transaction.
 */
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>
/// SQLite bağlantısı. SQL dosyalarda yazıldığı gibi çalışır: ters tırnaklı adlar, sırayla bağlanan
/// ? yer tutucular. Okunan değerler long, double, string ya da null'dur.
/// </summary>
public sealed class Veritabani : IDisposable
{
    private readonly SqliteConnection _baglanti;
    /// <summary>
    /// Non-null only while Islem is running. Komut copies it onto every command, so any query
    /// issued inside an Islem callback joins the same transaction.
    /// </summary>
    private SqliteTransaction? _islem;

    public Veritabani(string yol)
    {
        // Foreign-key enforcement is off for this connection, so SQLite neither checks references
        // nor cascades on delete.
        _baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = yol, ForeignKeys = false }.ToString());
        _baglanti.Open();
        // Metin sütunları Türkçe alfabeyle sıralanır (eşitlik yine birebir); "ara" Türkçe büyük/küçük harf ayırmadan arar.
        _baglanti.CreateCollation("TURKCE", (a, b) => Tr.Kultur.CompareInfo.Compare(a, b) is var c && c != 0 ? c : string.CompareOrdinal(a, b));
        // A null text always gives false. The final true marks the function as deterministic for
        // SQLite.
        _baglanti.CreateFunction("TURKCE_ICERIR", (object? metin, object? aranan)
            => metin != null && Tr.Kultur.CompareInfo.IndexOf(Cevir.Metin(metin), Cevir.Metin(aranan), CompareOptions.IgnoreCase) >= 0, true);
    }

    public void Dispose() => _baglanti.Dispose();

    /// <summary>? yer tutucularını (tırnak içleri hariç) @p0, @p1 … adlarına çevirir.</summary>
    private static string Hazirla(string sql)
    {
        var sb = new StringBuilder(sql.Length + 16);
        // Holds the quote character that opened the current literal. Until the same character
        // appears again, everything is copied verbatim, so "SELECT '?', ?" becomes "SELECT '?',
        // @p0".
        char? tirnak = null;
        int n = 0;
        foreach (char c in sql)
        {
            if (tirnak != null) { if (c == tirnak) tirnak = null; sb.Append(c); }
            else if (c is '\'' or '"' or '`') { tirnak = c; sb.Append(c); }
            else if (c == '?') sb.Append("@p").Append(n++.ToString(CultureInfo.InvariantCulture));
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Maps CLR values to the forms SQLite stores: null becomes DBNull, bool becomes 1 or 0, int
    /// becomes long, decimal becomes double, and DateTime and enum values become text.
    /// </summary>
    private static object Bagla(object? v) => v switch
    {
        null => DBNull.Value,
        bool b => b ? 1L : 0L,
        int i => (long)i,
        decimal m => (double)m,
        DateTime d => Cevir.Metin(d),
        Enum e => e.ToString(),
        _ => v,
    };

    private SqliteCommand Komut(string sql, object?[] p)
    {
        // A caller passing a bare null gets a null array from params. Treating it as one null
        // argument makes "WHERE x = ?" bind @p0 to DBNull.
        p ??= new object?[] { null };
        var k = _baglanti.CreateCommand();
        k.CommandText = Hazirla(sql);
        k.Transaction = _islem;
        // Argument i binds to the name Hazirla gave the i-th placeholder outside quotes, so the
        // order of the arguments must follow the order of the ? marks.
        for (int i = 0; i < p.Length; i++) k.Parameters.AddWithValue("@p" + i.ToString(CultureInfo.InvariantCulture), Bagla(p[i]));
        return k;
    }

    private static object? Oku(object? v) => v is DBNull ? null : v;

    public object? Deger(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        // ExecuteScalar reads the first column of the first row. Both "no rows" and a NULL value
        // come back as null.
        return Oku(k.ExecuteScalar());
    }

    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, p));
    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Deger(sql, p));
    /// <summary>
    /// A null result stays null instead of being passed to Cevir.Metin.
    /// </summary>
    public string? DegerMetin(string sql, params object?[] p) => Deger(sql, p) is { } v ? Cevir.Metin(v) : null;

    public List<Kayit> Satirlar(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        var liste = new List<Kayit>();
        while (r.Read())
        {
            var s = new Kayit();
            for (int i = 0; i < r.FieldCount; i++) s[r.GetName(i)] = Oku(r.GetValue(i));
            liste.Add(s);
        }
        return liste;
    }

    /// <summary>
    /// Reads every row and keeps the first. Returns null when the query yields nothing.
    /// </summary>
    public Kayit? Satir(string sql, params object?[] p) => Satirlar(sql, p).FirstOrDefault();

    /// <summary>
    /// Takes the first entry each row's Kayit enumerates. ToList runs the query at once, so the
    /// reader and command are already disposed when the result is used.
    /// </summary>
    public IEnumerable<long> KolonTam(string sql, params object?[] p) => Satirlar(sql, p).Select(s => Cevir.Tam(s.FirstOrDefault().Value)).ToList();

    public int Sorgu(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        return k.ExecuteNonQuery();
    }

    /// <summary>Yalnız verilen alanları günceller.</summary>
    public void Guncelle(string tablo, Kayit degerler, long id)
    {
        // The id key is dropped so the primary key is never rewritten; it only feeds the WHERE
        // clause. For example, {ad:"X", id:5} with id 7 gives "UPDATE `t` SET `ad` = ? WHERE `id`
        // = ?" bound to ("X", 7). With nothing left to set, no SQL runs.
        var alanlar = degerler.Where(x => x.Key != "id").ToList();
        if (alanlar.Count == 0) return;
        Sorgu("UPDATE `" + tablo + "` SET " + string.Join(", ", alanlar.Select(x => "`" + x.Key + "` = ?")) + " WHERE `id` = ?",
            alanlar.Select(x => x.Value).Append(id).ToArray());
    }

    public long Ekle(string tablo, Kayit degerler)
    {
        var alanlar = degerler.Where(x => x.Key != "id").ToList();
        Sorgu(alanlar.Count == 0 ? "INSERT INTO `" + tablo + "` DEFAULT VALUES"
            : "INSERT INTO `" + tablo + "` (" + string.Join(", ", alanlar.Select(x => "`" + x.Key + "`")) + ") VALUES (" + string.Join(", ", alanlar.Select(_ => "?")) + ")",
            alanlar.Select(x => x.Value).ToArray());
        // last_insert_rowid is per connection, so it returns the rowid of the insert this
        // connection just ran.
        return DegerTam("SELECT last_insert_rowid()");
    }

    public void SilId(string tablo, long id) => Sorgu("DELETE FROM `" + tablo + "` WHERE `id` = ?", id);

    /// <summary>İşlemi tek bir veritabanı işleminde yürütür; iç içe çağrılar dıştakine katılır.</summary>
    public void Islem(Action islem)
    {
        // A nested call opens nothing new. An exception it throws reaches the outer call, which
        // rolls back all the work.
        if (_islem != null) { islem(); return; }
        _islem = _baglanti.BeginTransaction();
        try
        {
            islem();
            _islem.Commit();
        }
        catch
        {
            _islem.Rollback();
            throw;
        }
        finally
        {
            _islem.Dispose();
            // Clearing the field lets the next Islem start a fresh transaction and sends later
            // commands outside any transaction.
            _islem = null;
        }
    }
}
