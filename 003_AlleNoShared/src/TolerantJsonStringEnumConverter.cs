using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlleNo.Shared;

/// <summary>
/// Writes enum members as their names and reads them back by name, ignoring case. A name this
/// version does not know reads as the member named <c>Unknown</c>, or as the default value where
/// the enum has no such member, so a newer peer cannot break deserialization.
/// </summary>
public sealed class TolerantJsonStringEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String
            && Enum.TryParse(reader.GetString(), ignoreCase: true, out T value)
            && Enum.IsDefined(typeof(T), value))
            return value;
        if (reader.TokenType != JsonTokenType.String)
            reader.Skip();
        return Enum.TryParse("Unknown", out T unknown) ? unknown : default;
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
