namespace Fernsteuerung.Agent.Web;

/// <summary>
/// Settings that can be changed at runtime and take effect for new and running sessions alike: the web panel has to be able to switch the
/// session between view-only and full control, and that has to work while a client is connected.
/// </summary>
internal sealed class RuntimeSettings(bool viewOnly)
{
    /// <summary>
    /// Set only at construction; the panel cannot change it at runtime.
    /// </summary>
    public bool ServiceMode { get; init; }

    public bool ViewOnly
    {
        get => _viewOnly;
        set => _viewOnly = value;
    }

    public bool LockOnDisconnect
    {
        get => _lockOnDisconnect;
        set => _lockOnDisconnect = value;
    }

    /// <summary>Auto-disconnect after this many minutes without client input; 0 = off. Pro only, see <see cref="IdleMinutesActive"/>.</summary>
    public int IdleMinutes
    {
        get => _idleMinutes;
        set => _idleMinutes = value;
    }

    /// <summary>
    /// Whether this installation holds a usable Welrovan Pro license. The two features behind this flag – automatic lock on
    /// disconnect and the idle auto-disconnect – are inactive without it.
    /// </summary>
    public bool Pro
    {
        get => _pro;
        set => _pro = value;
    }

    public string Licensee
    {
        get => _licensee;
        // Null becomes empty, so readers never see a null licensee.
        set => _licensee = value ?? "";
    }

    /// <summary>Whether <see cref="LockOnDisconnect"/> is actually in effect (Pro license plus the toggle itself).</summary>
    public bool LockOnDisconnectActive => _pro && _lockOnDisconnect;

    /// <summary>Whether <see cref="IdleMinutes"/> is actually in effect (Pro license, non-zero value); 0 means off either way.</summary>
    public int IdleMinutesActive => _pro ? _idleMinutes : 0;

    /// <summary>
    /// Volatile so a change made by the panel is seen by session threads without a lock; the Active
    /// properties read each field separately.
    /// </summary>
    private volatile bool _viewOnly = viewOnly;
    private volatile bool _lockOnDisconnect;
    private volatile int _idleMinutes;
    private volatile bool _pro;
    private volatile string _licensee = "";
}
