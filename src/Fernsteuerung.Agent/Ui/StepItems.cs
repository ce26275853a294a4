using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Fernsteuerung.Agent.Ui;

// A numbered step row with its label and state.
public sealed record StepItem(int Number, string Label, string State);

// Observable install step identified by Name; changes to State and Detail are reported to bindings.
public sealed class InstallStepItem : INotifyPropertyChanged
{
    private string _state;
    private string _detail;

    public InstallStepItem(string name)
    {
        Name = name;
        // A new step starts as "Running" with an empty detail.
        _state = "Running";
        _detail = "";
    }

    public string Name { get; }

    public string State
    {
        get => _state;
        // Raises a change notification on every set, even when the value is the same.
        set { _state = value; Changed(); }
    }

    public string Detail
    {
        get => _detail;
        set { _detail = value; Changed(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The compiler fills in the calling property's name, "State" or "Detail".
    /// </summary>
    private void Changed([CallerMemberName] string? property = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
