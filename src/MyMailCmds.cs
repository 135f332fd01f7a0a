using System.Windows.Input;

namespace MyMailFinder
{
    /// <summary>
    /// Routed commands of the main window.
    /// </summary>
    public static class MyMailCmds
    {
        public static readonly RoutedUICommand Sync = new("Synchronisieren", nameof(Sync), typeof(MyMailCmds),
            new InputGestureCollection { new KeyGesture(Key.R, ModifierKeys.Control) });
    }
}
