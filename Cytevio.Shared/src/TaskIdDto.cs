/*
 * Wraps a single 64-bit task id in an immutable record with value equality.
 */
using System.Text.Json;

namespace Cytevio.Shared;

public sealed record TaskIdDto(long Id);
