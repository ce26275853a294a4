namespace Fernsteuerung.Agent.Licensing;

/// <summary>
/// Die Lizenz, wie Statusfenster und Lizenzfenster sie zeigen (über die Steuerleitung vom Dienst). Der Schlüssel ist
/// maskiert – nur die erste und die letzte Gruppe sind zu sehen.
/// </summary>
internal sealed record LicenseInfo(bool Pro, string Edition, string Holder, string Key, int Seats, bool Site,
                                   DateTime? Expires, string Status, string Machine, string Transmitted)
{
    public static LicenseInfo Unknown { get; } =
        new(false, "Standard", "", "", 0, false, null, "Keine Angaben zur Lizenz.", "", "");

    public string SeatsText => !Pro ? "–"
        : Site ? "Standortlizenz"
        : Seats == 1 ? "1 Arbeitsplatz"
        : $"{Seats} Arbeitsplätze";

    public static LicenseInfo From(LicenseService service)
    {
        var state = service.State;
        return new LicenseInfo(state.Pro, state.Pro ? "PRO" : "Standard", state.Holder, Mask(state.Key), state.Seats,
                               state.Site, state.Expires?.LocalDateTime, state.Status, LicenseService.Machine,
                               service.Transmitted);
    }

    private static string Mask(string key)
    {
        if (key.Length == 0)
            return "";
        var groups = LicenseKey.Format(key).Split('-');
        return groups.Length == 5 ? $"{groups[0]}-{groups[1]}-•••••-•••••-{groups[4]}" : "";
    }
}
