using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace TestMailServer;

/// <summary>
/// Info-venster met een link naar de website.
/// </summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// UseShellExecute is required because .NET Core defaults it to false, and a URL cannot be
    /// started as a process.
    /// </summary>
    private void Website_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Open in de default browser
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        // Marking it handled stops WPF from also trying to navigate.
        e.Handled = true;
    }
}
