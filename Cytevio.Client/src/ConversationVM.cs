/*
 * View models for the chat tab. A ConversationVM is one thread, either the general room or a
 * private chat with one peer, and holds its MessageVM items oldest first. It keeps each message's
 * day-separator flag correct as messages are appended at the end or trimmed from the start. A
 * MessageVM wraps a ChatMessageDto and shows its time in local time with French formats from Fr.
 * Derived properties such as Initials, Subtitle and HasUnread have no setters, so the setters of
 * the values they depend on announce their changes for the bindings.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using Cytevio.Shared;

namespace Cytevio.Client;

/// <summary>
/// Un élément du fil de conversation (un message, avec un séparateur
/// de jour quand c'est le premier du jour — comme WhatsApp/Teams).
/// <see cref="DayText"/> est "aujourd'hui"/"hier"/"mardi 18 juin"…
/// </summary>
public sealed class MessageVM : ObservableObject
{
    private readonly ChatMessageDto _dto;

    public MessageVM(ChatMessageDto dto, string senderName, bool isMine, Brush senderBrush)
    {
        _dto = dto;
        SenderName = senderName;
        IsMine = isMine;
        SenderBrush = senderBrush;
    }

    public long Id => _dto.Id;
    public long SenderId => _dto.From;
    public string Text => _dto.Text;
    public DateTimeOffset SentAt => _dto.SentAt;
    /// <summary>
    /// Converted to the machine's time zone, so both the day grouping and the displayed times
    /// follow local dates.
    /// </summary>
    public DateTime Local => _dto.SentAt.LocalDateTime;

    public string SenderName { get; }
    public bool IsMine { get; }
    public Brush SenderBrush { get; }

    /// <summary>Heure affichée dans la bulle ("14:32").</summary>
    public string TimeText => Local.ToString("HH:mm", Fr.Culture);

    /// <summary>Heure complète, pour l'info-bulle ("mardi 17 juin 2025 à 14:32:08").</summary>
    public string FullTime => Local.ToString("dddd d MMMM yyyy à HH:mm:ss", Fr.Culture);

    /// <summary>Étiquette de la ligne "nouveau jour" — toujours le jour du message,
    /// que le séparateur soit visible ou non.</summary>
    public string DayText => Fr.Day(Local);

    private bool _showDay;

    /// <summary>Vrai quand c'est le premier message d'un nouveau jour — la vue y ajoute
    /// une ligne "— aujourd'hui —" au-dessus de la bulle.</summary>
    public bool ShowDay
    {
        get => _showDay;
        // Set raises PropertyChanged only when the value changes.
        set => Set(ref _showDay, value);
    }
}

/// <summary>
/// Une conversation de l'onglet Chat : soit le salon général (<see cref="PeerId"/>
/// null), soit une conversation privée avec un utilisateur précis.
/// La liste des messages est une ObservableCollection : <c>Add</c> déclenche tout seul la mise
/// à jour de l'écran.
/// </summary>
public sealed class ConversationVM : ObservableObject
{
    public ObservableCollection<MessageVM> Messages { get; } = [];

    public ConversationVM(long? peerId) => PeerId = peerId;

    /// <summary>Null pour le salon général, l'id de l'autre utilisateur sinon.</summary>
    public long? PeerId { get; }

    public bool IsGeneral => PeerId is null;

    // Les propriétés affichées notifient leurs changements (INotifyPropertyChanged via
    // ObservableObject) : sans ça, l'interface ne saurait pas qu'elle doit se rafraîchir.
    private bool _isOnline;
    private int _unread;
    private string _title = "";

    public string Title
    {
        get => _title;
        set
        {
            // Initials is computed from Title and has no setter, so its change has to be announced
            // here.
            if (Set(ref _title, value)) { Raise(nameof(Initials)); Raise(nameof(Subtitle)); }
        }
    }

    public string Initials => IsGeneral ? "#" : Fr.Initials(Title);

    /// <summary>
    /// The null-forgiving access holds because IsGeneral is false only when PeerId has a value.
    /// </summary>
    public Brush AvatarBrush => IsGeneral ? Brushes.SlateGray : Fr.ColorFor(PeerId!.Value);

    public bool IsOnline
    {
        get => _isOnline;
        set { if (Set(ref _isOnline, value)) Raise(nameof(Subtitle)); }
    }

    public string Subtitle => IsGeneral
        ? "Salon général — visible par tous"
        : IsOnline ? "En ligne — conversation privée" : "Hors ligne — conversation privée";

    /// <summary>Messages reçus pendant qu'on regardait ailleurs.</summary>
    public int Unread
    {
        get => _unread;
        // HasUnread changes only when Unread crosses zero, but it is announced on every real
        // change of Unread.
        set { if (Set(ref _unread, value)) Raise(nameof(HasUnread)); }
    }

    public bool HasUnread => Unread > 0;

    /// <summary>
    /// Ajoute un message à la fin du fil ; il affiche le séparateur de jour s'il est le
    /// premier de la conversation ou le premier d'un nouveau jour.
    /// </summary>
    public void Append(MessageVM m)
    {
        // Premier message de la conversation, ou premier d'un nouveau jour.
        m.ShowDay = Messages.Count == 0 || Messages[^1].Local.Date != m.Local.Date;
        // Each message is compared only with the one before it, so messages must arrive oldest
        // first. For example, a message at 23:58 followed by one at 00:03 the next day gets a
        // separator, while two messages sent on the same day do not.
        Messages.Add(m);
    }

    /// <summary>Supprime de l'affichage les messages plus vieux que <paramref name="before"/>,
    /// en les retirant aussi de <paramref name="ids"/>.</summary>
    public void RemoveOlderThan(DateTimeOffset before, ISet<long> ids)
    {
        // Tracks whether anything was removed, so the flag on the new first message is changed
        // only after a trim.
        var removedAny = false;
        // Stops at the first message that is not older than the cutoff, which relies on the list
        // being sorted oldest first.
        while (Messages.Count > 0 && Messages[0].SentAt < before)
        {
            // The id leaves the set together with the message, so the set and the list stay in
            // step.
            ids.Remove(Messages[0].Id);
            Messages.RemoveAt(0);
            removedAny = true;
        }

        // Le nouveau premier message devient le début d'un jour (le message d'avant est parti).
        if (removedAny && Messages.Count > 0)
            Messages[0].ShowDay = true;
    }
}
