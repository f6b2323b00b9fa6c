/*
 * Mutable holder for the resolved inputs of a conversation command; its public setters let values
 * be assigned one by one after construction.
 */
using WelsaTo.Core.Conversations;

namespace WelsaTo.Cli.Models;

public sealed class ResolvedConversationOptions
{
    public ConversationCommand Command { get; set; }

    public Guid WorkspaceId { get; set; }

    /// <summary>
    /// The null-forgiving default leaves this null until assigned, even though its type is
    /// non-nullable.
    /// </summary>
    public Uri ApiBaseUri { get; set; } = null!;

    public ConversationOutputFormat OutputFormat { get; set; }

    public string? Conversation { get; set; }

    public StartConversationRequestDto? StartRequest { get; set; }

    public AppendConversationMessageRequestDto? AppendRequest { get; set; }

    public ConversationThreadListOptions? ListOptions { get; set; }

    /// <summary>
    /// A plain Guid, so when unset it reads as Guid.Empty rather than null.
    /// </summary>
    public Guid MessageId { get; set; }

    public RedactConversationMessageRequestDto? RedactRequest { get; set; }

    public string? ExportPath { get; set; }

    public bool ZipExport { get; set; }

    /// <summary>
    /// Starts empty rather than null, so reading it before assignment gives an empty string.
    /// </summary>
    public string AccessToken { get; set; } = string.Empty;
}
