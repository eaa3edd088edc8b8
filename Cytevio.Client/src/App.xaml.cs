/*
 * Sets a French culture for all threads and WPF elements at startup. It installs a handler that
 * shows unexpected dispatcher exceptions in a message box instead of letting them end the process,
 * starts update checks every two hours, then runs the login and main-window cycle. ShowLogin shows
 * the login dialog modally and builds a main window from its result. When that window closes, the
 * static RestartForUpdate flag is checked before the window's logout request, so a pending update
 * takes priority over returning to the login screen.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using Cytevio.Shared;

namespace Cytevio.Client;

public partial class App : Application
{
    /// <summary>Téléchargeur de mises à jour partagé par toutes les fenêtres.</summary>
    public static AppUpdater Updater { get; } = new("client");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Interface en français : culture des threads et langue des éléments WPF.
        var fr = CultureInfo.GetCultureInfo("fr-FR");
        CultureInfo.DefaultThreadCurrentCulture = fr;
        CultureInfo.DefaultThreadCurrentUICulture = fr;
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(fr.IetfLanguageTag)));

        DispatcherUnhandledException += (_, ex) =>
        {
            // The user sees only the exception message, and marking the exception handled keeps
            // the application running afterwards.
            MessageBox.Show(ex.Exception.Message, "Cytevio — erreur inattendue",
                MessageBoxButton.OK, MessageBoxImage.Error);
            ex.Handled = true;
        };

        Updater.RunPeriodicChecksAsync(TimeSpan.FromHours(2));
        ShowLogin(autoLogin: true);
    }

    /// <summary>Indique au code d’arrêt que la fermeture vient d’une mise à jour prête à être appliquée.</summary>
    public static bool RestartForUpdate { get; set; }

    /// <summary>
    /// Affiche la fenêtre de connexion, puis la fenêtre principale. Si l’utilisateur se
    /// déconnecte depuis la fenêtre principale, on revient ici sans quitter l’application.
    /// </summary>
    public void ShowLogin(bool autoLogin)
    {
        var login = new LoginWindow(autoLogin);
        // The application shuts down both when the dialog is cancelled and when it closes with no
        // Result.
        if (login.ShowDialog() != true || login.Result == null)
        {
            Shutdown();
            return;
        }

        var main = new MainWindow(login.Result);
        main.Closed += (_, _) =>
        {
            if (RestartForUpdate)
                // La mise à jour est prête : on la pose et relance.
                Updater.ApplyAndRestart();
            else if (main.LogoutRequested)
                // Un retour au login ne doit jamais quitter l’app.
                Dispatcher.BeginInvoke(() => ShowLogin(autoLogin: false));
            else
                Shutdown();
        };
        MainWindow = main;
        main.Show();
    }
}
