/*
 * Builds a printable A4 HTML page by appending markup fragments to a private body buffer, one
 * fragment per element call, in call order. Html then wraps that body in a full document with an
 * embedded stylesheet and a header carrying the company, the title and a date. Nested content for
 * Kutu and IkiSutun is written by a fresh headerless instance, and only its body markup is spliced
 * in. The static Yaz is the entry point: it looks up the registered writer for a document key,
 * runs it on a new instance, and saves the finished page under the data folder.
 */
using System.Globalization;
using System.IO;
using System.Text;
using CY.Veri;

namespace CY.Belge;

/// <summary>
/// Yazdırılacak tek bir HTML sayfası (A4) kurar: üstte kurumun adı ve belgenin başlığı, altında belge
/// yazarının çağırdıkları (paragraf, kutu, iki sütun, tanım tablosu, tablo, toplamlar, not, kutular, imzalar).
/// Verilen her metin HTML'e kaçırılır; **x** kalın yazılır (kullanıcı metni BelgeBicim.Kacis'tan geçer).
/// Kutu ve IkiSutun'un içine verilen yazıcılar da BelgeYazici'dır; yalnız gövde yazarlar.
/// </summary>
public sealed class BelgeYazici
{
    /// <summary>
    /// Invariant culture keeps numbers such as font sizes and record ids machine-independent, so a
    /// size is always written as "8.5" and never "8,5", which CSS would reject.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>Gövde metninin punto büyüklüğü (Paragraf'ın varsayılanı).</summary>
    public const double VarsayilanBoyut = 10;

    /// <summary>
    /// The buffer is only ever appended to and never cleared. Html reads it without consuming it,
    /// so calling Html twice gives the same body.
    /// </summary>
    private readonly StringBuilder _govde = new();

    public BelgeYazici(string firma, string baslik)
    {
        // Null arguments become empty strings, so Html's length check on Firma and its string
        // concatenation never meet null.
        Firma = firma ?? "";
        Baslik = baslik ?? "";
    }

    /// <summary>Kutu ve sütun içleri için: başlıksız, yalnız gövde.</summary>
    private BelgeYazici() : this("", "") { }

    public string Firma { get; }
    public string Baslik { get; }

    private static string M(string? s) => BelgeBicim.Satir(s);
    private static string D(string? s) => BelgeBicim.Html(s);

    /// <summary>
    /// Runs the caller's action on a throwaway instance and returns only that instance's body
    /// markup. A null action yields an empty string, so the enclosing box or column is still
    /// emitted, just empty.
    /// </summary>
    private static string Ic(Action<BelgeYazici>? icerik)
    {
        var alt = new BelgeYazici();
        icerik?.Invoke(alt);
        return alt._govde.ToString();
    }

    // ═══════════════════ gövde öğeleri ═══════════════════

    public void Paragraf(string metin, Hiza hiza = Hiza.Sol, double boyut = VarsayilanBoyut, bool justify = false)
    {
        // Justify wins over hiza. Hiza.Sol adds no rule because left alignment is already the
        // default.
        var stil = new List<string>();
        if (justify) stil.Add("text-align:justify");
        else if (hiza == Hiza.Orta) stil.Add("text-align:center");
        else if (hiza == Hiza.Sag) stil.Add("text-align:right");
        // A size is written only when it is positive and differs from the default. For example,
        // 8.5 gives "font-size:8.5pt" and 12.345 rounds to "12.35pt" under "0.##", while 0, a
        // negative value or 10 leave the stylesheet's 10pt in force.
        if (boyut > 0 && boyut != VarsayilanBoyut) stil.Add("font-size:" + boyut.ToString("0.##", Inv) + "pt");
        // The style attribute is added only when at least one rule was collected, so a plain
        // paragraph stays a bare <p>.
        _govde.Append("<p").Append(stil.Count > 0 ? " style=\"" + string.Join(";", stil) + "\"" : "")
              .Append('>').Append(M(metin)).Append("</p>\n");
    }

    public void Not(string metin) => _govde.Append("<p class=\"not\">").Append(M(metin)).Append("</p>\n");

    public void Kutu(string baslik, Action<BelgeYazici> icerik)
    {
        _govde.Append("<section class=\"kutu\">");
        // The heading is skipped only for a null or empty title; a whitespace-only title still
        // produces an h2.
        if (!string.IsNullOrEmpty(baslik)) _govde.Append("<h2>").Append(M(baslik)).Append("</h2>");
        // Ic runs the inner action at this point, so the nested writes happen during this call and
        // land between the heading and the closing tag.
        _govde.Append('\n').Append(Ic(icerik)).Append("</section>\n");
    }

    /// <summary>
    /// Each column gets its own nested writer; the left action runs to completion before the right
    /// one starts.
    /// </summary>
    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag)
        => _govde.Append("<div class=\"iki-sutun\"><div>\n").Append(Ic(sol)).Append("</div><div>\n").Append(Ic(sag)).Append("</div></div>\n");

    /// <summary>Yan yana kutular; her satır ayrı bir çizgi.</summary>
    public void Kutular(params KutuIcerigi[] kutular)
    {
        _govde.Append("<div class=\"kutular\">");
        // A null array produces an empty flex container, and null entries are skipped.
        foreach (var k in kutular ?? Array.Empty<KutuIcerigi>())
        {
            if (k == null) continue;
            _govde.Append("<section class=\"kutu\"><h2>").Append(M(k.Baslik)).Append("</h2>");
            foreach (var s in k.Satirlar) _govde.Append("<div class=\"satir\">").Append(M(s)).Append("</div>");
            _govde.Append("</section>");
        }
        _govde.Append("</div>\n");
    }

    /// <summary>Etiket → değer satırları.</summary>
    public void TanimTablosu(IEnumerable<(string Etiket, string Deger)> satirlar)
    {
        _govde.Append("<table class=\"tanim\">");
        // A null sequence still produces an empty table element.
        foreach (var (etiket, deger) in satirlar ?? Array.Empty<(string, string)>())
            _govde.Append("<tr><th>").Append(M(etiket)).Append("</th><td>").Append(M(deger)).Append("</td></tr>");
        _govde.Append("</table>\n");
    }

    /// <summary>Başlıklı tablo; hizalar sağa yaslanan sütunların sıra numaraları (0'dan).</summary>
    public void Tablo(IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, int[]? hizalar = null)
    {
        // The headers are materialised once because they are both counted and indexed below.
        var b = (basliklar ?? Array.Empty<string>()).ToList();
        // Indices that match no column simply never match, so out-of-range entries are harmless.
        var sag = new HashSet<int>(hizalar ?? Array.Empty<int>());
        // The same alignment test is applied to th and td, so each header lines up with its
        // column.
        string Hucre(string etiket, int i, string? s) =>
            "<" + etiket + (sag.Contains(i) ? " class=\"sag\"" : "") + ">" + M(s) + "</" + etiket + ">";

        _govde.Append("<table class=\"liste\"><thead><tr>");
        for (int i = 0; i < b.Count; i++) _govde.Append(Hucre("th", i, b[i]));
        _govde.Append("</tr></thead><tbody>");
        // Only non-null rows are counted, so a sequence containing nothing but nulls still gets
        // the placeholder row.
        int n = 0;
        foreach (var satir in satirlar ?? Array.Empty<IReadOnlyList<string>>())
        {
            if (satir == null) continue;
            _govde.Append("<tr>");
            // A row is as wide as the larger of the header count and its own cell count. With 3
            // headers, a 2-cell row is padded with one empty td, while a 4-cell row keeps its
            // fourth cell under no header.
            for (int i = 0; i < Math.Max(b.Count, satir.Count); i++) _govde.Append(Hucre("td", i, i < satir.Count ? satir[i] : ""));
            _govde.Append("</tr>");
            n++;
        }
        // The placeholder spans every header column, with a minimum of 1; with no headers it gets
        // colspan 1.
        if (n == 0) _govde.Append("<tr><td class=\"bos\" colspan=\"").Append(Math.Max(1, b.Count).ToString(Inv)).Append("\">—</td></tr>");
        _govde.Append("</tbody></table>\n");
    }

    /// <summary>Sağa yaslı toplam satırları; birden çok satır varsa sonuncusu (genel toplam) vurgulanır.</summary>
    public void Toplamlar(params (string Etiket, string Deger)[] satirlar)
    {
        // A null array renders as an empty totals table rather than throwing.
        satirlar ??= Array.Empty<(string, string)>();
        _govde.Append("<table class=\"toplamlar\">");
        // Only the last row gets the "genel" class, and only when there are at least two rows.
        // With three rows the third is emphasised; a single row stays plain.
        for (int i = 0; i < satirlar.Length; i++)
            _govde.Append(i == satirlar.Length - 1 && satirlar.Length > 1 ? "<tr class=\"genel\">" : "<tr>")
                  .Append("<th>").Append(M(satirlar[i].Etiket)).Append("</th><td>").Append(M(satirlar[i].Deger)).Append("</td></tr>");
        _govde.Append("</table>\n");
    }

    /// <summary>
    /// İmza blokları yan yana. Adlar ve başlıklar düz metindir (** biçim sayılmaz): çağıranlar buraya kayıttaki
    /// adı doğrudan verir.
    /// </summary>
    public void Imzalar(params Imza[] imzalar)
    {
        _govde.Append("<div class=\"imzalar\">");
        foreach (var i in imzalar ?? Array.Empty<Imza>())
        {
            if (i == null) continue;
            // These fields go through D rather than M. A null Etiket becomes empty, so the label
            // div is still present and the signature blocks stay vertically aligned.
            _govde.Append("<div class=\"imza\"><div class=\"imza-baslik\">").Append(D(i.Baslik)).Append("</div>")
                  .Append("<div class=\"imza-ad\">").Append(D(i.Ad)).Append("</div>")
                  .Append("<div class=\"imza-cizgi\"></div>")
                  .Append("<div class=\"imza-etiket\">").Append(D(i.Etiket ?? "")).Append("</div></div>");
        }
        _govde.Append("</div>\n");
    }

    // ═══════════════════ sayfa ═══════════════════

    private const string Stil = """
        @page { size: A4; margin: 14mm 14mm 16mm; }
        * { box-sizing: border-box; }
        body { font-family: "Segoe UI", Arial, "Helvetica Neue", sans-serif; font-size: 10pt; line-height: 1.4; color: #1d1d1f;
               margin: 0 auto; padding: 10mm; max-width: 210mm; background: #fff; }
        header { display: flex; justify-content: space-between; align-items: flex-end; border-bottom: 2px solid #333;
                 padding-bottom: 6px; margin-bottom: 12px; }
        header .firma { font-size: 13pt; font-weight: 600; }
        header h1 { font-size: 15pt; margin: 2px 0 0; }
        header .tarih { font-size: 9pt; color: #555; white-space: nowrap; }
        p { margin: 4px 0; }
        .not { font-size: 8.5pt; color: #444; }
        .kutu { border: 1px solid #999; border-radius: 4px; padding: 6px 9px; margin: 8px 0; }
        .kutu h2 { font-size: 10.5pt; margin: 0 0 5px; padding-bottom: 3px; border-bottom: 1px solid #ccc; }
        .iki-sutun, .kutular { display: flex; gap: 10px; }
        .iki-sutun > div, .kutular > .kutu { flex: 1 1 0; min-width: 0; }
        .iki-sutun > div { display: flex; flex-direction: column; }
        .iki-sutun > div > .kutu { flex: 1 1 auto; }
        table { border-collapse: collapse; width: 100%; }
        table.tanim th { text-align: left; font-weight: 600; width: 38%; padding: 2px 6px 2px 0; vertical-align: top; }
        table.tanim td { padding: 2px 0; vertical-align: top; }
        table.liste { margin: 4px 0; }
        table.liste th { text-align: left; border-bottom: 1.5px solid #555; padding: 3px 5px; font-size: 9pt; }
        table.liste td { border-bottom: 1px solid #ddd; padding: 3px 5px; vertical-align: top; }
        table.liste .sag, table.toplamlar td { text-align: right; white-space: nowrap; }
        table.liste td.bos { text-align: center; color: #777; }
        table.toplamlar { width: auto; margin: 6px 0 4px auto; }
        table.toplamlar th { text-align: right; font-weight: normal; padding: 2px 12px 2px 0; }
        table.toplamlar td { padding: 2px 0; min-width: 28mm; }
        table.toplamlar tr.genel th, table.toplamlar tr.genel td { font-weight: 700; border-top: 1.5px solid #555; padding-top: 4px; }
        .imzalar { display: flex; gap: 24px; margin-top: 22px; }
        .imza { flex: 1 1 0; text-align: center; }
        .imza-baslik { font-weight: 600; }
        .imza-ad { min-height: 1.4em; }
        .imza-cizgi { border-bottom: 1px solid #333; height: 16mm; margin: 0 10%; }
        .imza-etiket { font-size: 8.5pt; color: #555; margin-top: 2px; }
        .yazdir { position: fixed; top: 8px; right: 8px; padding: 6px 14px; font-size: 10pt; cursor: pointer; }
        @media print {
          body { padding: 0; max-width: none; }
          .yazdir { display: none; }
          .kutu, tr, .imzalar, .kutular, .iki-sutun { break-inside: avoid; page-break-inside: avoid; }
          thead { display: table-header-group; }
        }
        """;

    /// <summary>Tam sayfa: UTF-8, A4 baskı biçimli HTML.</summary>
    public string Html()
    {
        // The page title is "Baslik — Firma", or just Baslik when the company name is empty.
        string baslik = Baslik + (Firma.Length > 0 ? " — " + Firma : "");
        // The extra 4096 characters of capacity roughly cover the wrapper and stylesheet, so the
        // builder rarely has to regrow.
        var sb = new StringBuilder(_govde.Length + 4096);
        sb.Append("<!DOCTYPE html>\n<html lang=\"tr\">\n<head>\n<meta charset=\"utf-8\">\n")
          .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
          .Append("<title>").Append(D(baslik)).Append("</title>\n<style>\n").Append(Stil).Append("</style>\n</head>\n<body>\n")
          .Append("<button class=\"yazdir\" type=\"button\" onclick=\"window.print()\">Yazdır</button>\n")
          .Append("<header><div><div class=\"firma\">").Append(D(Firma)).Append("</div><h1>").Append(D(Baslik)).Append("</h1></div>")
          .Append("<div class=\"tarih\">").Append(D(Tr.TarihBicim(Tr.Bugun()))).Append("</div></header>\n<main>\n")
          .Append(_govde)
          .Append("</main>\n</body>\n</html>\n");
        return sb.ToString();
    }

    /// <summary>
    /// Kayıt işleminin belgesi: kayıtlı yazarı (Davranis.Belgeler[belge]) kayda uygular, sayfayı
    /// &lt;VeriKlasoru&gt;/belgeler/&lt;belge&gt;-&lt;id&gt;.html olarak yazar ve yolunu verir (açmak ekranın işi).
    /// </summary>
    public static string Yaz(Uygulama app, string belge, Kayit kayit)
    {
        // An unknown document key throws before anything is built or written.
        if (!app.Davranis.Belgeler.TryGetValue(belge, out var yazar)) throw new Hata("Tanımsız belge: " + belge);
        // The trimmed company setting becomes the header line.
        string firma = Cevir.Metin(app.Ayar("firma_adi", null)).Trim();
        // The title comes from the first operation, across all tables, whose Belge matches this
        // key. If several match, the enumeration order of Tablolar.Values decides; if none match
        // or the label is blank, the key itself is used.
        string? etiket = app.Tanim.Tablolar.Values.SelectMany(t => t.Islemler).FirstOrDefault(i => i.Belge == belge)?.Etiket;
        var b = new BelgeYazici(firma, string.IsNullOrWhiteSpace(etiket) ? belge : etiket);
        // The registered writer fills the body here; Html must come after it so the page includes
        // that content.
        yazar(b, kayit, app);

        string klasor = Path.Combine(app.VeriKlasoru, "belgeler");
        // CreateDirectory does nothing if the folder already exists, so this is safe on every
        // call.
        Directory.CreateDirectory(klasor);
        string ad = belge + "-" + kayit.Id.ToString(Inv) + ".html";
        // Every character invalid in a file name becomes '_'. For example, key "fatura/ozet" with
        // id 42 gives "fatura_ozet-42.html".
        foreach (char c in Path.GetInvalidFileNameChars()) ad = ad.Replace(c, '_');
        string yol = Path.Combine(klasor, ad);
        // The file is UTF-8 without a BOM, matching the page's charset meta. An existing file for
        // the same key and id is overwritten.
        File.WriteAllText(yol, b.Html(), new UTF8Encoding(false));
        return yol;
    }
}
