/*
 * Immutable records describe a task card and the requests that create, edit or move it.
 */
namespace Cytevio.Shared;

public sealed record TaskDto(
    long Id,
    string Title,
    string Notes,
    string Status,
    double Position,
    long? AssigneeId,
    DateOnly? Due,
    long CreatedBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? DoneAt);

/// <summary>
/// Notes and Status are nullable here, unlike in TaskDto.
/// </summary>
public sealed record TaskCreateDto(
    string Title,
    string? Notes,
    string? Status,
    long? AssigneeId,
    DateOnly? Due);

public sealed record TaskUpdateDto(
    long Id,
    string Title,
    string Notes,
    long? AssigneeId,
    DateOnly? Due);

/// <summary>
/// Only this request carries Position; edits carry neither Position nor Status.
/// </summary>
public sealed record TaskMoveDto(long Id, string Status, double Position);
