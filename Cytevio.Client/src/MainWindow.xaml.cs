/*
 * The window shown after sign-in, built from the LoginResult. Load fills the chat from an AuthOk:
 * the general room first, one conversation per other member, then the messages oldest first, each
 * id once. Frames from the client's read loop come back on the UI thread through the dispatcher
 * and update the lists. The task board shows one column per status; its dialogs and drag and drop
 * send task frames, and only task.upsert and task.deleted from the server change the cards. When
 * the connection is lost, a loop finds the server again every few seconds and signs in with the
 * token; a refused token returns to the login. "Se déconnecter"
 * sends auth.logout and forgets the remembered token; a ready update shows a banner whose button
 * closes the window with App.RestartForUpdate set. Closing always disposes the client.
 */
using System.Collections.ObjectModel;
using System.Media;
using System.Windows;
using System.Windows.Input;
using Cytevio.Shared;

namespace Cytevio.Client;

public partial class MainWindow : Window
{
    private readonly ObservableCollection<ConversationVM> _conversations = [];
    /// <summary>Ids des messages affichés : un message reçu deux fois n'apparaît qu'une fois.</summary>
    private readonly HashSet<long> _messageIds = [];
    private readonly Dictionary<long, UserDto> _users = [];
    private readonly TaskColumn[] _columns = [new("todo", "À faire"), new("doing", "En cours"), new("done", "Terminé")];
    private readonly bool _remember;
    private ConnectionTarget _target;
    private CytevioClient _client;
    private AuthOk _auth;
    private string _token;
    /// <summary>Set once the window closes or logs out, which ends any reconnection loop.</summary>
    private bool _closing;

    /// <summary>Vrai quand l'utilisateur s'est déconnecté : l'application revient au login.</summary>
    public bool LogoutRequested { get; private set; }

    public MainWindow(LoginResult login)
    {
        InitializeComponent();
        (_client, _auth, _target, _token, _remember) = (login.Client, login.Auth, login.Target, login.Token, login.Remember);
        ConversationList.ItemsSource = _conversations;
        TaskBoard.ItemsSource = _columns;
        Load(_auth);
        Attach(_client);

        App.Updater.UpdateReady += OnUpdateReady;
        if (App.Updater.ReadyPackage != null)
            UpdateBanner.Visibility = Visibility.Visible;
    }

    /// <summary>(Re)construit les listes à partir de l'état initial envoyé par le serveur.</summary>
    private void Load(AuthOk auth)
    {
        _auth = auth;
        Title = $"Cytevio — {auth.ServerName} — {auth.Me.DisplayName}";
        HeaderText.Text = $"{auth.ServerName} · connecté en tant que {auth.Me.DisplayName}";

        // The open conversation stays open across a reconnection.
        var openPeer = (ConversationList.SelectedItem as ConversationVM)?.PeerId;
        _users.Clear();
        _messageIds.Clear();
        _conversations.Clear();
        _conversations.Add(new ConversationVM(null) { Title = "Général" });
        UpdateUsers(auth.Users);
        foreach (var message in auth.Messages.OrderBy(m => m.SentAt))
            AddMessage(message, countUnread: false);
        ConversationList.SelectedItem = _conversations.FirstOrDefault(c => c.PeerId == openPeer) ?? _conversations[0];

        foreach (var column in _columns)
            column.Cards.Clear();
        foreach (var task in auth.Tasks)
            UpsertTask(task);
    }

    private void Attach(CytevioClient client)
    {
        // Disconnected is subscribed first, since subscribing FrameReceived starts the read loop.
        client.Disconnected += () => Dispatcher.BeginInvoke(() => OnDisconnectedAsync(client));
        client.FrameReceived += frame => Dispatcher.BeginInvoke(() => OnFrame(frame));
    }

    private void OnFrame(Envelope frame)
    {
        switch (frame.Type)
        {
            case PacketTypes.ChatMessage:
                AddMessage(frame.Read<ChatMessageDto>(), countUnread: true);
                break;
            case PacketTypes.Users:
                UpdateUsers(frame.Read<UserListDto>().Users);
                break;
            case PacketTypes.ChatPurge:
                var before = frame.Read<ChatPurgeDto>().Before;
                foreach (var conversation in _conversations)
                    conversation.RemoveOlderThan(before, _messageIds);
                break;
            case PacketTypes.TaskUpsert:
                UpsertTask(frame.Read<TaskDto>());
                break;
            case PacketTypes.TaskDeleted:
                RemoveTask(frame.Read<TaskIdDto>().Id);
                break;
            case PacketTypes.Error:
                ShowStatus(frame.Read<ErrorDto>().Message);
                break;
        }
    }

    // ------------------------------------------------------------------ Chat

    private void UpdateUsers(IEnumerable<UserDto> users)
    {
        foreach (var user in users)
        {
            _users[user.Id] = user;
            if (user.Id == _auth.Me.Id) continue;
            var conversation = _conversations.FirstOrDefault(c => c.PeerId == user.Id);
            if (conversation == null)
                _conversations.Add(conversation = new ConversationVM(user.Id));
            conversation.Title = user.DisplayName;
            conversation.IsOnline = user.Online;
        }
    }

    private void AddMessage(ChatMessageDto message, bool countUnread)
    {
        // Général pour To null ; sinon la conversation avec l'autre membre, quel que soit l'expéditeur.
        var peer = message.To is null ? null : message.From == _auth.Me.Id ? message.To : message.From;
        var conversation = _conversations.FirstOrDefault(c => c.PeerId == peer);
        if (conversation == null || !_messageIds.Add(message.Id)) return;

        var mine = message.From == _auth.Me.Id;
        var sender = _users.GetValueOrDefault(message.From)?.DisplayName ?? "?";
        conversation.Append(new MessageVM(message, sender, mine, Fr.ColorFor(message.From)));
        if (conversation == ConversationList.SelectedItem)
            MessageList.ScrollIntoView(conversation.Messages[^1]);
        else if (countUnread)
            conversation.Unread++;
    }

    private void ConversationList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (ConversationList.SelectedItem is not ConversationVM conversation) return;
        conversation.Unread = 0;
        ChatPanel.DataContext = conversation;
        if (conversation.Messages.Count > 0)
            MessageList.ScrollIntoView(conversation.Messages[^1]);
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        var text = MessageInput.Text.Trim();
        if (text.Length == 0 || ConversationList.SelectedItem is not ConversationVM conversation) return;
        if (await SendAsync(PacketTypes.ChatSend, new ChatSendDto(conversation.PeerId, text)))
            MessageInput.Clear();
    }

    private void MessageInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter sends, like the button.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        Send_Click(sender, e);
    }

    // ---------------------------------------------------------------- Tâches

    /// <summary>Remplace ou ajoute la carte d'une tâche, à sa place dans la colonne de son statut.</summary>
    private void UpsertTask(TaskDto task)
    {
        RemoveTask(task.Id);
        var column = _columns.FirstOrDefault(c => c.Status == task.Status);
        if (column == null) return;
        var assignee = task.AssigneeId is { } id ? _users.GetValueOrDefault(id)?.DisplayName : null;
        var creator = _users.GetValueOrDefault(task.CreatedBy)?.DisplayName ?? "?";
        var card = new TaskCardVM(task, assignee, creator, task.AssigneeId == _auth.Me.Id);
        column.Cards.Insert(column.Cards.TakeWhile(c => c.Position <= task.Position).Count(), card);
    }

    private void RemoveTask(long id)
    {
        foreach (var column in _columns)
            if (column.Cards.FirstOrDefault(c => c.Id == id) is { } card)
                column.Cards.Remove(card);
    }

    /// <summary>"Non assigné" d'abord, puis les membres.</summary>
    private List<AssigneeOption> Assignees() =>
        [new(null, "Non assigné"), .. _users.Values.OrderBy(u => u.DisplayName).Select(u => new AssigneeOption(u.Id, u.DisplayName))];

    private async void NewTask_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new TaskEditWindow(null, Assignees(), NewTaskTitle.Text.Trim()) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // No status: the server puts the task in "todo".
        if (await SendAsync(PacketTypes.TaskCreate, new TaskCreateDto(dialog.TaskTitle, dialog.TaskNotes, null, dialog.AssigneeId, dialog.Due)))
            NewTaskTitle.Clear();
    }

    private async void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2 || ((FrameworkElement)sender).DataContext is not TaskCardVM card) return;
        var dialog = new TaskEditWindow(card.Dto, Assignees()) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        if (dialog.DeleteRequested)
            await SendAsync(PacketTypes.TaskDelete, new TaskIdDto(card.Id));
        else
            await SendAsync(PacketTypes.TaskUpdate, new TaskUpdateDto(card.Id, dialog.TaskTitle, dialog.TaskNotes, dialog.AssigneeId, dialog.Due));
    }

    private void Card_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed && sender is FrameworkElement { DataContext: TaskCardVM card } element)
            DragDrop.DoDragDrop(element, card, DragDropEffects.Move);
    }

    private async void Column_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(TaskCardVM)) is not TaskCardVM card
            || ((FrameworkElement)sender).DataContext is not TaskColumn column) return;
        var target = (e.OriginalSource as FrameworkElement)?.DataContext as TaskCardVM;
        if (target?.Id == card.Id) return;

        // Sur une carte : entre elle et sa voisine du dessus ; ailleurs : après la dernière carte.
        var cards = column.Cards.Where(c => c.Id != card.Id).ToList();
        var index = target is null ? -1 : cards.IndexOf(target);
        var position = index < 0 ? (cards.Count > 0 ? cards[^1].Position + 1 : 1)
            : index == 0 ? cards[0].Position - 1
            : (cards[index - 1].Position + cards[index].Position) / 2;
        await SendAsync(PacketTypes.TaskMove, new TaskMoveDto(card.Id, column.Status, position));
    }

    /// <summary>Envoie une trame ; un échec s'affiche sur la ligne d'état.</summary>
    private async Task<bool> SendAsync(string type, object? data = null)
    {
        try
        {
            await _client.SendAsync(type, data);
            return true;
        }
        catch (Exception ex)
        {
            ShowStatus(Connector.Describe(ex));
            return false;
        }
    }

    // ------------------------------------------------------------ Reconnexion

    private async Task OnDisconnectedAsync(CytevioClient client)
    {
        // A client replaced by a reconnection, or a window being closed, is not reconnected.
        if (_closing || client != _client) return;
        ShowStatus("Connexion au serveur perdue. Reconnexion en cours…");
        Beep();

        while (!_closing)
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            if (_closing) return;
            try
            {
                // Le serveur a pu changer d'adresse : la découverte le retrouve par son identifiant.
                _target = await Connector.RefreshAddressAsync(_target);
                var (fresh, auth) = await Connector.ConnectAsync(_target, PacketTypes.Login,
                    new LoginRequest(_auth.Me.Username, null, _token));
                if (_closing)
                {
                    await fresh.DisposeAsync();
                    return;
                }
                await _client.DisposeAsync();
                _client = fresh;
                _token = auth.Token ?? _token;
                if (_remember) SaveToken(_token);
                Load(auth);
                Attach(fresh);
                StatusText.Visibility = Visibility.Collapsed;
                Beep();
                return;
            }
            catch (AuthenticationFailedException)
            {
                // Jeton refusé : il est oublié et l'utilisateur revient à la connexion.
                SaveToken(null);
                LogoutRequested = true;
                Close();
                return;
            }
            catch (Exception)
            {
                // Serveur toujours injoignable : nouvel essai au tour suivant.
            }
        }
    }

    /// <summary>Remplace le jeton mémorisé pour ce serveur, ou l'oublie avec null.</summary>
    private void SaveToken(string? token)
    {
        var settings = ClientSettings.Load();
        if (settings.KnownServers.GetValueOrDefault(_target.Key) is not { } known) return;
        known.ProtectedToken = token is null ? null : TokenProtector.Protect(token);
        settings.Save();
    }

    private static void Beep()
    {
        if (ClientSettings.Load().SoundEnabled)
            SystemSounds.Beep.Play();
    }

    // ------------------------------------------------- Déconnexion et fermeture

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        // Set before sending, so the server closing the connection starts no reconnection.
        _closing = true;
        await SendAsync(PacketTypes.Logout);
        SaveToken(null);
        LogoutRequested = true;
        Close();
    }

    private void OnUpdateReady() =>
        Dispatcher.BeginInvoke(() => UpdateBanner.Visibility = Visibility.Visible);

    private void Restart_Click(object sender, RoutedEventArgs e)
    {
        App.RestartForUpdate = true;
        Close();
    }

    private async void Window_Closed(object? sender, EventArgs e)
    {
        _closing = true;
        App.Updater.UpdateReady -= OnUpdateReady;
        await _client.DisposeAsync();
    }

    private void ShowStatus(string text)
    {
        StatusText.Text = text;
        StatusText.Visibility = Visibility.Visible;
    }
}
