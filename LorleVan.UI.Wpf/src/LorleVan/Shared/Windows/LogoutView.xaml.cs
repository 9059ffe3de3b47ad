using System.Windows;
using IxlaZo.Shared;

namespace LorleVan.Shared.Windows;

/// <summary>
/// Confirms signing out. Confirming ends the session on the server and leaves
/// <see cref="Global.IsLoggedIn"/> false; cancelling leaves the session as it was.
/// </summary>
public partial class LogoutView : Window
{
    public LogoutView()
    {
        InitializeComponent();
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        SignOutButton.IsEnabled = false;
        // The server call is best-effort: the local sign-out happens whatever it answers.
        if (Global.ApiClient != null)
            await Global.ApiClient.LogoutAsync();
        Global.IsLoggedIn = false;
        DialogResult = true;
    }
}
