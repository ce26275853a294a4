namespace Fernsteuerung.Agent.App;

/// <summary>
/// Signale an den bereits laufenden Fensterprozess: das offene Fenster nach
/// vorn holen oder den Prozess beenden.
/// </summary>
internal interface IInstanceSignals
{
    /// <summary>
    /// Wait on Show and Quit together, for example with WaitHandle.WaitAny.
    /// </summary>
    WaitHandle Show { get; }
    WaitHandle Quit { get; }
    void Release();
}
