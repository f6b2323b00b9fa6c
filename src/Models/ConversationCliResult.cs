/*
 * Carries the outcome of one conversation CLI command: an exit code fixed at construction, plus
 * nullable thread, message, export and error fields that stay null unless set.
 */
using System;
using System.Collections.Generic;
using WelsaTo.Core.Conversations;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents the conversation CLI command execution result payload.
/// </summary>
public sealed class ConversationCliResult
{
    /// <summary>
    /// Init-only, and defaults to 0 when not given.
    /// </summary>
    public int ExitCode { get; init; }

    public ResolvedConversationOptions? ResolvedOptions { get; set; }

    public ConversationThreadDto? Thread { get; set; }

    public IReadOnlyList<ConversationMessageDto>? Messages { get; set; }

    public IReadOnlyList<ConversationThreadDto>? Threads { get; set; }

    public string? ErrorMessage { get; set; }

    public string? ErrorDetail { get; set; }

    public ConversationTranscriptExportCliDto? TranscriptExport { get; set; }

    public string? ExportPath { get; set; }

    public DateTimeOffset? ExportTimestamp { get; set; }
}
