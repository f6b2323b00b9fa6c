/*
 * Renders a command result as text, either a fixed-width table or detail block, or as indented
 * JSON, using the output format the handler resolved. Results without resolved options, which
 * includes every failure result the handler builds, skip both and return their message text
 * directly.
 */
namespace WelsaTo.Cli.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using WelsaTo.Cli.Models;

/// <summary>
/// Formats outcome learning CLI command results for display.
/// </summary>
public static class OutcomeLearningFormatter
{
    /// <summary>
    /// Built once and shared by every serialization.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static string Format(OutcomeLearningCommandResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // With no resolved options there is no chosen format, so Message is returned, or else
        // ErrorMessage.
        if (result.ResolvedOptions is null)
        {
            return result.Message ?? result.ErrorMessage!;
        }

        return result.ResolvedOptions.OutputFormat switch
        {
            OutcomeLearningOutputFormat.Json => FormatJson(result),
            _ => FormatTable(result),
        };
    }

    private static string FormatTable(OutcomeLearningCommandResult result)
    {
        var options = result.ResolvedOptions!;
        if (options is null)
        {
            return result.Message!;
        }

        if (options.Command == OutcomeLearningCommand.List)
        {
            if (result.Proposals is null || result.Proposals.Count == 0)
            {
                return result.Message ?? "No proposals found.";
            }

            var builder = new StringBuilder();
            builder.AppendLine("Outcome Learning Proposals");
            builder.AppendLine();
            // Column widths match the padding below: a 36-character GUID plus a space, then agent
            // 18, action 20 and status 10. PadRight never truncates, so longer values push later
            // columns right.
            builder.AppendLine("ID                                   Agent              Action                Status      ScoreΔ  Confidence  Updated");
            builder.AppendLine(new string('-', 98));

            foreach (var proposal in result.Proposals)
            {
                builder.Append(proposal.Id);
                builder.Append(' ');
                builder.Append(proposal.AgentId.PadRight(18));
                builder.Append(' ');
                builder.Append(proposal.Action.PadRight(20));
                builder.Append(' ');
                builder.Append(proposal.Status.PadRight(10));
                builder.Append(' ');
                // Nonzero values carry an explicit sign: 0.5 renders "+0.50", -1.234 renders
                // "-1.23" and 0 renders "0.00". No culture is passed, so the current culture
                // supplies the decimal separator.
                builder.Append(proposal.ScoreDelta.ToString("+#0.00;-#0.00;0.00"));
                builder.Append(' ');
                builder.Append(proposal.Confidence.ToString("0.00"));
                builder.Append(' ');
                builder.AppendLine(proposal.StatusUpdatedAt.ToString("u"));
            }

            // TrimEnd drops the newline left by the last AppendLine.
            return builder.ToString().TrimEnd();
        }

        // Without an updated proposal only the message is shown.
        if (result.UpdatedProposal is null)
        {
            return result.Message!;
        }

        var details = new StringBuilder();

        if (!string.IsNullOrWhiteSpace(result.Message))
        {
            details.AppendLine(result.Message);
        }

        details.AppendLine($"Proposal: {result.UpdatedProposal.Id:D}");
        details.AppendLine($"Agent: {result.UpdatedProposal.AgentId}");
        details.AppendLine($"Action: {result.UpdatedProposal.Action}");
        details.AppendLine($"Status: {result.UpdatedProposal.Status}");

        // The reason line is left out when the proposal has no status reason.
        if (!string.IsNullOrWhiteSpace(result.UpdatedProposal.StatusReason))
        {
            details.AppendLine($"Reason: {result.UpdatedProposal.StatusReason}");
        }

        return details.ToString().TrimEnd();
    }

    private static string FormatJson(OutcomeLearningCommandResult result)
    {
        // Null members are still written, so list output has a null proposal and transition output
        // has a null proposals array.
        var payload = new
        {
            message = result.Message,
            error = result.ErrorMessage,
            proposals = result.Proposals?.Select(MapProposal).ToArray(),
            proposal = result.UpdatedProposal is null ? null : MapProposal(result.UpdatedProposal),
        };

        // Typing the value as object makes the serializer use its runtime anonymous type, and the
        // object-typed results of MapProposal are likewise serialized by runtime type.
        return JsonSerializer.Serialize<object>(payload, JsonOptions);
    }

    /// <summary>
    /// Copies the fields into explicitly named members, so the JSON shape is set here rather than
    /// by the DTO's property names.
    /// </summary>
    private static object MapProposal(OutcomeLearningProposalCliDto proposal)
        => new
        {
            id = proposal.Id,
            workspaceId = proposal.WorkspaceId,
            agentId = proposal.AgentId,
            decisionKey = proposal.DecisionKey,
            action = proposal.Action,
            title = proposal.Title,
            rationale = proposal.Rationale,
            confidence = proposal.Confidence,
            scoreDelta = proposal.ScoreDelta,
            signalIds = proposal.SignalIds,
            metadata = proposal.Metadata,
            createdAt = proposal.CreatedAt,
            status = proposal.Status,
            statusUpdatedAt = proposal.StatusUpdatedAt,
            statusUpdatedBy = proposal.StatusUpdatedBy,
            statusReason = proposal.StatusReason,
            expiresAt = proposal.ExpiresAt,
        };
}
