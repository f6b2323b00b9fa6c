/*
 * Turns the streaming event catalog into a fresh AsyncAPI JsonObject tree on each Build call. Each
 * catalog entry yields a channel keyed by its channel name and a component message keyed by its
 * event name, joined by a $ref; the info block and the single server come from the options through
 * the static helpers.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WelsaTo.Core.Streaming;

/// <summary>
/// Builds an AsyncAPI 2.x document describing the events of the streaming catalog: one subscribe
/// channel per event whose message points to components.messages.
/// </summary>
public sealed partial class StreamingAsyncApiDocumentBuilder
{
    private const string ServerName = "production";

    private readonly IStreamingEventCatalog catalog;

    public StreamingAsyncApiDocumentBuilder(IStreamingEventCatalog catalog)
    {
        this.catalog = catalog;
    }

    public JsonObject Build(StreamingAsyncApiDocumentOptions options)
    {
        var channels = new JsonObject();
        var messages = new JsonObject();

        foreach (var definition in catalog.GetAll())
        {
            // An event named ConversationStarted gets operationId onConversationStarted and $ref
            // #/components/messages/ConversationStarted, which must match the messages key set
            // below; a repeated channel or name replaces the earlier entry.
            channels[definition.Channel] = new JsonObject
            {
                ["subscribe"] = new JsonObject
                {
                    ["operationId"] = "on" + definition.Name,
                    ["summary"] = definition.Summary,
                    ["message"] = new JsonObject { ["$ref"] = "#/components/messages/" + definition.Name }
                }
            };

            var message = new JsonObject
            {
                ["messageId"] = definition.Name,
                ["name"] = definition.Name,
                ["summary"] = definition.Summary,
                ["contentType"] = "application/json",
                // Catalog nodes are shared, so each document gets its own copies.
                ["payload"] = definition.PayloadSchema.DeepClone()
            };

            // The sample is cloned for the same reason as the schema: a JsonNode can have only one
            // parent.
            if (options.IncludeSamples && definition.Sample is not null)
            {
                message["examples"] = new JsonArray(new JsonObject { ["payload"] = definition.Sample.DeepClone() });
            }

            messages[definition.Name] = message;
        }

        // JsonObject keeps insertion order, so the output reads asyncapi, info, servers, channels,
        // components.
        return new JsonObject
        {
            ["asyncapi"] = options.AsyncApiVersion,
            ["info"] = BuildInfo(options),
            ["servers"] = new JsonObject { [ServerName] = BuildServer(options) },
            ["channels"] = channels,
            ["components"] = new JsonObject { ["messages"] = messages }
        };
    }

    private static JsonObject BuildInfo(StreamingAsyncApiDocumentOptions options)
    {
        var info = new JsonObject
        {
            ["title"] = options.Title,
            ["version"] = options.Version,
            ["description"] = options.Description
        };

        if (options.TermsOfService is not null)
        {
            info["termsOfService"] = options.TermsOfService;
        }

        // A contact whose three fields are all null still yields an empty contact object.
        if (options.Contact is { } contact)
        {
            var contactNode = new JsonObject();
            AddIfSet(contactNode, "name", contact.Name);
            AddIfSet(contactNode, "email", contact.Email);
            AddIfSet(contactNode, "url", contact.Url);
            info["contact"] = contactNode;
        }

        if (options.License is { } license)
        {
            var licenseNode = new JsonObject { ["name"] = license.Name };
            AddIfSet(licenseNode, "url", license.Url);
            info["license"] = licenseNode;
        }

        return info;
    }

    private static JsonObject BuildServer(StreamingAsyncApiDocumentOptions options)
    {
        var server = new JsonObject
        {
            ["url"] = options.ServerUrl,
            ["protocol"] = options.ServerProtocol,
            ["description"] = options.ServerDescription
        };

        // Every {name} in the URL must be declared as a server variable.
        var variableNames = ServerVariablePattern().Matches(options.ServerUrl)
            .Select(match => match.Groups[1].Value)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // With {region} twice and {tenant} once in the URL, the matches give region, region,
        // tenant and Distinct keeps region and tenant, so two variables are declared; a URL
        // without braces gets no variables key.
        if (variableNames.Count > 0)
        {
            var variables = new JsonObject();
            foreach (var name in variableNames)
            {
                // The doubled braces print literal ones, giving for example: Value substituted for
                // {region} in the server URL.
                variables[name] = new JsonObject { ["description"] = $"Value substituted for {{{name}}} in the server URL." };
            }

            server["variables"] = variables;
        }

        return server;
    }

    private static void AddIfSet(JsonObject node, string name, string? value)
    {
        if (value is not null)
        {
            node[name] = value;
        }
    }

    /// <summary>
    /// Matches one brace pair with no braces inside; group 1 is the name between them.
    /// </summary>
    [GeneratedRegex(@"\{([^{}]+)\}")]
    private static partial Regex ServerVariablePattern();
}
