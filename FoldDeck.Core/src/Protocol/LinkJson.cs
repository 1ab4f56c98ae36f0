/*
 * Holds one shared set of JSON settings for link messages: camelCase names matched by exact case,
 * null members left out, and enums written as strings. These helpers wrap a message as a frame
 * with flags 0 and decode a frame's payload back into a type. Decode turns JSON errors and a null
 * result into ProtocolException. HelloDisplay uses a forgiving converter that yields null for a
 * bad display object instead of failing the whole hello message.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FoldDeck.Core.Protocol;

public static class LinkJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize<T>(T message) => JsonSerializer.Serialize(message, Options);

    public static LinkFrame ToFrame<T>(T message, MessageType type) =>
        new(type, 0, JsonSerializer.SerializeToUtf8Bytes(message, Options));

    public static T Decode<T>(in LinkFrame frame)
    {
        try
        {
            var obj = JsonSerializer.Deserialize<T>(frame.Payload.Span, Options);
            // A payload that is the JSON literal null deserializes to null and is rejected here.
            return obj ?? throw new ProtocolException("empty " + typeof(T).Name);
        }
        catch (JsonException ex)
        {
            throw new ProtocolException("malformed " + typeof(T).Name + ": " + ex.Message);
        }
    }
}

public sealed record HelloMessage(
    int Version,
    string DeviceId,
    string DeviceName,
    string ClientNonce,
    bool Paired,
    IReadOnlyList<string>? Caps = null,
    HelloDisplay? Display = null);

[JsonConverter(typeof(HelloDisplayConverter))]
public sealed record HelloDisplay(int W, int H, int Hz);

public sealed class HelloDisplayConverter : JsonConverter<HelloDisplay?>
{
    /// <summary>
    /// This makes Read also run for a JSON null token, which then takes the non-object branch and
    /// returns null.
    /// </summary>
    public override bool HandleNull => true;

    public override HelloDisplay? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            // Skip leaves a scalar token as it is and moves past a whole array.
            reader.Skip();
            return null;
        }

        int? w = null;
        int? h = null;
        int? hz = null;
        var partial = false;
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            var name = reader.GetString();
            reader.Read();
            // Only a number that fits in Int32 counts. A value such as 59.94 or the string "60"
            // becomes null and marks the object partial.
            int? value = reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var n) ? n : null;
            // Nested values are skipped so the next Read lands on the following property name.
            if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
                reader.Skip();
            // Unknown property names are ignored.
            switch (name)
            {
                case "w": w = value; partial |= value == null; break;
                case "h": h = value; partial |= value == null; break;
                case "hz": hz = value; partial |= value == null; break;
            }
        }
        // Every field must be present and valid. For example, {"w":1920,"h":1080} lacks "hz" and
        // so reads as null.
        return !partial && w.HasValue && h.HasValue && hz.HasValue ? new HelloDisplay(w.Value, h.Value, hz.Value) : null;
    }

    public override void Write(Utf8JsonWriter writer, HelloDisplay? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }
        // Writes the same lowercase names that Read matches, whatever naming policy the options
        // hold.
        writer.WriteStartObject();
        writer.WriteNumber("w", value.W);
        writer.WriteNumber("h", value.H);
        writer.WriteNumber("hz", value.Hz);
        writer.WriteEndObject();
    }
}

public sealed record TestPatternMessage(
    int PatternVersion,
    string MonitorLabel,
    int WidthPx,
    int HeightPx,
    int RefreshHz,
    string HostName,
    int DurationMs,
    string Format,
    string Data);

public sealed record AuthChallenge(
    string ServerNonce,
    string HostId,
    string HostName,
    string HostOs,
    bool KnownDevice,
    SrpChallenge? Srp = null);
