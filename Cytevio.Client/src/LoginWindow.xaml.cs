/*
 * Runs the sign-in window: a background loop scans the network every 5 seconds and rebuilds the
 * server list only when the set of servers changes. Sign-in and sign-up both go through
 * ConnectAndAuthAsync, which resolves a target (typed address first, then the selected list item),
 * gets the user to confirm the server fingerprint, connects and authenticates. After each scan,
 * TryAutoLoginAsync may reuse a saved token for the last server. RunAsync wraps each of these
 * attempts, so only one runs at a time. _settings is shared by all paths and saved right after
 * each trust decision or successful sign-in; Complete then sets Result and closes the dialog.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Cytevio.Shared;

namespace Cytevio.Client;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Loaded once, then changed in place and saved by ConfirmFingerprint, TryAutoLoginAsync and
    /// Complete.
    /// </summary>
    private readonly ClientSettings _settings = ClientSettings.Load();
    private readonly ObservableCollection<ServerItem> _servers = new();
    /// <summary>
    /// Cancelled when the window closes, which ends the scan loop during its next delay.
    /// </summary>
    private readonly CancellationTokenSource _scanCts = new();
    private readonly bool _autoLogin;

    /// <summary>
    /// Set only once the saved server shows up in the list, so auto-login waits across scans until
    /// then but makes a single attempt at most.
    /// </summary>
    private bool _autoLoginTried;
    /// <summary>
    /// Set by RunAsync for the whole attempt; a second call made while it is set is dropped without
    /// running.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True while a scan refills the list, so the programmatic selection does not clear the typed
    /// address in ServerList_SelectionChanged.
    /// </summary>
    private bool _updatingList;
    /// <summary>
    /// Starts empty, so a first scan that finds nothing leaves the list untouched, and any first
    /// result differs and fills it.
    /// </summary>
    private string _lastSignature = "";

    /// <summary>Renseigné uniquement lorsque la fenêtre se ferme sur une connexion réussie.</summary>
    public LoginResult? Result { get; private set; }

    public LoginWindow(bool autoLogin)
    {
        InitializeComponent();
        _autoLogin = autoLogin;
        ServerList.ItemsSource = _servers;
        VersionText.Text = "Version " + App.Updater.CurrentVersion;

        LoginUser.Text = _settings.LastUsername ?? "";
        ManualHostBox.Text = _settings.ManualHost ?? "";
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        (string.IsNullOrEmpty(LoginUser.Text) ? (IInputElement)LoginUser : LoginPassword).Focus();
        // Runs without being awaited; the loop keeps going until _scanCts is cancelled.
        _ = ScanLoopAsync(_scanCts.Token);
    }

    private void Window_Closed(object? sender, EventArgs e) => _scanCts.Cancel();

    // ----------------------------------------------------- Découverte des serveurs

    private async Task ScanLoopAsync(CancellationToken ct)
    {
        // A cancel that arrives during a scan lets that scan finish; the loop exits at the
        // following delay.
        while (!ct.IsCancellationRequested)
        {
            await ScanOnceAsync();
            try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ScanOnceAsync()
    {
        List<DiscoveredServer> found;
        // A discovery failure counts as "no servers", which shows the hint below instead of an
        // error.
        try { found = await ServerDiscovery.DiscoverAsync(timeout: TimeSpan.FromSeconds(1.5)); }
        catch (Exception) { found = new List<DiscoveredServer>(); }

        // Ne touche à la liste que si quelque chose a changé : sinon la sélection sauterait à chaque scan.
        var signature = string.Join("|", found.Select(s => s.Info.ServerId + "@" + s.Endpoint));
        if (signature != _lastSignature)
        {
            _lastSignature = signature;
            // Keeps the current selection by ServerId, or else the last server used. If neither is
            // found, the first server is picked only when no address is typed, so a typed address
            // is not overridden.
            var selectedId = (ServerList.SelectedItem as ServerItem)?.ServerId ?? _settings.LastServerKey;

            _updatingList = true;
            _servers.Clear();
            foreach (var server in found)
                _servers.Add(new ServerItem(server, _settings.KnownServers.ContainsKey(server.Info.ServerId)));

            ServerList.SelectedItem = _servers.FirstOrDefault(s => s.ServerId == selectedId)
                                      ?? (ManualHostBox.Text.Trim().Length == 0 ? _servers.FirstOrDefault() : null);
            _updatingList = false;
        }

        // Updated on every scan, including scans where the signature did not change.
        ScanHint.Visibility = _servers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ScanHint.Text = "Aucun serveur détecté pour l'instant. Vérifiez que le serveur Cytevio est démarré " +
                        "et que le pare-feu autorise le port UDP 45454.";

        // Called after every scan, so the saved server can be reached as soon as it appears in the
        // list.
        await TryAutoLoginAsync();
    }

    /// <summary>
    /// Runs one extra scan outside the 5-second cycle, including the auto-login check.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await ScanOnceAsync();

    private void ServerList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Choisir un serveur de la liste prime sur l'adresse saisie à la main.
        if (!_updatingList && ServerList.SelectedItem != null)
            ManualHostBox.Text = "";
    }

    // ------------------------------------------------------------ Reconnexion

    private async Task TryAutoLoginAsync()
    {
        // No auto-login if it was not requested, was already tried, another attempt is running, or
        // no server was used before.
        if (!_autoLogin || _autoLoginTried || _busy || string.IsNullOrWhiteSpace(_settings.LastServerKey))
            return;

        var item = _servers.FirstOrDefault(s => s.ServerId == _settings.LastServerKey);
        if (item == null) return;
        // Marked as tried before the token and fingerprint checks, so a missing token or changed
        // fingerprint also ends auto-login for this window.
        _autoLoginTried = true;

        var known = _settings.KnownServers.GetValueOrDefault(item.ServerId);
        var token = TokenProtector.Unprotect(known?.ProtectedToken);
        if (known == null || token == null) return;

        // Même serveur reconnu par son empreinte : on reprend la session sans rien saisir.
        if (!string.Equals(known.Fingerprint, item.Server.Info.Fingerprint, StringComparison.OrdinalIgnoreCase))
            return;

        var target = ConnectionTarget.FromDiscovery(item.Server);
        await RunAsync("Reconnexion automatique…", async () =>
        {
            try
            {
                var (client, ok) = await Connector.ConnectAsync(
                    target, PacketTypes.Login,
                    new LoginRequest(null, null, token, 1));
                // remember is forced to true so the new token returned by the server replaces the
                // stored one. If Complete fails, the connected client is disposed before the error
                // reaches RunAsync.
                try
                {
                    Complete(client, ok, target, remember: true);
                }
                catch
                {
                    await client.DisposeAsync();
                    throw;
                }
            }
            catch (AuthenticationFailedException)
            {
                // Jeton révoqué ou expiré : on retombe sur la page de connexion normale.
                known.ProtectedToken = null;
                // Saving right away means the next start does not retry the dead token; rethrowing
                // lets RunAsync show the error.
                _settings.Save();
                throw;
            }
        });
    }

    // -------------------------------------------------- Connexion / création de compte

    private void LoginPassword_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the password box follows the same path as clicking the button.
        if (e.Key == Key.Enter) Login_Click(sender, e);
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        var username = LoginUser.Text.Trim();
        var password = LoginPassword.Password;
        // The username is trimmed but the password is used as typed.
        if (username.Length == 0 || password.Length == 0)
        {
            ShowStatus("Saisissez votre identifiant et votre mot de passe.");
            return;
        }

        await ConnectAndAuthAsync(PacketTypes.Login,
            new LoginRequest(username, password, null, 1), username);
    }

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        var username = RegUser.Text.Trim();
        var displayName = RegDisplay.Text.Trim();
        // Checks run in order and only the first failing rule is shown; the password must be at
        // least 8 characters and both entries must match exactly.
        if (username.Length < 2)
        {
            ShowStatus("Choisissez un identifiant (2 caractères minimum).");
            return;
        }
        if (displayName.Length == 0)
        {
            ShowStatus("Indiquez le nom qui sera affiché aux autres.");
            return;
        }
        if (RegPassword.Password.Length < 8)
        {
            ShowStatus("Le mot de passe doit contenir au moins 8 caractères.");
            return;
        }
        if (RegPassword.Password != RegPassword2.Password)
        {
            ShowStatus("Les deux mots de passe ne correspondent pas.");
            return;
        }
        if (RegCode.Text.Trim().Length == 0)
        {
            ShowStatus("Saisissez le code d'inscription fourni par l'administrateur.");
            return;
        }

        await ConnectAndAuthAsync(PacketTypes.Register,
            new RegisterRequest(username, displayName, RegPassword.Password, RegCode.Text.Trim(),
                1), username);
    }

    /// <summary>
    /// Covers three fingerprint cases: known before connecting, changed on connect, or unknown
    /// until the connection reports it.
    /// </summary>
    private async Task ConnectAndAuthAsync(string type, object request, string username)
    {
        await RunAsync("Connexion…", async () =>
        {
            var target = await ResolveTargetAsync();
            if (target == null) return;

            // A fingerprint from discovery or from settings is confirmed before any connection;
            // refusing ends the attempt quietly.
            if (target.Fingerprint != null && !ConfirmFingerprint(target, target.Fingerprint))
                return;

            CytevioClient client;
            try
            {
                client = await CytevioClient.ConnectAsync(target.Host, target.Port, target.Fingerprint);
            }
            catch (FingerprintMismatchException changed)
            {
                // The server showed a different certificate. Once the user accepts the new
                // fingerprint, a fresh connection is pinned to it.
                if (!ConfirmFingerprint(target, changed.Actual)) return;
                target = target with { Fingerprint = changed.Actual };
                client = await CytevioClient.ConnectAsync(target.Host, target.Port, target.Fingerprint);
            }

            try
            {
                // A typed address with no saved fingerprint: the one reported by the live
                // connection must be accepted, or the client is disposed.
                if (target.Fingerprint == null)
                {
                    if (!ConfirmFingerprint(target, client.Fingerprint!))
                    {
                        await client.DisposeAsync();
                        return;
                    }
                    target = target with { Fingerprint = client.Fingerprint };
                }

                var ok = await client.AuthenticateAsync(type, request);
                // Recorded only after authentication succeeds; Complete saves it to disk.
                _settings.LastUsername = username;
                Complete(client, ok, target, RememberBox.IsChecked == true);
            }
            catch
            {
                // Any failure after connecting, including rejected credentials, disposes the
                // client before RunAsync shows the error.
                await client.DisposeAsync();
                throw;
            }
        });
    }

    /// <summary>Résout la cible visée : serveur sélectionné dans la liste, hôte saisi, ou adresse déjà connue.</summary>
    private async Task<ConnectionTarget?> ResolveTargetAsync()
    {
        var manual = ManualHostBox.Text.Trim();
        if (manual.Length > 0)
        {
            var host = manual;
            var port = 45455;
            // Splits at the last colon, so "srv:5000" gives host "srv" and port 5000. Text with no
            // colon, or a non-numeric suffix, keeps the whole text as the host with port 45455.
            var colon = manual.LastIndexOf(':');
            if (colon > 0 && int.TryParse(manual[(colon + 1)..], out var parsed))
            {
                host = manual[..colon];
                port = parsed;
            }

            // Une IP saisie peut correspondre à un serveur déjà découvert : on récupère alors son identité.
            try
            {
                // Sends discovery straight to the typed host's IPv4 addresses. A reply gives the
                // server's real identity, so its KnownServers entry is found by ServerId.
                var addresses = IPAddress.TryParse(host, out var ip) ? new[] { ip } : await Dns.GetHostAddressesAsync(host);
                var discovered = await ServerDiscovery.DiscoverAsync(45454, TimeSpan.FromSeconds(1),
                    addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork), false);
                if (discovered.Count > 0)
                    return ConnectionTarget.FromDiscovery(discovered[0]);
            }
            catch (SocketException)
            {
                // Only socket errors are turned into this message; other exceptions reach
                // RunAsync.
                ShowStatus($"Adresse introuvable : {host}");
                return null;
            }

            // A server that did not answer discovery is keyed by "host:port", e.g. "srv:5000", and
            // its ServerId stays null. Complete relies on that null to remember the typed address.
            var key = $"{host}:{port}";
            var fingerprint = _settings.KnownServers.GetValueOrDefault(key)?.Fingerprint;
            return new ConnectionTarget(key, null, host, host, port, string.IsNullOrEmpty(fingerprint) ? null : fingerprint);
        }

        // The list is used only when the address box is empty.
        if (ServerList.SelectedItem is ServerItem item)
            return ConnectionTarget.FromDiscovery(item.Server);

        ShowStatus("Aucun serveur sélectionné. Attendez la détection automatique ou saisissez l'adresse du serveur.");
        return null;
    }

    // -------------------------------------------------------- Empreinte du serveur

    /// <summary>
    /// Vérifie l'empreinte présentée par le serveur. La première fois, l'utilisateur est invité à la
    /// confirmer ; ensuite, tout changement doit être accepté explicitement (anti-usurpation).
    /// </summary>
    private bool ConfirmFingerprint(ConnectionTarget target, string fingerprint)
    {
        var known = _settings.KnownServers.GetValueOrDefault(target.Key);
        // An already trusted fingerprint passes silently with no dialog.
        if (known != null && string.Equals(known.Fingerprint, fingerprint, StringComparison.OrdinalIgnoreCase))
            return true;

        MessageBoxResult answer;
        if (known == null)
        {
            answer = MessageBox.Show(this,
                $"Première connexion au serveur « {target.Name} » ({target.Host}).\n\n" +
                $"Empreinte de sécurité :\n    {CertFingerprint.Short(fingerprint)}\n\n" +
                $"Pour une sécurité maximale, vérifiez qu'elle est identique à celle affichée sur le serveur " +
                $"(commande « CytevioServer info »).\n\nFaire confiance à ce serveur ?",
                "Nouveau serveur", MessageBoxButton.YesNo, MessageBoxImage.Question);
        }
        else
        {
            answer = MessageBox.Show(this,
                $"ATTENTION : l'empreinte de sécurité du serveur « {target.Name} » a changé !\n\n" +
                $"Attendue : {CertFingerprint.Short(known.Fingerprint)}\n" +
                $"Reçue :    {CertFingerprint.Short(fingerprint)}\n\n" +
                $"Cela arrive si le serveur a été réinstallé, mais peut aussi indiquer une tentative d'usurpation.\n" +
                $"N'acceptez que si l'administrateur vous a confirmé la nouvelle empreinte.\n\n" +
                $"Accepter la nouvelle empreinte ?",
                "Empreinte modifiée", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        }

        if (answer != MessageBoxResult.Yes) return false;

        known ??= new KnownServer();
        // Any difference from the stored value, including a brand-new entry, drops the saved
        // token.
        if (known.Fingerprint != fingerprint)
            known.ProtectedToken = null; // un jeton visait l'ancien certificat, il n'a plus de sens
        known.Fingerprint = fingerprint;
        // Trust is saved before connecting, so it stays even if the sign-in that follows fails.
        _settings.KnownServers[target.Key] = known;
        _settings.Save();
        return true;
    }

    private void Complete(CytevioClient client, AuthOk ok, ConnectionTarget target, bool remember)
    {
        // The fingerprint comes from the live connection, not from the target, so it reflects the
        // certificate actually used.
        var known = _settings.KnownServers.GetValueOrDefault(target.Key) ?? new KnownServer();
        known.Fingerprint = client.Fingerprint!;
        known.Name = ok.ServerName;
        known.LastHost = target.Host;
        known.Port = target.Port;
        known.ProtectedToken = remember ? TokenProtector.Protect(ok.Token) : null;
        _settings.KnownServers[target.Key] = known;
        // Makes this server the auto-login target for the next start.
        _settings.LastServerKey = target.Key;
        // The typed address is kept only for targets without a ServerId, and cleared once a
        // discovered server is used.
        _settings.ManualHost = target.ServerId == null ? ManualHostBox.Text.Trim() : null;
        _settings.Save();

        Result = new LoginResult(client, ok,
            target with { Name = ok.ServerName, Fingerprint = client.Fingerprint! },
            ok.Token, remember);
        // Result is set first, since the caller reads it after the dialog closes and RunAsync uses
        // it to keep the banner.
        DialogResult = true;
    }

    // --------------------------------------------------------------- Bandeau d'état

    /// <summary>Exécute l'action asynchrone en affichant un message d'attente et en verrouillant les boutons.</summary>
    private async Task RunAsync(string busyText, Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        LoginButton.IsEnabled = RegisterButton.IsEnabled = false;
        ShowStatus(busyText, info: true);

        try
        {
            await action();
            // The banner is hidden only if the action changed neither Result nor the text, so
            // messages such as "Adresse introuvable" stay visible.
            if (Result == null && StatusText.Text == busyText)
                HideStatus();
        }
        catch (Exception ex)
        {
            // Every exception from the action, including rethrown authentication failures, ends up
            // here as a message.
            ShowStatus(Connector.Describe(ex));
        }
        finally
        {
            _busy = false;
            // Runs on success, failure and early return, so the buttons never stay locked.
            LoginButton.IsEnabled = RegisterButton.IsEnabled = true;
        }
    }

    private void ShowStatus(string text, bool info = false)
    {
        StatusText.Text = text;
        // Info messages use shared resources; errors use DangerBrush text on a fixed light
        // background.
        StatusText.Foreground = info
            ? (Brush)FindResource("MutedTextBrush")
            : (Brush)FindResource("DangerBrush");
        StatusBorder.Background = info
            ? (Brush)FindResource("BorderBrush")
            : new SolidColorBrush(Color.FromRgb(254, 242, 242));
        StatusBorder.Visibility = Visibility.Visible;
    }

    private void HideStatus() => StatusBorder.Visibility = Visibility.Collapsed;
}
