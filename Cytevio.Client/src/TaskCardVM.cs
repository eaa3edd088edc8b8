/*
 * Read-only card model that wraps one TaskDto along with names resolved by its caller, and derives
 * display flags and texts from it. The due-date flags and labels are compared with DateTime.Today
 * on every read, so they reflect the day at the moment they are read. A task whose status is
 * "done" is never overdue or due soon.
 */
using Cytevio.Shared;

namespace Cytevio.Client;

/// <summary>
/// One card on the task board. Immutable: a change always comes as a whole new
/// <see cref="TaskDto"/> and a new card.
/// </summary>
public sealed class TaskCardVM
{
    public TaskCardVM(TaskDto dto, string? assigneeName, string creatorName, bool assignedToMe)
    {
        Dto = dto;
        AssigneeName = assigneeName;
        _creatorName = creatorName;
        AssignedToMe = assignedToMe;
    }

    public TaskDto Dto { get; }

    public long Id => Dto.Id;
    public string Title => Dto.Title;
    public string Notes => Dto.Notes;
    public bool HasNotes => !string.IsNullOrWhiteSpace(Dto.Notes);
    public string Status => Dto.Status;
    public double Position => Dto.Position;

    public bool IsDone => Dto.Status == "done";

    /// <summary>Null = unassigned.</summary>
    public string? AssigneeName { get; }

    public bool HasAssignee => AssigneeName is not null;

    /// <summary>True when the task is assigned to the current user.</summary>
    public bool AssignedToMe { get; }

    private readonly string _creatorName;

    public bool IsOverdue
    {
        get
        {
            // A due date strictly before today counts as overdue. For example, a task due
            // yesterday is overdue, and one due today is not.
            if (Dto.Due is { } due && !IsDone)
                return due < DateOnly.FromDateTime(DateTime.Today);
            return false;
        }
    }

    /// <summary>Due today or tomorrow (and not overdue, not done).</summary>
    public bool IsDueSoon
    {
        get
        {
            // Overdue dates are excluded first, so only today and tomorrow qualify. For example,
            // with a given today, a task due today or tomorrow is due soon, and one due the day
            // after tomorrow is not.
            if (Dto.Due is { } due && !IsDone && !IsOverdue)
                return due <= DateOnly.FromDateTime(DateTime.Today).AddDays(1);
            return false;
        }
    }

    /// <summary>
    /// Today, tomorrow and yesterday are shown as words; other dates as "d MMM", or "d MMM yyyy" for another year.
    /// </summary>
    public string DueText
    {
        get
        {
            if (Dto.Due is not { } due)
                return "";

            var demain = DateOnly.FromDateTime(DateTime.Today).AddDays(1);   // date of tomorrow
            var hier = DateOnly.FromDateTime(DateTime.Today).AddDays(-1);   // date of yesterday

            if (due == DateOnly.FromDateTime(DateTime.Today))
                return "Aujourd'hui";

            if (due == demain)
                return "Demain";

            if (due == hier)
                return "Hier";

            // Falls through only for dates other than yesterday, today and tomorrow. The month is
            // abbreviated in French, and the year is added only when it differs from the current year.
            return due.ToString(due.Year == DateTime.Today.Year ? "d MMM" : "d MMM yyyy", Fr.Culture);
        }
    }

    public string ToolTipText
    {
        get
        {
            // The creation time is converted to local time before formatting; a done time is added on a
            // second line only when DoneAt has a value.
            var text = $"Créée par {_creatorName} le {Dto.CreatedAt.LocalDateTime.ToString("d MMMM à HH:mm", Fr.Culture)}";

            if (Dto.DoneAt is { } doneAt)
                text += $"\nTerminée le {doneAt.LocalDateTime.ToString("d MMMM à HH:mm", Fr.Culture)}";

            return text + "\nDouble-clic pour modifier · glisser-déposer pour déplacer";
        }
    }
}
