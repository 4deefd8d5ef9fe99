/*
 * Ties together the sector definition, the Davranis registry, a SQLite-backed Veritabani and the
 * session Kimlik. On first open the constructor builds the whole schema if the ayar table is
 * missing. Kaydet and Sil do all their work inside one Db.Islem: they run the registered hooks in
 * a fixed order, write an islem_kaydi row, and raise Degisti only after the transaction call
 * returns. Bul, Listele and Kalemler attach computed fields to every record they return. Goster
 * and GorunumAdi turn stored values into display text according to field type. Settings are string
 * pairs in ayar, and users are stored with salted PBKDF2 hashes that Giris checks before binding
 * Kimlik.
 */
using System.IO;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace CY.Veri;

/// <summary>Oturumdaki kullanıcı. Kullanıcı girmemişse (test, demo yüklemesi) her izin açıktır.</summary>
public sealed class Kimlik
{
    private readonly SektorTanimi _tanim;
    /// <summary>
    /// Internal, so only Uygulama's assembly creates identities.
    /// </summary>
    internal Kimlik(SektorTanimi tanim) => _tanim = tanim;

    /// <summary>
    /// Set by Giris. The stored copy has no password field.
    /// </summary>
    public Kayit? Kullanici { get; internal set; }
    public long? KullaniciId => Kullanici?.Id;
    public string? Rol => Kullanici?.MetinVeyaNull("rol");
    /// <summary>
    /// A role name that is not in the definition is never an administrator.
    /// </summary>
    public bool Yonetici => Rol != null && _tanim.Roller.TryGetValue(Rol, out var r) && r.Yonetici;

    /// <summary>yetki: "oku" ya da "yaz".</summary>
    public bool Izin(string tablo, string yetki)
    {
        if (Kullanici == null) return true;
        // A logged-in user whose role is empty or undefined gets no access at all.
        if (Rol == null || !_tanim.Roller.TryGetValue(Rol, out var r)) return false;
        if (r.Yonetici) return true;
        // Any value other than "yaz" checks the read list.
        var liste = yetki == "yaz" ? r.Yaz : r.Oku;
        // "*" grants every table.
        return liste.Contains("*") || liste.Contains(tablo);
    }

    /// <summary>Menüde sayfa ya da rapor: tanımda yanında adı geçen tabloyu okuyabilen role gösterilir.</summary>
    public bool Gorur(string ad, bool rapor)
        => !(rapor ? _tanim.Raporlar : _tanim.Sayfalar).TryGetValue(ad, out var s) || s.Tablo == null || Izin(s.Tablo, "oku");
}

/// <summary>Uygulamanın veri çekirdeği: tanım, davranışlar, veritabanı ve oturum.</summary>
public sealed class Uygulama : IDisposable
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public SektorTanimi Tanim { get; }
    public Davranis Davranis { get; }
    public Veritabani Db { get; }
    public Kimlik Kimlik { get; }
    /// <summary>Belgelerin, dışa aktarımların ve dosya alanlarının tutulduğu klasör.</summary>
    public string VeriKlasoru { get; }

    /// <summary>app.Bildir: (tür, metin) — ekranlar gösterir.</summary>
    public event Action<string, string>? Bildirildi;
    /// <summary>Sessiz olmayan kaydet/sil sonrası: (tablo, id).</summary>
    public event Action<string, long>? Degisti;

    public Uygulama(SektorTanimi tanim, Davranis davranis, string veritabani, string veriKlasoru)
    {
        Tanim = tanim;
        Davranis = davranis;
        VeriKlasoru = veriKlasoru;
        // The Veritabani is created from the given path; ":memory:" is allowed according to Ac.
        Db = new Veritabani(veritabani);
        Kimlik = new Kimlik(tanim);
        // The presence of the ayar table is the only marker of an existing schema.
        if (Db.DegerTam("SELECT COUNT(*) FROM sqlite_master WHERE `type` = 'table' AND `name` = 'ayar'") == 0)
            Db.Islem(SemaKur);
    }

    /// <summary>Gömülü tanım dosyasıyla ve sektörün davranışlarıyla uygulamayı açar (yol ":memory:" olabilir).</summary>
    public static Uygulama Ac(Assembly derleme, string tanimDosyasi, Action<Davranis> davranislar, string veritabani, string veriKlasoru)
    {
        var d = new Davranis();
        // Registration finishes before construction, so every hook is in place when Uygulama
        // exists.
        davranislar(d);
        return new Uygulama(SektorTanimi.Yukle(derleme, tanimDosyasi), d, veritabani, veriKlasoru);
    }

    /// <summary>
    /// Closes the database. Event subscribers are not cleared.
    /// </summary>
    public void Dispose() => Db.Dispose();

    private void SemaKur()
    {
        // Only real fields become columns. Refs are INTEGER, numeric types NUMERIC, Metin fields
        // TEXT with the TURKCE collation so they sort in Turkish order, and everything else TEXT.
        foreach (var t in Tanim.Tablolar.Values)
            Db.Sorgu("CREATE TABLE `" + t.Ad + "` (`id` INTEGER PRIMARY KEY AUTOINCREMENT" +
                string.Concat(t.Gercek.Select(a => ", `" + a.Ad + "` " + (a.Tur == AlanTurleri.Ref ? "INTEGER" : AlanTurleri.Sayisal(a.Tur) ? "NUMERIC" : a.Tur == AlanTurleri.Metin ? "TEXT COLLATE TURKCE" : "TEXT"))) + ")");
        // The UNIQUE constraint on eposta backs up the duplicate check in KullaniciOlustur.
        Db.Sorgu("CREATE TABLE `kullanici` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `ad_soyad` TEXT, `eposta` TEXT UNIQUE, `sifre` TEXT, `rol` TEXT, `aktif` NUMERIC DEFAULT 1)");
        Db.Sorgu("CREATE TABLE `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
        Db.Sorgu("CREATE TABLE `islem_kaydi` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `zaman` TEXT, `kullanici_id` INTEGER, `islem` TEXT, `tablo` TEXT, `kayit_id` INTEGER, `aciklama` TEXT)");
        // Default settings are written only here, when the schema is first created.
        foreach (var a in Tanim.Ayarlar.Where(a => !string.IsNullOrEmpty(a.Varsayilan)))
            AyarYaz(a.Anahtar, a.Varsayilan!);
    }

    // ═══════════════════ kayıtlar ═══════════════════

    /// <summary>Alan türüne göre saklanacak değer: boş metin null, bayrak 0/1, çoklu seçim virgüllü kodlar.</summary>
    private static object? Hazirla(AlanTanimi? a, object? v)
    {
        // Blank strings become null before any type check, so sending "" clears a column.
        if (v is string s && s.Trim().Length == 0) return null;
        // Booleans are stored as 1L/0L for every field type, even when the field is unknown.
        if (v is bool b) return b ? 1L : 0L;
        if (a == null || v == null) return v;
        switch (a.Tur)
        {
            case AlanTurleri.Coklu:
                // Accepts either a list or a comma-separated string, and keeps trimmed non-empty
                // codes: [" a", "", "b "] gives "a,b". No codes gives null.
                var kodlar = (v is IEnumerable e && v is not string ? e.Cast<object?>() : Cevir.Metin(v).Split(',')).Select(x => Cevir.Metin(x).Trim()).Where(x => x.Length > 0).ToList();
                return kodlar.Count == 0 ? null : string.Join(",", kodlar);
            case AlanTurleri.Tarih:
                return v is DateTime d ? d.ToString("yyyy-MM-dd", Inv) : v;
            case AlanTurleri.TarihSaat:
                return v is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss", Inv) : v;
            case AlanTurleri.Tam or AlanTurleri.Ref or AlanTurleri.Bayrak:
                // Only numeric strings are converted, with rounding: "12.6" gives 13. Other
                // strings pass through unchanged.
                return v is string && Cevir.SayisalMi(v) ? Cevir.Tam(v) : v;
            case AlanTurleri.Ondalik or AlanTurleri.Para:
                return v is string && Cevir.SayisalMi(v) ? Cevir.Ondalik(v) : v;
        }
        return v;
    }

    /// <summary>Tablonun gerçek sütunlarını, türlerine göre hazırlanmış değerleriyle verir.</summary>
    private static Kayit Sutunlar(TabloTanimi t, Kayit k)
    {
        var s = new Kayit();
        // Keys that are not real columns, such as computed fields or id, are dropped. Absent
        // fields are left out rather than written as null.
        foreach (var a in t.Gercek)
            if (k.Var(a.Ad)) s[a.Ad] = Hazirla(a, k[a.Ad]);
        return s;
    }

    private static void Zorunlular(TabloTanimi t, Kayit k, Dictionary<string, string> hatalar)
    {
        // Errors are keyed "table.field", so several item rows missing the same field collapse
        // into a single entry. The label falls back to the field name.
        foreach (var a in t.Gercek.Where(a => a.Zorunlu))
            if (Cevir.Metin(k[a.Ad]).Trim().Length == 0) hatalar[t.Ad + "." + a.Ad] = (a.Etiket.Length > 0 ? a.Etiket : a.Ad) + " zorunludur.";
    }

    /// <summary>
    /// Ekler (id null) ya da günceller (verilen alanlar saklı kaydın üstüne). Sırasıyla: KaydetOnce, zorunlu
    /// alanlar, gerçek sütunların yazımı, kalem satırları, otomatik numara, KaydetSonra — hepsi tek işlemde.
    /// </summary>
    public long Kaydet(string tablo, Kayit k, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        var t = Tanim.Tablo(tablo);
        // A null option means the defaults: not silent, with the audit flag left at its default.
        secenek ??= new KaydetSecenek();
        long sonuc = 0;
        Db.Islem(() =>
        {
            Kayit? eski = null;
            // Both a null id and 0 mean insert. An unknown id throws before anything is written.
            if (id is long i && i != 0)
                eski = Db.Satir("SELECT * FROM `" + tablo + "` WHERE `id` = ?", i) ?? throw new Hata("Kayıt bulunamadı (" + t.Etiket + " #" + i.ToString(Inv) + ").");
            // An update starts from the stored row, so fields the caller omitted keep their
            // values.
            var yeni = eski?.Kopya() ?? new Kayit();
            foreach (var (a, v) in k)
                if (a != "id") yeni[a] = Hazirla(t.Alan(a), v);
            if (eski != null) yeni["id"] = eski.Id;
            // Item rows are copied, so hooks and the id assignments below do not change the
            // caller's objects.
            var kl = kalemler?.Select(x => x.Kopya()).ToList();
            // Each before-save hook's return value replaces yeni, so later hooks and all the
            // writes see the changes.
            foreach (var once in Davranis.Onceler(tablo)) yeni = once(yeni, eski, this, kl);

            var hatalar = new Dictionary<string, string>();
            Zorunlular(t, yeni, hatalar);
            if (kl != null && t.Kalem != null)
                foreach (var kalem in kl) Zorunlular(Tanim.Tablo(t.Kalem), kalem, hatalar);
            // Validation runs after the hooks and throws DogrulamaHatasi before any row is
            // written.
            if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);

            var yaz = Sutunlar(t, yeni);
            if (eski == null)
            {
                sonuc = Db.Ekle(tablo, yaz);
                foreach (var a in t.Alanlar.Where(a => a.Tur == AlanTurleri.OtoNo && Cevir.Bos(yeni[a.Ad])))
                {
                    // The id is only known after the insert, so empty auto-number fields take a
                    // second update: id 42 gives "<year>-00042".
                    yeni[a.Ad] = Saat.Bugun.Year.ToString(Inv) + "-" + sonuc.ToString("00000", Inv);
                    Db.Guncelle(tablo, new Kayit { [a.Ad] = yeni[a.Ad] }, sonuc);
                }
            }
            else
            {
                sonuc = eski.Id;
                Db.Guncelle(tablo, yaz, sonuc);
            }
            yeni["id"] = sonuc;

            if (kl != null && t.Kalem != null && t.KalemBag != null)
            {
                var kt = Tanim.Tablo(t.Kalem);
                // These are the existing item ids of this parent. An incoming row whose id is not
                // among them, including 0 or another parent's id, is inserted as new.
                var mevcut = Db.KolonTam("SELECT `id` FROM `" + kt.Ad + "` WHERE `" + t.KalemBag + "` = ?", sonuc).ToHashSet();
                var kalan = new HashSet<long>();
                foreach (var kalem in kl)
                {
                    kalem[t.KalemBag] = sonuc;
                    var s = Sutunlar(kt, kalem);
                    if (mevcut.Contains(kalem.Id))
                    {
                        Db.Guncelle(kt.Ad, s, kalem.Id);
                        kalan.Add(kalem.Id);
                    }
                    else kalem["id"] = Db.Ekle(kt.Ad, s);
                }
                // Stored item rows missing from the incoming list are deleted, so passing an empty
                // list removes all items. Passing null leaves them untouched.
                foreach (long silinecek in mevcut.Except(kalan)) Db.SilId(kt.Ad, silinecek);
            }

            // After-save hooks receive the final record, including its id and any auto number.
            foreach (var sonra in Davranis.Sonralar(tablo)) sonra(yeni, eski, this, kl);
            // The audit text is built from the row as just written.
            if (secenek.Denetim) KayitEkle(eski == null ? "ekle" : "guncelle", tablo, sonuc, GorunumAdi(tablo, sonuc));
        });
        // Raised outside the transaction call, once it has returned.
        if (!secenek.Sessiz) Degisti?.Invoke(tablo, sonuc);
        return sonuc;
    }

    /// <summary>Kayıt ekranının silmesi: SilOnce, kalem satırları, kayıt, SilSonra.</summary>
    public void Sil(string tablo, long id)
    {
        var t = Tanim.Tablo(tablo);
        Db.Islem(() =>
        {
            // Loaded through Bul, so delete hooks see the computed fields as well.
            var k = Bul(tablo, id) ?? throw new Hata("Kayıt bulunamadı.");
            // The display name is captured before the row disappears, for the audit entry.
            string ad = GorunumAdi(tablo, id);
            foreach (var f in Davranis.SilOnceler(tablo)) f(k, this);
            if (t.Kalem != null && t.KalemBag != null)
                Db.Sorgu("DELETE FROM `" + t.Kalem + "` WHERE `" + t.KalemBag + "` = ?", id);
            Db.SilId(tablo, id);
            foreach (var f in Davranis.SilSonralar(tablo)) f(k, this);
            // Deletes are always audited. There is no silent option here.
            KayitEkle("sil", tablo, id, ad);
        });
        Degisti?.Invoke(tablo, id);
    }

    /// <summary>
    /// Changes and returns the same instance.
    /// </summary>
    private Kayit Sanallar(string tablo, Kayit k)
    {
        foreach (var (alan, f) in Davranis.Sanallar(tablo)) k[alan] = f(k, this);
        return k;
    }

    public Kayit? Bul(string tablo, long id)
    {
        var k = Db.Satir("SELECT * FROM `" + Tanim.Tablo(tablo).Ad + "` WHERE `id` = ?", id);
        return k == null ? null : Sanallar(tablo, k);
    }

    public List<Kayit> Listele(string tablo, Kosul? kosul = null, string? sira = null, int? limit = null, int atla = 0)
    {
        var p = new List<object?>();
        // The sort text is used as given. Without it, rows come in ascending id order. The
        // condition's parameters are added first, to match the order of the '?' marks.
        string sql = "SELECT * FROM `" + Tanim.Tablo(tablo).Ad + "` WHERE " + (kosul ?? new Kosul()).Sql(p) + " ORDER BY " + (string.IsNullOrWhiteSpace(sira) ? "`id` ASC" : sira);
        if (limit != null || atla > 0)
        {
            sql += " LIMIT ? OFFSET ?";
            // When only an offset is given, SQLite treats LIMIT -1 as no limit.
            p.Add(limit ?? -1);
            p.Add(atla);
        }
        return Db.Satirlar(sql, p.ToArray()).Select(k => Sanallar(tablo, k)).ToList();
    }

    public int Say(string tablo, Kosul? kosul)
    {
        var p = new List<object?>();
        return (int)Db.DegerTam("SELECT COUNT(*) FROM `" + Tanim.Tablo(tablo).Ad + "` WHERE " + (kosul ?? new Kosul()).Sql(p), p.ToArray());
    }

    public decimal Topla(string tablo, string alan, Kosul? kosul)
    {
        var p = new List<object?>();
        // COALESCE makes the sum 0 when no rows match.
        return Db.DegerOndalik("SELECT COALESCE(SUM(`" + alan + "`), 0) FROM `" + Tanim.Tablo(tablo).Ad + "` WHERE " + (kosul ?? new Kosul()).Sql(p), p.ToArray());
    }

    /// <summary>Kaydın kalem (satır) tablosundaki satırları.</summary>
    public List<Kayit> Kalemler(string tablo, long id)
    {
        var t = Tanim.Tablo(tablo);
        // A table with no item definition yields an empty list, not an error.
        if (t.Kalem == null || t.KalemBag == null) return new List<Kayit>();
        // Computed fields come from the item table's hooks, not the parent's.
        return Db.Satirlar("SELECT * FROM `" + t.Kalem + "` WHERE `" + t.KalemBag + "` = ? ORDER BY `id` ASC", id).Select(k => Sanallar(t.Kalem, k)).ToList();
    }

    /// <summary>
    /// Matches placeholders such as {ad} and captures the name.
    /// </summary>
    private static readonly Regex Yer = new(@"\{(\w+)\}", RegexOptions.CultureInvariant);

    /// <summary>Tanımdaki görünüm şablonuyla kaydın adı (örn. çocuk: "{ad} {soyad}").</summary>
    public string GorunumAdi(string tablo, long id)
    {
        // kullanici is not in the definition, so its name comes from ad_soyad.
        if (tablo == "kullanici") return KullaniciAdi(id);
        var t = Tanim.Tablo(tablo);
        var k = Db.Satir("SELECT * FROM `" + t.Ad + "` WHERE `id` = ?", id);
        if (k == null) return "";
        // Each placeholder is replaced through Goster, so option codes, dates and refs show as
        // text. Missing fields give "".
        string ad = t.Gorunum == null ? "" : Yer.Replace(t.Gorunum, m => Goster(tablo, m.Groups[1].Value, k[m.Groups[1].Value])).Trim();
        // An empty result falls back to "<label> #<id>".
        return ad.Length > 0 ? ad : t.Etiket + " #" + id.ToString(Inv);
    }

    /// <summary>Değerin ekranda/belgede gösterimi: seçenek etiketi, gg.aa.yyyy, para, Evet/Hayır, bağlı kaydın adı.</summary>
    public string Goster(string tablo, string alan, object? deger)
    {
        // Empty values return "" before any field lookup.
        if (Cevir.Metin(deger).Trim().Length == 0) return "";
        var a = Tanim.Tablo(tablo).Alan(alan);
        // Unknown fields are shown as plain text. Computed fields use their Bicim type for
        // formatting.
        string tur = a == null ? AlanTurleri.Metin : a.Tur == AlanTurleri.Sanal ? a.Bicim ?? AlanTurleri.Metin : a.Tur;
        switch (tur)
        {
            case AlanTurleri.Secim:
                // A stored code maps to its label. An unknown code is shown raw.
                return a!.Secenekler != null && a.Secenekler.TryGetValue(Cevir.Metin(deger), out var e) ? e : Cevir.Metin(deger);
            case AlanTurleri.Coklu:
                return string.Join(", ", Cevir.Metin(deger).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(x => a!.Secenekler != null && a.Secenekler.TryGetValue(x, out var y) ? y : x));
            case AlanTurleri.Tarih:
            case AlanTurleri.TarihSaat:
                return Tr.TarihBicim(deger);
            case AlanTurleri.Para:
                return Tr.ParaBicim(deger, "₺");
            case AlanTurleri.Ondalik:
                return Tr.SayiKisa(deger, 2);
            case AlanTurleri.Bayrak:
                return Cevir.Bos(deger) ? "Hayır" : "Evet";
            case AlanTurleri.Ref:
                // A ref shows the referenced record's display name, which may in turn format
                // further refs.
                return a!.RefTablo == null ? Cevir.Metin(deger) : GorunumAdi(a.RefTablo, Cevir.Tam(deger));
        }
        return Cevir.Metin(deger);
    }

    /// <summary>KVKK: tabloyu yazabilen kullanıcıya açık, diğerlerine maskeli.</summary>
    public string KvkkMetin(string tablo, string alan, string deger)
        => Kimlik.Izin(tablo, "yaz") ? deger : new string('•', Math.Max(4, (deger ?? "").Length));

    // ═══════════════════ ayarlar ═══════════════════

    public object? Ayar(string anahtar, object? varsayilan) => Db.Deger("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar) ?? varsayilan;
    /// <summary>
    /// Every value is stored as Metin text. INSERT OR REPLACE overwrites an existing key.
    /// </summary>
    public void AyarYaz(string anahtar, object deger) => Db.Sorgu("INSERT OR REPLACE INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?)", anahtar, Cevir.Metin(deger));
    /// <summary>
    /// An empty stored string counts as unset and falls back to the default.
    /// </summary>
    public object? SektorAyar(string anahtar, object? varsayilan) => Ayar(anahtar, null) is { } v && Cevir.Metin(v).Length > 0 ? v : varsayilan;
    /// <summary>
    /// A non-numeric stored value also falls back to the default.
    /// </summary>
    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan) => SektorAyar(anahtar, null) is { } v && Cevir.SayisalMi(v) ? Cevir.Ondalik(v) : varsayilan;
    public long SektorAyarTam(string anahtar, long varsayilan) => SektorAyar(anahtar, null) is { } v && Cevir.SayisalMi(v) ? Cevir.Tam(v) : varsayilan;

    // ═══════════════════ kullanıcılar ═══════════════════

    private static string Ozet(string sifre, byte[] tuz) => Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, 100_000, HashAlgorithmName.SHA256, 32));

    public long KullaniciOlustur(string adSoyad, string eposta, string sifre, string rol)
    {
        // Lowercased and trimmed, matching how Giris looks the address up.
        eposta = eposta.Trim().ToLowerInvariant();
        if (adSoyad.Trim().Length == 0 || eposta.Length == 0) throw new Hata("Ad soyad ve e-posta gerekli.");
        if (sifre.Length < 6) throw new Hata("Şifre en az 6 karakter olmalı.");
        if (!Tanim.Roller.ContainsKey(rol)) throw new Hata("Tanımsız rol: " + rol);
        // The duplicate check runs before the insert so the caller gets a readable Hata.
        if (Db.DegerTam("SELECT COUNT(*) FROM `kullanici` WHERE `eposta` = ?", eposta) > 0) throw new Hata("Bu e-posta ile kullanıcı zaten var.");
        // A new 16-byte salt per user. It is stored as "salt:hash", both in Base64.
        byte[] tuz = RandomNumberGenerator.GetBytes(16);
        return Db.Ekle("kullanici", new Kayit { ["ad_soyad"] = adSoyad.Trim(), ["eposta"] = eposta, ["sifre"] = Convert.ToBase64String(tuz) + ":" + Ozet(sifre, tuz), ["rol"] = rol, ["aktif"] = 1 });
    }

    /// <summary>
    /// An unknown id gives "".
    /// </summary>
    public string KullaniciAdi(long id) => Db.DegerMetin("SELECT `ad_soyad` FROM `kullanici` WHERE `id` = ?", id) ?? "";

    /// <summary>E-posta ve şifre doğruysa Kimlik'i o kullanıcıya bağlar.</summary>
    public bool Giris(string eposta, string sifre)
    {
        // Only active accounts can log in.
        var k = Db.Satir("SELECT * FROM `kullanici` WHERE `eposta` = ? AND `aktif` = 1", eposta.Trim().ToLowerInvariant());
        string[] parca = (k?.Metin("sifre") ?? "").Split(':');
        // A missing user or a stored password without exactly one ':' returns false.
        if (k == null || parca.Length != 2) return false;
        byte[] beklenen = Convert.FromBase64String(parca[1]);
        byte[] gelen = Convert.FromBase64String(Ozet(sifre, Convert.FromBase64String(parca[0])));
        // Fixed-time comparison, so the time taken does not depend on how many bytes match.
        if (!CryptographicOperations.FixedTimeEquals(beklenen, gelen)) return false;
        // The hash is removed before the record becomes the session user.
        k.Sil("sifre");
        Kimlik.Kullanici = k;
        return true;
    }

    // ═══════════════════ kayıt defteri, bildirim, dosyalar ═══════════════════

    public void KayitEkle(string islemKodu, string tablo, long id, string aciklama)
        => Db.Ekle("islem_kaydi", new Kayit { ["zaman"] = Tr.Simdi(), ["kullanici_id"] = Kimlik.KullaniciId, ["islem"] = islemKodu, ["tablo"] = tablo, ["kayit_id"] = id, ["aciklama"] = aciklama });

    /// <summary>
    /// With no subscribers nothing happens.
    /// </summary>
    public void Bildir(string tur, string mesaj) => Bildirildi?.Invoke(tur, mesaj);

    /// <summary>Testlerde: koşul tutmazsa test başarısız olur.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new Exception(mesaj);
    }

    /// <summary>Saklı dosya adı → veri klasöründeki yolu (yoksa null).</summary>
    public string? DosyaYolu(string? yol)
    {
        if (string.IsNullOrWhiteSpace(yol)) return null;
        // Only the file-name part of yol is used, so "a/b/x.pdf" resolves to dosyalar/x.pdf. A
        // missing file gives null.
        string p = Path.Combine(VeriKlasoru, "dosyalar", Path.GetFileName(yol));
        return File.Exists(p) ? p : null;
    }

    /// <summary>Bir dosyayı veri klasörüne kopyalar; saklanacak adını verir.</summary>
    public string DosyaEkle(string kaynak)
    {
        string klasor = Path.Combine(VeriKlasoru, "dosyalar");
        // Creates the folder on first use. It does nothing if the folder already exists.
        Directory.CreateDirectory(klasor);
        // Twelve hex characters of a new GUID plus the source's extension.
        string ad = Guid.NewGuid().ToString("N")[..12] + Path.GetExtension(kaynak);
        // File.Copy without overwrite throws if the generated name already exists.
        File.Copy(kaynak, Path.Combine(klasor, ad));
        return ad;
    }
}
