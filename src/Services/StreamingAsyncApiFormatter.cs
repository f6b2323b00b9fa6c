/*
 * Renders a JsonObject AsyncAPI document as indented JSON or as YAML. For YAML, ConvertNode and
 * ConvertValue first rebuild the JSON node tree from plain dictionaries, lists and scalars,
 * because the YamlDotNet serializer walks ordinary CLR objects. That rebuilt tree is then
 * serialized to a string.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using YamlDotNet.Serialization;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

public sealed class StreamingAsyncApiFormatter
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Quoting necessary strings keeps values such as "true" or "123" quoted, so they stay strings
    /// when the YAML is read back.
    /// </summary>
    private readonly ISerializer _yamlSerializer = new SerializerBuilder().WithQuotingNecessaryStrings().Build();

    public string Format(JsonObject document, StreamingAsyncApiOutputFormat format)
    {
        ArgumentNullException.ThrowIfNull(document);
        return format switch
        {
            StreamingAsyncApiOutputFormat.Json => document.ToJsonString(JsonOptions),
            StreamingAsyncApiOutputFormat.Yaml => SerializeYaml(document),
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Unsupported output format.")
        };
    }

    private string SerializeYaml(JsonObject document)
    {
        var converted = ConvertNode(document);
        var builder = new StringBuilder();

        using var writer = new StringWriter(builder);
        _yamlSerializer.Serialize(writer, converted);
        return builder.ToString();
    }

    /// <summary>
    /// Recurses through objects and arrays. A JSON null becomes a null entry, and any other node
    /// kind also maps to null.
    /// </summary>
    private static object? ConvertNode(JsonNode? node)
    {
        return node switch
        {
            null => null,
            JsonValue value => ConvertValue(value),
            JsonObject obj => obj.ToDictionary(pair => pair.Key, pair => ConvertNode(pair.Value)),
            JsonArray array => array.Select(ConvertNode).ToList(),
            _ => null
        };
    }

    private static object? ConvertValue(JsonValue value)
    {
        // String is tried first so that text which looks numeric stays a string. A value that
        // matches none of the four types falls back to its ToString text.
        if (value.TryGetValue<string>(out var stringValue))
        {
            return stringValue;
        }

        // Long is tried before double, so integers beyond 2^53 keep every digit.
        if (value.TryGetValue<long>(out var longValue))
        {
            return longValue;
        }

        if (value.TryGetValue<double>(out var doubleValue))
        {
            return doubleValue;
        }

        if (value.TryGetValue<bool>(out var boolValue))
        {
            return boolValue;
        }

        return value.ToString();
    }
}
