namespace Fernsteuerung.Agent.Web;

/// <summary>
/// Login request body.
/// </summary>
/// <param name="Password">Password supplied by the user.</param>
internal sealed record LoginRequest(string Password);
