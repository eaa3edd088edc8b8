/*
 * Checks that a frame parsed from its JSON text reads back as its record, and that a frame without
 * data is refused.
 */
using System.Text.Json;
using Cytevio.Shared;

namespace Cytevio.Tests;

public class ProtocolTests
{
    [Fact]
    public void Read_TurnsFrameIntoRecord_AndRefusesMissingData()
    {
        // The frame uses the short keys "t" for type and "d" for data, and the camel-case field
        // names are read through the shared Json.Options.
        var frame = JsonSerializer.Deserialize<Envelope>("""
            {"t":"task.upsert","d":{"id":7,"title":"Imprimer","notes":"","status":"doing","position":2.5,
             "assigneeId":null,"due":"2026-12-24","createdBy":1,"createdAt":"2026-12-01T10:00:00+00:00",
             "updatedAt":"2026-12-02T10:00:00+00:00","doneAt":null}}
            """, Json.Options)!;

        var task = frame.Read<TaskDto>();
        Assert.Equal(PacketTypes.TaskUpsert, frame.Type);
        // One tuple compares several fields at once: the fractional position survives, and the due
        // string becomes a DateOnly.
        Assert.Equal((7L, "doing", 2.5, new DateOnly(2026, 12, 24)), (task.Id, task.Status, task.Position, task.Due));

        // Read must refuse both a frame with no "d" key and one whose "d" is null, throwing
        // InvalidDataException in each case.
        var absent = JsonSerializer.Deserialize<Envelope>("""{"t":"pong"}""", Json.Options)!;
        var nul = JsonSerializer.Deserialize<Envelope>("""{"t":"pong","d":null}""", Json.Options)!;
        Assert.Throws<InvalidDataException>(() => absent.Read<ErrorDto>());
        Assert.Throws<InvalidDataException>(() => nul.Read<ErrorDto>());
    }
}
