using System.Collections.Generic;

namespace Fernsteuerung.Agent.Config;

/// <summary>Persisted as JSON in the agent data dir (%LOCALAPPDATA%\Dexpermatos or %ProgramData%\Dexpermatos for the installed service).</summary>
public sealed class AgentConfig
{
    public const int DefaultPort = 47443;

    /// <summary>Kein Wert = Standardport.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public int? Port { get; set; }  // null = not set

    [System.Text.Json.Serialization.JsonIgnore]
    public int EffectivePort => Port ?? DefaultPort;

    public string BindAddress { get; set; }

    public string PasswordHash { get; set; }
    public string PasswordSalt { get; set; }
    public int PasswordIterations { get; set; } = 600000;

    public List<string> AllowedNetworks { get; set; } = new();

    public bool ViewOnly { get; set; }

    public bool LockOnDisconnect { get; set; }

    public int IdleMinutes { get; set; }

    public string LicenseServer { get; set; }

    public bool LicenseSendHostName { get; set; } = true;
}
