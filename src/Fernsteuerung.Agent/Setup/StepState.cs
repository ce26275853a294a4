namespace Fernsteuerung.Agent.Setup;

/// <summary>Zustand eines Schritts der Ersteinrichtung.</summary>
internal enum StepState { Running, Done, Failed }
