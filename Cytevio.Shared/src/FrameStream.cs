/*
 * Reads and writes frames on a stream: one Envelope a line, as JSON with Json.Options, UTF-8,
 * ended by "\n". Writes are serialized, so several tasks can send on one connection.
 */
using System.Text;
using System.Text.Json;

namespace Cytevio.Shared;

public sealed class FrameStream(Stream stream)
{
    private readonly StreamReader _reader = new(stream, new UTF8Encoding(false));
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <summary>La trame suivante, ou null quand l'autre côté a fermé la connexion.</summary>
    public async Task<Envelope?> ReadAsync(CancellationToken ct = default)
    {
        var line = await _reader.ReadLineAsync(ct);
        return line is null ? null
            : JsonSerializer.Deserialize<Envelope>(line, Json.Options) ?? throw new InvalidDataException("Trame vide.");
    }

    /// <summary>Envoie une trame ; sans donnée, "d" vaut null.</summary>
    public async Task SendAsync(string type, object? data)
    {
        var frame = new Envelope { Type = type, Data = JsonSerializer.SerializeToElement(data, Json.Options) };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, Json.Options).Append((byte)'\n').ToArray();
        await _writeLock.WaitAsync();
        try
        {
            await stream.WriteAsync(bytes);
            await stream.FlushAsync();
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
