using System.Windows;

namespace Fernsteuerung.Agent.App;

/// <summary>Das WPF-Anwendungsobjekt: hält die gemeinsamen Farben und Stile aller Fenster.</summary>
public partial class DexApp : Application
{
}
