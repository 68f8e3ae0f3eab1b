using System.Windows.Input;

namespace RemoteConnections.Foundation;

/// <summary>The platform command type around one delegate; never disabled.</summary>
public sealed class Command(Action action) : ICommand
{
    /// <summary>
    /// The delegate is always runnable, so there is nothing to raise and subscriptions are dropped.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => action();
}
