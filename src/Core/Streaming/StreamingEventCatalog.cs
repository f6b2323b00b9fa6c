using System.Text.Json.Nodes;

namespace WelsaTo.Core.Streaming;

/// <summary>
/// The fixed list of workspace streaming events. Schemas and samples are parsed from JSON text, so
/// their numbers are JSON numbers rather than CLR ints.
/// </summary>
public sealed class StreamingEventCatalog : IStreamingEventCatalog
{
    private static readonly IReadOnlyList<StreamingEventDefinition> Events =
    [
        Define(
            "TaskStatusChanged",
            "workspace.tasks.status-changed",
            "A task moved from one status to another.",
            """
            {
              "type": "object",
              "required": ["eventId", "workspaceId", "occurredAt", "taskId", "status"],
              "properties": {
                "eventId": { "type": "string", "format": "uuid" },
                "workspaceId": { "type": "string", "format": "uuid" },
                "occurredAt": { "type": "string", "format": "date-time" },
                "taskId": { "type": "string", "format": "uuid" },
                "previousStatus": { "type": ["string", "null"] },
                "status": { "type": "string" }
              }
            }
            """,
            """
            {
              "eventId": "6f1c2d3e-4a5b-4c6d-8e7f-901a2b3c4d5e",
              "workspaceId": "3f6c1e2a-8b4d-4c1e-9a7b-2d5e6f708192",
              "occurredAt": "2025-01-15T10:30:00Z",
              "taskId": "9b2f4c1d-0e3a-4b5c-8d7e-1f2a3b4c5d6e",
              "previousStatus": "InProgress",
              "status": "Completed"
            }
            """),
        Define(
            "AgentHeartbeatReceived",
            "workspace.agents.heartbeat",
            "An agent reported that it is still working on a task.",
            """
            {
              "type": "object",
              "required": ["eventId", "workspaceId", "occurredAt", "agentId", "taskId"],
              "properties": {
                "eventId": { "type": "string", "format": "uuid" },
                "workspaceId": { "type": "string", "format": "uuid" },
                "occurredAt": { "type": "string", "format": "date-time" },
                "agentId": { "type": "string", "format": "uuid" },
                "taskId": { "type": "string", "format": "uuid" },
                "progressPercent": { "type": "integer", "minimum": 0, "maximum": 100 }
              }
            }
            """,
            """
            {
              "eventId": "0a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d",
              "workspaceId": "3f6c1e2a-8b4d-4c1e-9a7b-2d5e6f708192",
              "occurredAt": "2025-01-15T10:29:30Z",
              "agentId": "5d4c3b2a-1f0e-4d9c-8b7a-6f5e4d3c2b1a",
              "taskId": "9b2f4c1d-0e3a-4b5c-8d7e-1f2a3b4c5d6e",
              "progressPercent": 60
            }
            """),
        Define(
            "ConversationMessagePosted",
            "workspace.conversations.message-posted",
            "A message was added to a conversation.",
            """
            {
              "type": "object",
              "required": ["eventId", "workspaceId", "occurredAt", "conversationId", "messageId", "author", "content"],
              "properties": {
                "eventId": { "type": "string", "format": "uuid" },
                "workspaceId": { "type": "string", "format": "uuid" },
                "occurredAt": { "type": "string", "format": "date-time" },
                "conversationId": { "type": "string", "format": "uuid" },
                "messageId": { "type": "string", "format": "uuid" },
                "author": { "type": "string" },
                "content": { "type": "string" }
              }
            }
            """,
            """
            {
              "eventId": "7e6d5c4b-3a29-4187-9654-3210fedcba98",
              "workspaceId": "3f6c1e2a-8b4d-4c1e-9a7b-2d5e6f708192",
              "occurredAt": "2025-01-15T10:31:12Z",
              "conversationId": "1a2b3c4d-5e6f-4a7b-8c9d-0e1f2a3b4c5d",
              "messageId": "2b3c4d5e-6f7a-4b8c-9d0e-1f2a3b4c5d6e",
              "author": "alice",
              "content": "The build is green again."
            }
            """)
    ];

    public IReadOnlyList<StreamingEventDefinition> GetAll() => Events;

    private static StreamingEventDefinition Define(string name, string channel, string summary, string schemaJson, string sampleJson)
        => new(name, channel, summary, JsonNode.Parse(schemaJson)!.AsObject(), JsonNode.Parse(sampleJson)!.AsObject());
}
