namespace MarketPos.Domain;

/// <summary>POS kullanıcısı.</summary>
public sealed class AppUser
{
    public long Id { get; set; }
    public required string Name { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Manager passes every Can check whatever Granted holds; any other role passes only for
    /// permissions listed in Granted.
    /// </summary>
    public UserRole Role { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>Kasiyere tanınan izinler.</summary>
    public List<string> Granted { get; init; } = [];

    /// <summary>Yönetici her şeyi yapabilir; kasiyer yalnız izinli olanları.</summary>
    public bool Can(string permission) => Role == UserRole.Manager || Granted.Contains(permission);
}
