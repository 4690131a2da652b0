using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evvano.Pos.Api;

public record StaffMember(int Id, string Name, string Role,
    string? RoleKey = null, string? PinStamp = null, List<string>? Perms = null)
{
    /// <summary>True when the permission list grants voiding. Falls back to
    /// the owner/manager role when the server sends no permissions.</summary>
    [JsonIgnore]
    public bool CanVoid => Perms?.Contains("Void")
        ?? RoleKey is "owner" or "manager";
}

public record StaffUser(int Id, string Name, string Role, string RoleKey,
    List<string>? Perms = null)
{
    [JsonIgnore]
    public bool IsManager => RoleKey is "owner" or "manager";
}

public record LoginResult(string Token, DateTime ExpiresAt, StaffUser User);

// ---------- catalog ----------

public record Catalog(decimal VatRate, List<Category> Categories);

public record Category(int Id, string Name, List<Product> Products);

public record Product(int Id, string Name, decimal Price, string Image,
    bool Available, List<OptionGroup> Groups, string? NameEn = null);
