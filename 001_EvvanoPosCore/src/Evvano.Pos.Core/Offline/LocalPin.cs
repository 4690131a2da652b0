/*
 * Turns a local PIN into a salted PBKDF2-SHA256 digest so a user can be checked on this device
 * without a server; Create makes the stored record, and Verify re-derives with the stored salt and
 * compares in fixed time.
 */
namespace Evvano.Pos.Offline;

/// <summary>رقم سري محلي على هذا الجهاز: يُخزَّن مشتقّه (PBKDF2+salt) لا الرقم نفسه.</summary>
public record LocalPin(int UserId, string Name, string Role, string RoleKey, string Salt, string Hash, string Stamp, DateTime SavedAt);

/// <summary>إنشاء/التحقق من الرمز المحلي بلا إنترنت.</summary>
public static class PinVault
{
    /// <summary>
    /// Work factor for each derivation; the count is not saved in the record, so changing it makes
    /// every stored hash fail Verify.
    /// </summary>
    private const int Iterations = 120_000;

    public static LocalPin Create(int userId, string name, string role, string roleKey, string pin, string stamp)
    {
        var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        return new LocalPin(userId, name, role, roleKey, Convert.ToBase64String(salt), Derive(pin, salt), stamp, DateTime.UtcNow);
    }

    public static bool Verify(LocalPin p, string pin)
    {
        var hash = Convert.FromBase64String(p.Hash);
        var given = Convert.FromBase64String(Derive(pin, Convert.FromBase64String(p.Salt)));
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(hash, given);
    }

    private static string Derive(string pin, byte[] salt)
        => Convert.ToBase64String(System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            pin, salt, Iterations, System.Security.Cryptography.HashAlgorithmName.SHA256, 32));
}
