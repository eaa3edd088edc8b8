/*
 * Modal dialog that either fills its inputs from an existing task or starts blank for a new one,
 * checks the title on save, and copies the inputs into read-only properties. TaskTitle, TaskNotes,
 * AssigneeId and Due are set only by a successful save, just before the dialog closes with a true
 * result. A true result with DeleteRequested set means the user confirmed deletion, and those
 * properties then keep their defaults.
 */
using System.Windows;
using System.Windows.Controls;
using Cytevio.Shared;

namespace Cytevio.Client;

/// <summary>
/// Dialog used both to create a task and to edit an existing one.
/// </summary>
public partial class TaskEditWindow : Window
{
    public string TaskTitle { get; private set; } = "";
    public string TaskNotes { get; private set; } = "";
    public long? AssigneeId { get; private set; }
    public DateOnly? Due { get; private set; }
    public bool DeleteRequested { get; private set; }

    public TaskEditWindow(TaskDto? task, IReadOnlyList<AssigneeOption> assignees, string initialTitle = "")
    {
        InitializeComponent();

        AssigneeBox.ItemsSource = assignees;

        if (task is null)
        {
            Title = Heading.Text = "Nouvelle tâche";
            DeleteButton.Visibility = Visibility.Collapsed;
            TitleBox.Text = initialTitle;
            AssigneeBox.SelectedIndex = 0; // "Non assigné"
        }
        else
        {
            TitleBox.Text = task.Title;
            NotesBox.Text = task.Notes;
            // A task whose AssigneeId is null matches the option with a null Id, because two null
            // long? values compare equal. An assignee missing from the list falls back to the
            // first option.
            AssigneeBox.SelectedItem = assignees.FirstOrDefault(a => a.Id == task.AssigneeId)
                                       ?? assignees.FirstOrDefault();
            // The date becomes midnight of that day for the picker; Save_Click keeps only the date
            // part.
            DuePicker.SelectedDate = task.Due?.ToDateTime(TimeOnly.MinValue);
        }

        // Focus is set once the window has loaded, and the caret goes to the end of any preset
        // title.
        Loaded += (_, _) =>
        {
            TitleBox.Focus();
            TitleBox.CaretIndex = TitleBox.Text.Length;
        };
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A title made only of spaces trims to empty and is refused.
        var title = TitleBox.Text.Trim();
        if (title.Length == 0)
        {
            ErrorText.Text = "Le titre est obligatoire.";
            ErrorText.Visibility = Visibility.Visible;
            TitleBox.Focus();
            return;
        }

        TaskTitle = title;
        TaskNotes = NotesBox.Text.Trim();
        // Null when nothing is selected or when the selected option has a null Id.
        AssigneeId = (AssigneeBox.SelectedItem as AssigneeOption)?.Id;
        Due = DuePicker.SelectedDate is { } d ? DateOnly.FromDateTime(d) : null;
        // Setting DialogResult closes the window; DeleteRequested is what tells a save from a
        // delete.
        DialogResult = true;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // No is the default button, so pressing Enter does not delete.
        if (MessageBox.Show(this, "Supprimer définitivement cette tâche ?", "Supprimer",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        DeleteRequested = true;
        DialogResult = true;
    }
}
