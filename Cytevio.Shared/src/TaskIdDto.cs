/*
 * Wraps a single 64-bit task id in an immutable record with value equality.
 */
namespace Cytevio.Shared;

public sealed record TaskIdDto(long Id);
