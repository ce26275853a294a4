/*
 * Holds the installer's inputs and its outcome. InstallDir must be set, and Port defaults to the
 * agent config's default port. Every component switch starts enabled except MakeNetworksPrivate,
 * which defaults to false.
 */
namespace Fernsteuerung.Agent.Setup;

/// <summary>Eingaben des Installationsassistenten.</summary>
internal sealed class InstallOptions
{
    public required string InstallDir { get; init; }
    public int Port { get; init; } = Config.AgentConfig.DefaultPort;
    public bool Autostart { get; init; } = true;
    public bool Service { get; init; } = true;
    public bool AllowSecureAttention { get; init; } = true;
    public bool Firewall { get; init; } = true;
    public bool StartMenu { get; init; } = true;
    /// <summary>
    /// Stays null unless the caller sets it.
    /// </summary>
    public string? NewPassword { get; init; }

    /// <summary>Netzwerke als privat einstufen, damit die Firewall-Freigabe zuverlässig wirkt.</summary>
    public bool MakeNetworksPrivate { get; init; }
}

/// <summary>
/// Tls is nullable, so callers must handle a result that carries no TLS info.
/// </summary>
internal sealed record InstallResult(
    bool Success,
    int Warnings,
    string ExePath,
    Security.CertificateManager.TlsInfo? Tls);
