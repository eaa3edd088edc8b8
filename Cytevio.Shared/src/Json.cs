/*
 * Holds the one set of JSON options that every frame is written and read with: the web defaults
 * (camelCase names, case-insensitive reading, numbers allowed as strings).
 */
using System.Text.Json;

namespace Cytevio.Shared;

public static class Json
{
    /// <summary>Options du fil, partagées par l'écriture et la lecture des trames.</summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
