namespace MarketPos.Hardware.Drivers;

/// <summary>Sürücü kurulumu sonucunu kullanıcıya gösteren üst seviye sonuç.</summary>
public enum DriverInstallOutcome
{
    /// <summary>Sürücü kuruldu.</summary>
    Kuruldu,
    /// <summary>Kurulum tamamlandı; yeniden başlatma gerekiyor.</summary>
    YenidenBaslatmaGerekli,
    /// <summary>Sürücü zaten güncel.</summary>
    ZatenGuncel,
    /// <summary>Yönetici (<c>Administrator</c>) izni gerekiyor.</summary>
    YetkiYok,
    /// <summary>Kurulacak sürücü paketi bulunamadı.</summary>
    Bulunamadi,
    /// <summary>Kurulum başarısız.</summary>
    Basarisiz
}
