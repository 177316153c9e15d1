using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garbeza.Core;

/// <summary>
/// The one set of serializer options that the wire, the cache and the signed payloads share, so a
/// value reads back exactly as it was written.
/// </summary>
public static class JsonDefaults
{
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading) with enums as camelCase strings, so
    /// OfflineExpiryBehavior.Restricted travels as "restricted", the string decisions are compared with.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };
}

/// <summary>
/// Deterministic JSON bytes for signing: members of every object in ordinal order of their names at
/// every depth, no whitespace, array order kept. A payload reformatted or reordered in transit
/// therefore gives the same bytes.
/// </summary>
public static class CanonicalJson
{
    public static byte[] SerializeToUtf8Bytes<T>(T value)
    {
        var element = JsonSerializer.SerializeToElement(value, JsonDefaults.Options);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            Write(writer, element);
        }
        return stream.ToArray();
    }

    private static void Write(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject().OrderBy(property => property.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    Write(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    Write(writer, item);
                }
                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                // Rewriting the decoded string settles how it was escaped in transit.
                writer.WriteStringValue(element.GetString());
                break;
            default:
                writer.WriteRawValue(element.GetRawText());
                break;
        }
    }
}
