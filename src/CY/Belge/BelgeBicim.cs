using System.Text;
using System.Text.RegularExpressions;

namespace CY.Belge;

/// <summary>Paragraf hizası.</summary>
public enum Hiza { Sol, Orta, Sag }

/// <summary>İmza bloğu: başlık (örn. "Veli"), ad ve çizginin altındaki etiket (örn. "İmza").</summary>
public sealed class Imza
{
    public Imza(string baslik, string ad, string? etiket = null)
    {
        Baslik = baslik ?? "";
        Ad = ad ?? "";
        Etiket = etiket;
    }

    public string Baslik { get; }
    public string Ad { get; }
    public string? Etiket { get; }
}

/// <summary>Yan yana kutulardan biri (BelgeYazici.Kutular): başlık ve satırlar (satırlarda **kalın** geçerli).</summary>
public sealed class KutuIcerigi
{
    public KutuIcerigi(string baslik, IEnumerable<string> satirlar)
    {
        Baslik = baslik ?? "";
        Satirlar = (satirlar ?? Array.Empty<string>()).Select(s => s ?? "").ToList();
    }

    public string Baslik { get; }
    public IReadOnlyList<string> Satirlar { get; }
}

/// <summary>
/// Belge metninin biçimi. Yazıcıya verilen her metin çıktıda HTML'e kaçırılır ve içindeki **x** kalın yazılır.
/// Kullanıcının yazdığı metin Kacis'tan geçer: içindeki yıldızlar kalın ayrıştırıcısının görmediği bir işarete
/// döner ve sayfada yine "*" olarak görünür.
/// </summary>
public static class BelgeBicim
{
    /// <summary>Kacis'ın yıldız yerine koyduğu işaret (Unicode özel kullanım alanı).</summary>
    internal const char Yildiz = '\uE02A';

    private static readonly Regex Kalin = new(@"\*\*(.+?)\*\*", RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>Kullanıcı metnini belgeye hazırlar: ** biçim sayılmaz, olduğu gibi görünür.</summary>
    public static string Kacis(string metin) => (metin ?? "").Replace('*', Yildiz);

    /// <summary>&amp; &lt; &gt; " ' kaçırılır; diğer karakterler (Türkçe harfler) olduğu gibi kalır.</summary>
    public static string Html(string? metin)
    {
        var sb = new StringBuilder((metin ?? "").Length + 8);
        foreach (char c in metin ?? "")
        {
            switch (c)
            {
                case '&': sb.Append("&amp;"); break;
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                case '"': sb.Append("&quot;"); break;
                case '\'': sb.Append("&#39;"); break;
                case Yildiz: sb.Append("&#42;"); break;
                case '\r': break;
                case '\n': sb.Append("<br>"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>Yazıcı metni → HTML: kaçırır, **x** → &lt;b&gt;x&lt;/b&gt;. Kacis'lı yıldızlar &amp;#42; olur.</summary>
    public static string Satir(string? metin) => Kalin.Replace(Html(metin), m => "<b>" + m.Groups[1].Value + "</b>");
}
