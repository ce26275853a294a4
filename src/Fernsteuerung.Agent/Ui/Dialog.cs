namespace Fernsteuerung.Agent.Ui;

/// <summary>Art eines Dialogs der Bedienoberfläche.</summary>
internal enum DialogKind { Info, Success, Warning, Error, Question }
