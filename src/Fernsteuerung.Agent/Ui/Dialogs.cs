using System;
using System.Windows;
using Fernsteuerung.Agent.App;
using Fernsteuerung.Agent.Security;

namespace Fernsteuerung.Agent.Ui;

/// <summary>
/// Meldungen – auf der Konsole, wenn es eine gibt, sonst als eigenes Fenster.
/// </summary>
internal static class Dialogs
{
    public static void Info(string text, string heading = "Welrovan", Window? owner = null)
    {
        // In console mode the heading and owner are ignored; only the text is printed.
        if (ConsoleOutput.Available)
        {
            // Im Konsolenbetrieb wartet der Aufrufer auf die Ausgabe.
            Console.WriteLine(text);
            return;
        }
        MessageWindow.Show(owner, heading, text, DialogKind.Info);
    }

    public static void Error(string text, string heading = "Das hat nicht geklappt", Window? owner = null)
    {
        // Fehler landen immer auch im Protokoll.
        Log.Error(text);
        if (ConsoleOutput.Available)
        {
            // Errors go to standard error so they stay apart from the normal output of Info.
            Console.Error.WriteLine(text);
            return;
        }
        MessageWindow.Show(owner, heading, text, DialogKind.Error);
    }

    /// <summary>
    /// Einen festen Text anzeigen – auf der Konsole oder in der Textdarstellung
    /// mit Auswahl und Kopieren (Diagnose, Leistungstest).
    /// </summary>
    public static void ShowText(string title, string text)
    {
        if (ConsoleOutput.Available)
        {
            Console.WriteLine(text);
            return;
        }
        ResultWindow.ShowText(null, title, text, "\uE946");
    }

    /// <summary>
    /// Eine langsame Arbeit ausführen und ihr Ergebnis anzeigen.
    /// </summary>
    public static void ShowResult(string title, Func<string> work, string glyph = "\uE9D9")
    {
        if (ConsoleOutput.Available)
        {
            // In console mode the work runs synchronously on the calling thread before anything is
            // printed.
            Console.WriteLine(work());
            return;
        }
        ResultWindow.Run(null, title, work, glyph);
    }
}
