/*
 * Converts Vector3 to and from JSON for System.Text.Json. Read accepts a three-number array or an
 * object of x, y and z members, and stops on the closing token as a converter must. Write always
 * emits the array form, so an object read in is written back as an array.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HoverGame.Core.Content;

/// <summary>
/// Reads a <see cref="Vector3"/> authored as <c>[x, y, z]</c> (or an <c>{"x", "y", "z"}</c> object, any
/// case) and writes <c>[x, y, z]</c>. Needed because Vector3's X/Y/Z are fields, which the serializer skips.
/// </summary>
public sealed class Vector3JsonConverter : JsonConverter<Vector3>
{
    public override Vector3 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.StartArray)
        {
            Span<float> v = stackalloc float[3];
            int n = 0;
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                // The check comes before the store, so a fourth number throws instead of writing
                // past the three-slot span.
                if (n == 3) throw new JsonException("A Vector3 array holds three numbers.");
                v[n++] = reader.GetSingle();
            }
            // Catches short arrays: [1, 2] ends the loop with n = 2 and throws.
            if (n != 3) throw new JsonException("A Vector3 array holds three numbers.");
            return new Vector3(v[0], v[1], v[2]);
        }
        if (reader.TokenType == JsonTokenType.StartObject)
        {
            // Members left out stay 0, so {"x": 1} reads as (1, 0, 0); a repeated member keeps its
            // last value.
            var result = Vector3.Zero;
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                string name = reader.GetString() ?? "";
                reader.Read();
                float value = reader.GetSingle();
                // Lowercasing makes "X" and "x" the same member.
                switch (name.ToLowerInvariant())
                {
                    case "x": result.X = value; break;
                    case "y": result.Y = value; break;
                    case "z": result.Z = value; break;
                    default: throw new JsonException($"Unknown Vector3 member \"{name}\".");
                }
            }
            return result;
        }
        throw new JsonException($"Expected a Vector3 as [x, y, z], found {reader.TokenType}.");
    }

    public override void Write(Utf8JsonWriter writer, Vector3 value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        writer.WriteNumberValue(value.X);
        writer.WriteNumberValue(value.Y);
        writer.WriteNumberValue(value.Z);
        writer.WriteEndArray();
    }
}
