/*
 * Builds three event definitions once, in the static initializer, and GetAll hands out that same
 * list. Define derives each schema from the sample's declared type through SchemaFor, which
 * recurses over the serializer contract: known scalars and enums map directly, while lists,
 * dictionaries and objects expand inline.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using WelsaTo.Core.Conversations;
using WelsaTo.Tasks.ContextSync;

namespace WelsaTo.Core.Streaming;

/// <summary>
/// The fixed list of workspace streaming events. Each payload is one of the program's own DTOs: its
/// schema is read from the type's System.Text.Json contract (web defaults, enums as integers), and
/// its sample is an instance serialized the same way, so numbers are JSON numbers, not CLR ints.
/// </summary>
public sealed class StreamingEventCatalog : IStreamingEventCatalog
{
    private static readonly JsonSerializerOptions Web = JsonSerializerOptions.Web;

    /// <summary>
    /// SampleConversationId is both the started thread's Id and the posted message's
    /// ConversationId, so the samples describe one thread.
    /// </summary>
    private static readonly Guid SampleWorkspaceId = Guid.Parse("3f6c1e2a-8b4d-4c1e-9a7b-2d5e6f708192");
    private static readonly Guid SampleConversationId = Guid.Parse("1a2b3c4d-5e6f-4a7b-8c9d-0e1f2a3b4c5d");
    private static readonly DateTimeOffset SampleTime = new(2025, 1, 15, 10, 30, 0, TimeSpan.Zero);

    /// <summary>
    /// Static fields initialize in declaration order, so Web and the sample values must stay above
    /// this list; below it they would still hold their defaults when Define runs.
    /// </summary>
    private static readonly IReadOnlyList<StreamingEventDefinition> Events =
    [
        Define(
            "TaskContextHeartbeat",
            "workspace.tasks.context-heartbeat",
            "A task heartbeat was recorded, with the context updates the agent has not yet acknowledged.",
            new TaskContextHeartbeatSnapshot
            {
                WorkspaceId = SampleWorkspaceId,
                TaskId = Guid.Parse("9b2f4c1d-0e3a-4b5c-8d7e-1f2a3b4c5d6e"),
                HeartbeatAt = SampleTime,
                LastAcknowledgedAt = SampleTime.AddMinutes(-5),
                Updates =
                [
                    new TaskContextUpdate
                    {
                        UpdateId = Guid.Parse("0a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d"),
                        Source = "conversation",
                        Summary = "Reviewer asked for retry handling.",
                        OccurredAt = SampleTime.AddMinutes(-2)
                    }
                ]
            }),
        Define(
            "ConversationStarted",
            "workspace.conversations.started",
            "A conversation thread was started.",
            new ConversationThreadDto
            {
                Id = SampleConversationId,
                WorkspaceId = SampleWorkspaceId,
                Slug = "checkout-retries",
                Subject = "Checkout retries",
                CreatedAt = SampleTime,
                UpdatedAt = SampleTime,
                Participants = [new ConversationParticipantDto { ParticipantId = Guid.Parse("5d4c3b2a-1f0e-4d9c-8b7a-6f5e4d3c2b1a"), DisplayName = "alice" }]
            }),
        Define(
            "ConversationMessagePosted",
            "workspace.conversations.message-posted",
            "A message was added to a conversation thread.",
            new ConversationMessageDto
            {
                MessageId = Guid.Parse("2b3c4d5e-6f7a-4b8c-9d0e-1f2a3b4c5d6e"),
                ConversationId = SampleConversationId,
                Body = "The build is green again.",
                AuthorId = Guid.Parse("5d4c3b2a-1f0e-4d9c-8b7a-6f5e4d3c2b1a"),
                AuthorDisplayName = "alice",
                CreatedAt = SampleTime.AddMinutes(1)
            })
    ];

    public IReadOnlyList<StreamingEventDefinition> GetAll() => Events;

    /// <summary>
    /// Both schema and sample use the static type T, not the runtime type of sample; AsObject
    /// assumes the sample serializes to a JSON object.
    /// </summary>
    private static StreamingEventDefinition Define<T>(string name, string channel, string summary, T sample)
        => new(name, channel, summary, SchemaFor(typeof(T)), JsonSerializer.SerializeToNode(sample, Web)!.AsObject());

    /// <summary>
    /// A JSON Schema with no $ref: nested objects, lists and dictionaries are written inline, and
    /// every property is required because the serializer always writes it (null when nullable).
    /// </summary>
    private static JsonObject SchemaFor(Type type)
    {
        // Unwrapping makes Guid? get the same schema as Guid; the caller marks nullability from
        // IsGetNullable.
        var valueType = Nullable.GetUnderlyingType(type) ?? type;
        if (valueType.IsEnum)
        {
            // For ConversationMessageRole the description reads ConversationMessageRole: 0 = User,
            // 1 = Agent, 2 = System.
            var names = Enum.GetValues(valueType).Cast<object>().Select(value => $"{Convert.ToInt64(value)} = {value}");
            return new JsonObject { ["type"] = "integer", ["description"] = $"{valueType.Name}: {string.Join(", ", names)}" };
        }

        // Scalars are matched before the contract lookup because their contract kind is None,
        // which would fall to the default case.
        if (valueType == typeof(string)) return Scalar("string");
        if (valueType == typeof(Guid)) return Scalar("string", "uuid");
        if (valueType == typeof(DateTimeOffset) || valueType == typeof(DateTime)) return Scalar("string", "date-time");
        if (valueType == typeof(bool)) return Scalar("boolean");
        if (valueType == typeof(int) || valueType == typeof(long)) return Scalar("integer");
        if (valueType == typeof(double) || valueType == typeof(decimal)) return Scalar("number");

        var info = Web.GetTypeInfo(valueType);
        switch (info.Kind)
        {
            case JsonTypeInfoKind.Enumerable:
                // ElementType is the item type for lists and the value type for dictionaries; for
                // example, Participants recurses into ConversationParticipantDto.
                return new JsonObject { ["type"] = "array", ["items"] = SchemaFor(info.ElementType!) };
            case JsonTypeInfoKind.Dictionary:
                return new JsonObject { ["type"] = "object", ["additionalProperties"] = SchemaFor(info.ElementType!) };
            case JsonTypeInfoKind.Object:
                var properties = new JsonObject();
                foreach (var property in info.Properties)
                {
                    var schema = SchemaFor(property.PropertyType);
                    // A nullable getter turns the type into a two-item array; for example, Guid?
                    // CreatedBy gives type [string, null] and keeps format uuid.
                    if (property.IsGetNullable)
                    {
                        schema["type"] = new JsonArray(schema["type"]!.GetValue<string>(), "null");
                    }

                    // Property.Name is the serialized camelCase name, so WorkspaceId becomes
                    // workspaceId, matching the sample's keys.
                    properties[property.Name] = schema;
                }

                return new JsonObject
                {
                    ["type"] = "object",
                    ["required"] = new JsonArray([.. info.Properties.Select(property => property.Name)]),
                    ["properties"] = properties
                };
            default:
                // Types not handled above, such as float or short, end here; since this runs while
                // Events is initialized, the error surfaces as a TypeInitializationException on
                // first use of the catalog.
                throw new NotSupportedException($"No payload schema for {valueType.Name}.");
        }
    }

    /// <summary>
    /// Format is written only when given, as uuid for Guid or date-time for dates.
    /// </summary>
    private static JsonObject Scalar(string type, string? format = null)
        => format is null ? new JsonObject { ["type"] = type } : new JsonObject { ["type"] = type, ["format"] = format };
}
