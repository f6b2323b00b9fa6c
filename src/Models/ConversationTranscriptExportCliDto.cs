using System.Collections.Generic;
using WelsaTo.Core.Conversations;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents a compact transcript export payload returned by conversation CLI.
/// </summary>
public sealed class ConversationTranscriptExportCliDto
{
    /// <summary>
    /// Both members are required, so an export always carries a thread together with its messages.
    /// </summary>
    public required ConversationThreadDto Thread { get; init; }

    public required IReadOnlyList<ConversationMessageDto> Messages { get; init; }
}
