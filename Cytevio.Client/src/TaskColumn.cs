/*
 * One column of the task board: a status, its French header and the cards of that status, kept in
 * Position order by MainWindow.
 */
using System.Collections.ObjectModel;

namespace Cytevio.Client;

/// <summary>Colonne du tableau des tâches ("todo", "doing" ou "done").</summary>
public sealed record TaskColumn(string Status, string Header)
{
    public ObservableCollection<TaskCardVM> Cards { get; } = [];
}
