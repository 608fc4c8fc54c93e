/*
 * The nullable form of VietnamDateTimeJsonConverter. The serializer reads and writes a JSON null
 * itself, so only real times reach this converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AppWin.Services;

public class NullableVietnamDateTimeJsonConverter : JsonConverter<DateTime?>
{
    private readonly VietnamDateTimeJsonConverter inner = new();

    public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        inner.Read(ref reader, typeof(DateTime), options);

    public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options) =>
        inner.Write(writer, value.GetValueOrDefault(), options);
}
