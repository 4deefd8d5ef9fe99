using System.Globalization;
using System.IO;
using ClosedXML.Excel;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Excel'e dışa aktarım (ClosedXML). WPF türü tutmaz: testlerde de çalışır.</summary>
public static class DisaAktar
{
    private const string OndalikBicim = "#,##0.00";

    /// <summary>
    /// &lt;VeriKlasoru&gt;/&lt;dosyaAdi&gt;(.xlsx) yazar: 1. satır başlık, 2. satır kalın sütun başlıkları, sonra satırlar
    /// (tam sayılar sayı, ondalıklar #,##0.00 biçimli sayı, tarihler tarih, gerisi metin); sütunlar içeriğe
    /// göre genişler. Sonra dosyayı açar; açılamazsa kullanıcıya yerini söyler.
    /// </summary>
    public static void Tablo(Uygulama app, string dosyaAdi, string baslik, IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        string ad = Path.GetFileName((dosyaAdi ?? "").Trim());
        if (ad.Length == 0) ad = "disa-aktarim";
        foreach (char c in Path.GetInvalidFileNameChars()) ad = ad.Replace(c, '_');
        if (!ad.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) ad += ".xlsx";
        Directory.CreateDirectory(app.VeriKlasoru);
        string yol = Path.Combine(app.VeriKlasoru, ad);

        var b = (basliklar ?? Array.Empty<string>()).ToList();
        using (var wb = new XLWorkbook())
        {
            var ws = wb.Worksheets.Add(SayfaAdi(baslik));
            ws.Cell(1, 1).Value = baslik ?? "";
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 14;

            for (int i = 0; i < b.Count; i++) ws.Cell(2, i + 1).Value = b[i] ?? "";
            int sutun = b.Count, satir = 2;
            foreach (var s in satirlar ?? Array.Empty<IReadOnlyList<object?>>())
            {
                if (s == null) continue;
                satir++;
                for (int i = 0; i < s.Count; i++) Yaz(ws.Cell(satir, i + 1), s[i]);
                sutun = Math.Max(sutun, s.Count);
            }

            if (sutun > 0)
            {
                var ust = ws.Range(2, 1, 2, sutun);
                ust.Style.Font.Bold = true;
                ust.Style.Fill.BackgroundColor = XLColor.FromHtml("#E8EEF4");
                ust.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                if (satir > 2) ws.Range(2, 1, satir, sutun).SetAutoFilter();
                ws.SheetView.FreezeRows(2);
                // Başlık satırı (uzun) genişliğe katılmaz.
                ws.Columns(1, sutun).AdjustToContents(2, satir, 6, 60);
                // Süzgeç düğmesi başlığın üstüne binmesin.
                foreach (var c in ws.Columns(1, sutun)) c.Width += 2;
            }

            try
            {
                wb.SaveAs(yol);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                app.Bildir("hata", "Dosya yazılamadı (başka bir programda açık olabilir): " + yol);
                return;
            }
        }

        if (Ileti.Ac(yol)) app.Bildir("basari", "Excel dosyası hazırlandı: " + yol);
        else app.Bildir("bilgi", "Excel dosyası kaydedildi (açılamadı): " + yol);
    }

    private static void Yaz(IXLCell hucre, object? v)
    {
        switch (v)
        {
            case null or DBNull:
                hucre.Value = Blank.Value;
                break;
            case decimal m:
                hucre.Value = m;
                hucre.Style.NumberFormat.Format = OndalikBicim;
                break;
            case double or float:
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                if (double.IsFinite(d)) { hucre.Value = d; hucre.Style.NumberFormat.Format = OndalikBicim; }
                else hucre.Value = "";
                break;
            case long or int or short or byte or sbyte or uint or ushort or ulong:
                hucre.Value = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                break;
            case bool e:
                hucre.Value = e ? "Evet" : "Hayır";
                break;
            case DateTime t:
                hucre.Value = t;
                hucre.Style.DateFormat.Format = t.TimeOfDay == TimeSpan.Zero ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm";
                break;
            default:
                // Metin metin kalır (TCKN, "1234,50" gibi biçimli tutarlar da): ClosedXML çevirmez.
                hucre.Value = Cevir.Metin(v);
                break;
        }
    }

    /// <summary>Excel sayfa adı: en çok 31 karakter, : \ / ? * [ ] olmadan.</summary>
    private static string SayfaAdi(string? baslik)
    {
        string s = new((baslik ?? "").Where(c => c is not (':' or '\\' or '/' or '?' or '*' or '[' or ']')).ToArray());
        s = s.Trim().Trim('\'');
        if (s.Length > 31) s = s[..31];
        return s.Length > 0 ? s : "Sayfa1";
    }
}
