/*
 * Shows any exception that escapes on the UI dispatcher as an error box instead of letting it end
 * the app.
 */
using System.Windows;

namespace TestMailServer;

public partial class App : Application
{
    public App()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
    }

    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(e.Exception.Message, "TestMailServer - fout", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking it handled keeps WPF from shutting the application down after the dialog closes.
        e.Handled = true;
    }
}
