using System.Diagnostics;

namespace CY.Arayuz;

/// <summary>Bağlantı ve dosyaları sistemin ilgili programıyla açar (WPF türü içermez).</summary>
public static class Ileti
{
    /// <summary>Bağlantıyı (örn. wa.me) ya da dosyayı sistemin programıyla açar.</summary>
    public static void Baglanti(string url) => Ac(url);

    /// <summary>Yolu/bağlantıyı kabukla açar; açılamazsa false.</summary>
    public static bool Ac(string yol)
    {
        if (string.IsNullOrWhiteSpace(yol)) return false;
        try
        {
            using var p = Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
