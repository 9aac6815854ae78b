/*
 * Writes object graphs as indented JSON and reads JSON back into plain dictionaries and arrays.
 * Serialize walks a value recursively through Write, which picks a JSON form by runtime type and
 * falls back to reflecting over public properties, so anonymous report objects serialize without
 * attributes. WriteObject and WriteArray carry the nesting depth for two-space indentation.
 * Parsing hands the text to JavaScriptSerializer, then Normalize rebuilds the result as
 * dictionaries and object?[] arrays. The Get* extension methods read typed members from those
 * dictionaries and return a fallback or null when a member is missing or has the wrong type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FreeWiFiHotspot.Shared;

/// <summary>
/// The one exception type the parse methods throw for malformed or wrongly shaped JSON. The
/// serializer's own error is kept as the inner exception.
/// </summary>
internal sealed class JsonFormatException : Exception
{
    public JsonFormatException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

internal static class SimpleJson
{
    public static string Serialize(object? value)
    {
        var builder = new StringBuilder();
        Write(builder, value, 0);
        return builder.ToString();
    }

    public static IReadOnlyDictionary<string, object?> ParseObject(string json)
    {
        // Succeeds only when the root is a JSON object; an array, string, number or null at the
        // root throws.
        return Parse(json) as IReadOnlyDictionary<string, object?>
            ?? throw new JsonFormatException("Expected a JSON object.");
    }

    public static IReadOnlyList<IReadOnlyDictionary<string, object?>> ParseArrayOfObjects(string json)
    {
        // Every element must be an object, so a single number or nested array anywhere in the list
        // makes the whole call throw.
        return Parse(json) is object?[] values
            ? values.Select(static item => item as IReadOnlyDictionary<string, object?>
                ?? throw new JsonFormatException("Expected a JSON object.")).ToArray()
            : throw new JsonFormatException("Expected a JSON array.");
    }

    public static string? GetString(this IReadOnlyDictionary<string, object?> json, string name)
    {
        // Returns null both for a missing name and for a non-string value, so the number 5 reads
        // as null.
        return json.TryGetValue(name, out var value) ? value as string : null;
    }

    public static bool GetBool(this IReadOnlyDictionary<string, object?> json, string name, bool fallback = false)
    {
        // Only a real JSON boolean counts; the string "true" yields the fallback.
        return json.TryGetValue(name, out var value) && value is bool boolean ? boolean : fallback;
    }

    public static int GetInt(this IReadOnlyDictionary<string, object?> json, string name, int fallback = 0)
    {
        // Numbers arrive from the parser as int, long or decimal. Strings and booleans yield the
        // fallback rather than being parsed. A number outside the Int32 range makes
        // Convert.ToInt32 throw OverflowException, and a fraction such as 2.5 rounds to the even
        // 2.
        return json.TryGetValue(name, out var value) && value is not null && value is not string && value is not bool
            ? Convert.ToInt32(value, CultureInfo.InvariantCulture)
            : fallback;
    }

    public static TEnum GetEnum<TEnum>(this IReadOnlyDictionary<string, object?> json, string name, TEnum fallback)
        where TEnum : struct, Enum
    {
        if (!json.TryGetValue(name, out var value) || value is null)
        {
            return fallback;
        }

        // Names match case-insensitively, so "running" reads a member named Running.
        if (value is string text)
        {
            return Enum.TryParse<TEnum>(text, ignoreCase: true, out var parsed) ? parsed : fallback;
        }

        // A number is converted to the enum's underlying type and kept only if it names a defined
        // member, so 7 for an enum defining 0 to 2 yields the fallback.
        var underlying = Convert.ChangeType(value, Enum.GetUnderlyingType(typeof(TEnum)), CultureInfo.InvariantCulture);

        return Enum.IsDefined(typeof(TEnum), underlying)
            ? (TEnum)Enum.ToObject(typeof(TEnum), underlying)
            : fallback;
    }

    public static Guid? GetGuid(this IReadOnlyDictionary<string, object?> json, string name)
    {
        return Guid.TryParse(json.GetString(name), out var value) ? value : null;
    }

    public static DateTimeOffset? GetDateTimeOffset(this IReadOnlyDictionary<string, object?> json, string name)
    {
        // RoundtripKind matches the "o" format Write uses for dates, so a written offset parses
        // back with the same offset.
        return DateTimeOffset.TryParse(json.GetString(name), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var value) ? value : null;
    }

    private static object? Parse(string json)
    {
        // MaxJsonLength is raised to int.MaxValue so the serializer's default length limit does
        // not reject large input.
        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer
        {
            MaxJsonLength = int.MaxValue,
        };

        // ArgumentException and InvalidOperationException become JsonFormatException; any other
        // exception type passes through unchanged.
        try
        {
            return Normalize(serializer.DeserializeObject(json));
        }
        catch (ArgumentException exception)
        {
            throw new JsonFormatException(exception.Message, exception);
        }
        catch (InvalidOperationException exception)
        {
            throw new JsonFormatException(exception.Message, exception);
        }
    }

    private static object? Normalize(object? value)
    {
        // Rebuilds every nested dictionary with ordinal, case-sensitive keys, so GetString("name")
        // does not find a "Name" member.
        return value switch
        {
            IDictionary<string, object?> dictionary => dictionary
                .ToDictionary(static pair => pair.Key, pair => Normalize(pair.Value), StringComparer.Ordinal),
            object?[] array => array.Select(Normalize).ToArray(),
            _ => value,
        };
    }

    private static void Write(StringBuilder builder, object? value, int depth)
    {
        // Case order matters. String must come before IEnumerable, IDictionary must come before
        // IEnumerable, and enums, Guid and the date and time types must come before the default
        // branch; otherwise they would be written as arrays or as property bags. A char must come
        // before it too, or it would be written as a bare primitive without quotes.
        switch (value)
        {
            case null:
                builder.Append("null");
                break;

            case string text:
                WriteString(builder, text);
                break;

            case bool boolean:
                builder.Append(boolean ? "true" : "false");
                break;

            case Enum enumeration:
                // Enums are written as their numeric value rather than their name, so a member
                // with value 2 writes 2. GetEnum accepts either form when reading back.
                builder.Append(Convert.ToInt64(enumeration, CultureInfo.InvariantCulture)
                    .ToString(CultureInfo.InvariantCulture));
                break;

            case char character:
                WriteString(builder, character.ToString());
                break;

            case Guid guid:
                WriteString(builder, guid.ToString("D"));
                break;

            case DateTimeOffset dateTimeOffset:
                WriteString(builder, dateTimeOffset.ToString("o", CultureInfo.InvariantCulture));
                break;

            case DateTime dateTime:
                WriteString(builder, dateTime.ToString("o", CultureInfo.InvariantCulture));
                break;

            case TimeSpan timeSpan:
                WriteString(builder, timeSpan.ToString("c", CultureInfo.InvariantCulture));
                break;

            case IDictionary dictionary:
                // Keys of a non-generic dictionary are turned into strings with the invariant
                // culture, and values are written recursively.
                WriteObject(builder, dictionary.Keys.Cast<object>().Select(key =>
                    new KeyValuePair<string, object?>(
                        Convert.ToString(key, CultureInfo.InvariantCulture) ?? string.Empty,
                        dictionary[key])),
                    depth);
                break;

            case IEnumerable enumerable when value is not string:
                WriteArray(builder, enumerable.Cast<object?>(), depth);
                break;

            default:
                if (value is double or float or decimal)
                {
                    // "R" writes the shortest text that parses back to the same double; decimal
                    // passes through double first. NaN and the infinities have no JSON form and
                    // are written as null.
                    var number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    builder.Append(double.IsNaN(number) || double.IsInfinity(number)
                        ? "null"
                        : number.ToString("R", CultureInfo.InvariantCulture));
                }
                else if (value is IConvertible convertible && value.GetType().IsPrimitive)
                {
                    // Integral primitives such as int, long and byte are written with the
                    // invariant culture, so no locale-specific characters appear.
                    builder.Append(convertible.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    // Any other object becomes a JSON object of its public, readable, non-indexed
                    // instance properties, keyed by property name, so an anonymous type's members
                    // become its keys.
                    var properties = value.GetType()
                        .GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                        .Where(static property => property.GetIndexParameters().Length == 0 && property.CanRead)
                        .Select(property => new KeyValuePair<string, object?>(
                            property.Name,
                            property.GetValue(value)));
                    WriteObject(builder, properties, depth);
                }

                break;
        }
    }

    private static void WriteObject(StringBuilder builder, IEnumerable<KeyValuePair<string, object?>> members, int depth)
    {
        // Members are materialized first to detect the empty case, which writes {} on one line. At
        // depth 0 with one member A = 1, the output is {, a newline, two spaces, "A": 1, a newline
        // and }.
        var materialized = members.ToArray();
        if (materialized.Length == 0)
        {
            builder.Append("{}");
            return;
        }

        builder.Append('{');
        for (var index = 0; index < materialized.Length; index++)
        {
            builder.Append(index == 0 ? "\n" : ",\n").Append(' ', (depth + 1) * 2);
            WriteString(builder, materialized[index].Key);
            builder.Append(": ");
            Write(builder, materialized[index].Value, depth + 1);
        }

        builder.Append('\n').Append(' ', depth * 2).Append('}');
    }

    private static void WriteArray(StringBuilder builder, IEnumerable<object?> values, int depth)
    {
        // Uses the same layout as WriteObject: each element sits on its own line indented (depth +
        // 1) * 2 spaces, with the closing bracket at depth * 2.
        var materialized = values.ToArray();
        if (materialized.Length == 0)
        {
            builder.Append("[]");
            return;
        }

        builder.Append('[');
        for (var index = 0; index < materialized.Length; index++)
        {
            builder.Append(index == 0 ? "\n" : ",\n").Append(' ', (depth + 1) * 2);
            Write(builder, materialized[index], depth + 1);
        }

        builder.Append('\n').Append(' ', depth * 2).Append(']');
    }

    private static void WriteString(StringBuilder builder, string value)
    {
        builder.Append('"');
        foreach (var character in value)
        {
            switch (character)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                default:
                    if (character < 0x20)
                    {
                        builder.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        builder.Append(character);
                    }

                    break;
            }
        }

        builder.Append('"');
    }
}
