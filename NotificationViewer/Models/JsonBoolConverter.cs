/*
 * Reads bool fields from JSON that native code may write as literals, strings or numbers, and
 * always writes them back as plain JSON true or false.
 */
using System.Text.Json.Serialization;

namespace NotificationViewer.Models;

/// <summary>
/// Provides serialization for bool values sent to native code.
/// </summary>
internal class JsonBoolConverter : JsonConverter<bool>
{
    public override void Write(System.Text.Json.Utf8JsonWriter writer, bool value, System.Text.Json.JsonSerializerOptions options)
    {
        // Just serialize it as bool
        writer.WriteBooleanValue(value);
    }

    public override bool Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        // Allow deserializing as int, bool, or string bool value
        switch (reader.TokenType)
        {
        case System.Text.Json.JsonTokenType.True:
            return true;
        case System.Text.Json.JsonTokenType.False:
            return false;
        case System.Text.Json.JsonTokenType.String:
            // bool.TryParse ignores case and surrounding whitespace, so " True " is accepted, but
            // a string such as "1" or "yes" throws JsonException.
            if (!bool.TryParse(reader.GetString(), out bool boolValue))
            {
                throw new System.Text.Json.JsonException();
            }

            return boolValue;
        case System.Text.Json.JsonTokenType.Number:
            // Any nonzero number reads as true: 0 gives false and 7 gives true. 0.5 fails the
            // integer read, reaches the double path and gives true.
            if (reader.TryGetInt64(out long intValue))
            {
                return Convert.ToBoolean(intValue);
            }

            if (reader.TryGetDouble(out double doubleValue))
            {
                return Convert.ToBoolean(doubleValue);
            }

            return false;
        // Null, arrays and objects are rejected rather than treated as false.
        default:
            throw new System.Text.Json.JsonException();
        }
    }
}
