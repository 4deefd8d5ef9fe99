using System.Windows;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>
/// Uygulamanın renk teması: ekran öğeleri fırçaları SetResourceReference ile bu anahtarlardan alır.
/// Yüzeyler: BackgroundBrush, CardBrush, CardAltBrush, LineBrush, HoverBrush, TextBrush, MutedTextBrush.
/// Renkler (koyu / açık): AccentBrush / AccentLightBrush (+ OnAccentBrush: renkli zemin üstündeki yazı),
/// DangerBrush / DangerLightBrush, SuccessBrush / SuccessLightBrush, WarningBrush / WarningLightBrush,
/// InfoBrush / InfoLightBrush, OrangeBrush / OrangeLightBrush, PurpleBrush / PurpleLightBrush,
/// NeutralBrush / NeutralLightBrush.
/// </summary>
public static class Tema
{
    /// <summary>Fırçaları sözlüğe (Application.Resources) yazar; anaRenk markanın rengidir ("#be185d").</summary>
    public static void Uygula(ResourceDictionary r, string anaRenk)
    {
        Color ana = Coz(anaRenk) ?? Color.FromRgb(0x25, 0x63, 0xeb);
        void Yaz(string anahtar, Color c)
        {
            var f = new SolidColorBrush(c);
            f.Freeze();
            r[anahtar] = f;
        }

        Yaz("BackgroundBrush", Hex(0xf5, 0xf6, 0xfa));
        Yaz("CardBrush", Colors.White);
        Yaz("CardAltBrush", Hex(0xf8, 0xfa, 0xfc));
        Yaz("LineBrush", Hex(0xe2, 0xe8, 0xf0));
        Yaz("HoverBrush", Karistir(ana, Colors.White, 0.93));
        Yaz("TextBrush", Hex(0x0f, 0x17, 0x2a));
        Yaz("MutedTextBrush", Hex(0x64, 0x74, 0x8b));
        Yaz("OnAccentBrush", Colors.White);

        Yaz("AccentBrush", ana);
        Yaz("AccentLightBrush", Karistir(ana, Colors.White, 0.88));
        Yaz("DangerBrush", Hex(0xdc, 0x26, 0x26));
        Yaz("DangerLightBrush", Hex(0xfe, 0xe2, 0xe2));
        Yaz("SuccessBrush", Hex(0x16, 0xa3, 0x4a));
        Yaz("SuccessLightBrush", Hex(0xdc, 0xfc, 0xe7));
        Yaz("WarningBrush", Hex(0xa1, 0x62, 0x07));
        Yaz("WarningLightBrush", Hex(0xfe, 0xf3, 0xc7));
        Yaz("InfoBrush", Hex(0x25, 0x63, 0xeb));
        Yaz("InfoLightBrush", Hex(0xdb, 0xea, 0xfe));
        Yaz("OrangeBrush", Hex(0xea, 0x58, 0x0c));
        Yaz("OrangeLightBrush", Hex(0xff, 0xed, 0xd5));
        Yaz("PurpleBrush", Hex(0x7c, 0x3a, 0xed));
        Yaz("PurpleLightBrush", Hex(0xed, 0xe9, 0xfe));
        Yaz("NeutralBrush", Hex(0x47, 0x55, 0x69));
        Yaz("NeutralLightBrush", Hex(0xf1, 0xf5, 0xf9));
    }

    /// <summary>Renk adı (kirmizi, sari, yesil, mavi, turuncu, mor, gri, ana) ya da bildirim türü → (koyu, açık) fırça anahtarı.</summary>
    internal static (string Koyu, string Acik) Renk(string? ad) => ad switch
    {
        "kirmizi" or "hata" or "tehlike" => ("DangerBrush", "DangerLightBrush"),
        "sari" or "uyari" => ("WarningBrush", "WarningLightBrush"),
        "yesil" or "basari" => ("SuccessBrush", "SuccessLightBrush"),
        "mavi" or "bilgi" => ("InfoBrush", "InfoLightBrush"),
        "turuncu" => ("OrangeBrush", "OrangeLightBrush"),
        "mor" => ("PurpleBrush", "PurpleLightBrush"),
        "ana" => ("AccentBrush", "AccentLightBrush"),
        _ => ("NeutralBrush", "NeutralLightBrush"),
    };

    private static Color Hex(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

    private static Color? Coz(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        try { return ColorConverter.ConvertFromString(metin.Trim()) is Color c ? c : null; }
        catch (Exception e) when (e is FormatException or NotSupportedException) { return null; }
    }

    private static Color Karistir(Color a, Color b, double oran) => Color.FromRgb(
        (byte)Math.Round(a.R + (b.R - a.R) * oran),
        (byte)Math.Round(a.G + (b.G - a.G) * oran),
        (byte)Math.Round(a.B + (b.B - a.B) * oran));
}
