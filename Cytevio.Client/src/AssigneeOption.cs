namespace Cytevio.Client;

/// <summary>
/// Option of the task assignee dropdown. A null <see cref="Id"/> means "unassigned";
/// the dialog reads the selected option's <see cref="Id"/> as the assignee.
/// </summary>
public sealed record AssigneeOption(long? Id, string Name);
