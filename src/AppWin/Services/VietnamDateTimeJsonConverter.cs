/*
 * Reads the backend's ISO times as Vietnam wall-clock time (UTC+7): "2025-01-01T03:00:00Z" and
 * "2025-01-01T10:00:00+07:00" both read as 10:00. A time without an offset is already taken as
 * Vietnam time. Writes ISO 8601 with the +07:00 offset.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AppWin.Services;

public class VietnamDateTimeJsonConverter : JsonConverter<DateTime>
{
    private static readonly TimeSpan VietnamOffset = TimeSpan.FromHours(7);

    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var value = reader.GetDateTime();
        if (value.Kind == DateTimeKind.Unspecified)
            return value;
        return new DateTimeOffset(value.ToUniversalTime()).ToOffset(VietnamOffset).DateTime;
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        var vietnamTime = value.Kind == DateTimeKind.Unspecified
            ? new DateTimeOffset(value, VietnamOffset)
            : new DateTimeOffset(value.ToUniversalTime()).ToOffset(VietnamOffset);
        writer.WriteStringValue(vietnamTime);
    }
}
