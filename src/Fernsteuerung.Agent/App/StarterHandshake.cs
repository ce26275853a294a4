using System.Windows;
using System.Windows.Threading;

namespace Fernsteuerung.Agent.App;

/// <summary>
/// Meldet dem Starter über ein benanntes Ereignis, dass das erste sichtbare Fenster
/// gezeichnet ist. Das Signal geht höchstens einmal.
/// </summary>
internal static class StarterHandshake
{
    private static string? _eventName;

    public static void Arm(string eventName)
    {
        _eventName = eventName;
        // Arm must run before the first window loads, because the class handler only sees Loaded
        // events raised afterwards.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnWindowLoaded));
    }

    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Nur wenn armiert und nur für sichtbare Fenster mit echter Breite.
        if (_eventName is null || sender is not Window { IsVisible: true,
                ActualWidth: > 50 } window)
            return;
        // Erst nach dem ersten Zeichnen melden, wenn die Anwendung zur Ruhe gekommen ist.
        window.ContentRendered += (_, _) => window.Dispatcher.BeginInvoke(
            (Action)Signal, DispatcherPriority.ApplicationIdle);
    }

    private static void Signal()
    {
        // Several windows can each queue Signal. The exchange lets only the first caller take the
        // name, so the event is set at most once.
        var name = Interlocked.Exchange(ref _eventName, null);
        if (name is not null)
            NamedSignal.TrySignal(name);
    }
}
