using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelvoLio.FolioSpace;

/// <summary>
/// Reads a JSON string or number as a string and always writes a string.
/// </summary>
public sealed class StringOrNumberJsonConverter : JsonConverter<string?>
{
    /// <summary>
    /// A number token keeps its raw text, so 1.50 stays "1.50" instead of becoming 1.5. A token
    /// split across buffers is read from ValueSequence.
    /// </summary>
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString(),
            JsonTokenType.Number => Encoding.UTF8.GetString(reader.HasValueSequence ? reader.ValueSequence.ToArray() : reader.ValueSpan.ToArray()),
            JsonTokenType.Null => null,
            _ => throw new JsonException($"Expected a string or number, found {reader.TokenType}.")
        };

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        // A null value is written as JSON null, not as a string.
        if (value is null)
            writer.WriteNullValue();
        else
            writer.WriteStringValue(value);
    }
}
