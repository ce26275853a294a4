using System.Security.Cryptography;
using Fernsteuerung.Agent.Config;

namespace Fernsteuerung.Agent.Security;

/// <summary>
/// Zugangspasswort als PBKDF2-HMAC-SHA256 in der Konfiguration (Salz, Durchläufe, Hash – alles Base64).
/// </summary>
internal static class PasswordHasher
{
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    public static void SetPassword(AgentConfig config, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        config.PasswordSalt = Convert.ToBase64String(salt);
        config.PasswordHash = Convert.ToBase64String(Derive(password, salt, config.PasswordIterations));
    }

    public static bool Verify(AgentConfig config, string password)
    {
        if (string.IsNullOrEmpty(config.PasswordHash) || string.IsNullOrEmpty(config.PasswordSalt))
            return false;

        byte[] expected, salt;
        try
        {
            expected = Convert.FromBase64String(config.PasswordHash);
            salt = Convert.FromBase64String(config.PasswordSalt);
        }
        catch (FormatException)
        {
            Log.Warn("Gespeicherter Passwort-Hash ist beschädigt – bitte das Passwort neu setzen.");
            return false;
        }

        // Vergleich in fester Zeit: die Dauer verrät nicht, wie viele Bytes übereinstimmen.
        return CryptographicOperations.FixedTimeEquals(Derive(password, salt, config.PasswordIterations), expected);
    }

    private static byte[] Derive(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, HashBytes);
}
