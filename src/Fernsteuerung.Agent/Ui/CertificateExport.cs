/*
 * Lets the user save a CA certificate in PEM form to a .crt file, then shows where it was saved,
 * how to import it as a trusted root on the controlling PC, and the SHA-256 fingerprint to
 * compare.
 */
using System;
using System.IO;
using System.Windows;
using Fernsteuerung.Agent.Security;
using Microsoft.Win32;

namespace Fernsteuerung.Agent.Ui;

/// <summary>
/// Speichert das CA-Zertifikat für den steuernden PC als Datei.
/// </summary>
internal static class CertificateExport
{
    /// <summary>
    /// Reads the PEM from the file at tls.CaPath before any dialog opens.
    /// </summary>
    public static void Save(Window? owner, CertificateManager.TlsInfo tls) =>
        Save(owner, File.ReadAllText(tls.CaPath), tls.CaFingerprint);

    public static void Save(Window? owner, string pem, string fingerprint)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Zertifikat für den steuernden PC speichern",
            FileName = "Welrovan-CA.crt",
            Filter = "Zertifikat (*.crt)|*.crt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        };
        // ShowDialog returns null or false when the user cancels, and then nothing is written.
        if (dialog.ShowDialog(owner) != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, pem);
            MessageWindow.Show(owner, "Zertifikat gespeichert",
                dialog.FileName + "\n\nAuf dem steuernden PC: Doppelklick → Zertifikat installieren → Aktueller Benutzer → „Alle Zertifikate in folgendem Speicher speichern“ → Vertrauenswürdige Stammzertifizierungsstellen. Danach den Browser neu starten.\n\nFingerabdruck zum Vergleichen (SHA-256):\n" + fingerprint,
                DialogKind.Success);
        }
        catch (Exception e)
        {
            // A write failure is logged and shown to the user, and no exception leaves Save.
            Dialogs.Error("Speichern fehlgeschlagen: " + e.Message, owner: owner);
        }
    }
}
