/*
 * Immutable records carrying chat messages and a purge cutoff time.
 */
namespace Cytevio.Shared;

public sealed record ChatMessageDto(
    long Id,
    long From,
    long? To,
    string Text,
    DateTimeOffset SentAt);

public sealed record ChatPurgeDto(DateTimeOffset Before);
