using System.Text.RegularExpressions;

namespace Fernsteuerung.Agent.Web;

/// <summary>
/// Die Vermittlung zwischen Dienst und Sitzungs-Agent: Der Dienst nimmt die TCP-Verbindungen an und reicht sie über
/// eine benannte Pipe an den Agenten in der Benutzersitzung weiter.
/// </summary>
internal static partial class RelayFront
{
    /// <summary>Anfang jedes Pipe-Namens, den der Dienst vergibt; dahinter 32 Hex-Zeichen.</summary>
    public const string PipePrefix = "Welrovan-Vermittlung-";

    [GeneratedRegex("^Welrovan-Vermittlung-[0-9a-f]{32}$")]
    private static partial Regex PipeNamePattern();

    /// <summary>Ist das ein Pipe-Name, wie ihn der Dienst vergibt?</summary>
    public static bool IsValidPipeName(string? name) => name is not null && PipeNamePattern().IsMatch(name);
}
