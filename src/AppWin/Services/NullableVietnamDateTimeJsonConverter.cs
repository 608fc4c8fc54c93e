/*
 * The nullable form of VietnamDateTimeJsonConverter: a JSON null reads and writes as null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AppWin.Services;

public class NullableVietnamDateTimeJsonConverter : JsonConverter<DateTime?>
{
    private readonly VietnamDateTimeJsonConverter inner = new();

    public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;
        return inner.Read(ref reader, typeof(DateTime), options);
    }

    public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
    {
        if (value is null)
            writer.WriteNullValue();
        else
            inner.Write(writer, value.Value, options);
    }
}
