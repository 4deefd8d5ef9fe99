using CY.Veri;

namespace CY.Arayuz;

/// <summary>Ekranlardan yapılan kayıt işlemleri: hatayı kullanıcıya bildirme ve açık ekranları tazeleme.</summary>
public static class KayitIslemleri
{
    /// <summary>Duyur'da yükselir (tablo, id; id 0 = tablonun tamamı). Ekran sunucusu dinler ve o tabloyu gösteren ekranları yeniden çizer.</summary>
    public static event Action<string, long>? Duyuruldu;

    /// <summary>İşlemi yürütür; Hata gelirse mesajını (DogrulamaHatasi'nda eksiklerin " · " ile birleşimi) "hata" bildirimi olarak gösterip false döner.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try
        {
            islem();
            return true;
        }
        catch (Hata h)
        {
            app.Bildir("hata", h.Message);
            return false;
        }
    }

    /// <summary>Tabloyu gösteren açık ekranların kendini yeniden çizmesini ister.</summary>
    public static void Duyur(string tablo, long id = 0) => Duyuruldu?.Invoke(tablo, id);
}
