namespace CY.Veri;

/// <summary>Kullanıcıya gösterilecek iş kuralı hatası.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Zorunlu alan eksikleri: alan → mesaj.</summary>
public sealed class DogrulamaHatasi : Hata
{
    public IReadOnlyDictionary<string, string> Hatalar { get; }

    public DogrulamaHatasi(IReadOnlyDictionary<string, string> hatalar) : base(string.Join(" · ", hatalar.Values)) => Hatalar = hatalar;
}

/// <summary>Kaydet seçenekleri: Sessiz değişiklik olayı yaymaz, Denetim false işlem kaydı yazmaz.</summary>
public sealed class KaydetSecenek
{
    public bool Sessiz { get; set; }
    public bool Denetim { get; set; } = true;

    public static KaydetSecenek SessizSecenek => new() { Sessiz = true, Denetim = false };
}

/// <summary>Sayfa ve raporların parametreleri; Yenile sayfayı ekran sunucusunda yeniden çizer.</summary>
public sealed class SayfaBaglami
{
    private readonly Action _yenile;

    public SayfaBaglami(Dictionary<string, string?> parametreler, long? id, Action yenile)
    {
        Parametreler = parametreler;
        Id = id;
        _yenile = yenile;
    }

    public Dictionary<string, string?> Parametreler { get; }
    public long? Id { get; }
    public object? Al(string ad, object? varsayilan = null) => Parametreler.TryGetValue(ad, out var v) && v != null ? v : varsayilan;
    public void Yenile() => _yenile();
}
