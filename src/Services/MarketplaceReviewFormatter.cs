/*
 * Renders a command result as console text: a fixed-width table or indented camelCase JSON,
 * depending on the output format chosen during resolution. A result without ResolvedOptions, which
 * is what the handler returns for failures, is printed as its message or error alone, whatever
 * format was chosen. Table output has a list layout with one row per review and a detail layout
 * for get and the three decision commands.
 */
using System.Text;
using System.Text.Json;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Formats marketplace review command results for CLI output.
/// </summary>
public static class MarketplaceReviewFormatter
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string Format(MarketplaceReviewCommandResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        if (result.ResolvedOptions is null)
        {
            // Error results carry only ErrorMessage, so for them this fallback yields the error
            // text.
            return result.Message ?? result.ErrorMessage!;
        }

        return result.ResolvedOptions.OutputFormat == MarketplaceReviewOutputFormat.Json
            ? FormatJson(result)
            : FormatTable(result);
    }

    private static string FormatTable(MarketplaceReviewCommandResult result)
    {
        var resolved = result.ResolvedOptions;
        if (resolved is null)
        {
            return result.Message!;
        }

        switch (resolved.Command)
        {
            case MarketplaceReviewCommand.List:
                if (result.Reviews is null || result.Reviews.Count == 0)
                {
                    // The handler sets this message for an empty list; the fixed text covers a
                    // result that has no message.
                    return result.Message ?? "No reviews found.";
                }

                var tableBuilder = new StringBuilder();
                tableBuilder.AppendLine("Marketplace Reviews");
                tableBuilder.AppendLine();
                // The header spacing assumes 36-character GUIDs and the pad widths below. Change
                // the header, the pads and the 134-dash rule together.
                tableBuilder.AppendLine("ID                                   Tenant                               Status             Submitted            Updated");
                // A row is 36 + 1 + 36 + 1 + 18 + 1 + 20 + 1 + 20 = 134 characters when the status
                // fits in 18 and both dates use the 20-character "u" pattern; a longer status is
                // not cut and pushes the later columns right.
                tableBuilder.AppendLine(new string('-', 134));

                foreach (var review in result.Reviews)
                {
                    // The Id uses the default Guid format, which is 36 characters, so it needs no
                    // padding.
                    tableBuilder.Append(review.Id);
                    tableBuilder.Append(' ');
                    tableBuilder.Append(review.TenantId.ToString().PadRight(36));
                    tableBuilder.Append(' ');
                    tableBuilder.Append(review.Status.PadRight(18));
                    tableBuilder.Append(' ');
                    tableBuilder.Append(review.SubmittedAtUtc.ToString("u"));
                    tableBuilder.Append(' ');
                    tableBuilder.AppendLine(review.UpdatedAtUtc.ToString("u"));
                }

                // TrimEnd drops the newline left by the last AppendLine.
                return tableBuilder.ToString().TrimEnd();
            default:
                if (result.Review is null)
                {
                    return result.Message!;
                }

                var builder = new StringBuilder();
                // For the decision commands the handler's success message heads the block.
                if (!string.IsNullOrWhiteSpace(result.Message))
                {
                    builder.AppendLine(result.Message);
                }

                builder.AppendLine($"Review: {result.Review.Id:D}");
                builder.AppendLine($"Tenant: {result.Review.TenantId:D}");
                builder.AppendLine($"Listing: {result.Review.ListingName} ({result.Review.ListingSlug})");
                builder.AppendLine($"Status: {result.Review.Status}");
                builder.AppendLine($"Submitted By: {result.Review.SubmittedBy} at {result.Review.SubmittedAtUtc:u}");
                // Optional fields get a line only when they have non-blank text.
                if (!string.IsNullOrWhiteSpace(result.Review.ReviewerEmail))
                {
                    builder.AppendLine($"Reviewer: {result.Review.ReviewerEmail}");
                }

                if (!string.IsNullOrWhiteSpace(result.Review.ReviewerNotes))
                {
                    builder.AppendLine($"Notes: {result.Review.ReviewerNotes}");
                }

                if (!string.IsNullOrWhiteSpace(result.Review.ListingSummary))
                {
                    builder.AppendLine($"Summary: {result.Review.ListingSummary}");
                }

                if (!string.IsNullOrWhiteSpace(result.Review.SubmissionNotes))
                {
                    builder.AppendLine($"Submission Notes: {result.Review.SubmissionNotes}");
                }

                return builder.ToString().TrimEnd();
        }
    }

    private static string FormatJson(MarketplaceReviewCommandResult result)
    {
        // Serialize an anonymous shape containing key fields
        var payload = new
        {
            message = result.Message,
            error = result.ErrorMessage,
            reviews = result.Reviews?.Select(Map).ToArray(),
            review = result.Review is null ? null : Map(result.Review)
        };

        // Serializing as object makes the serializer use the runtime anonymous type. The naming
        // policy turns Map's property names into camelCase such as tenantId, and absent parts are
        // written as null, for example reviews for a get.
        return JsonSerializer.Serialize<object>(payload, JsonOptions);
    }

    /// <summary>
    /// Copies the review's fields into an anonymous shape; nothing from ResolvedOptions is
    /// included, so the JSON shows no workspace, URL or token values.
    /// </summary>
    private static object Map(MarketplaceListingReviewCliDto review)
    {
        return new
        {
            review.Id,
            review.TenantId,
            review.ListingId,
            review.ListingName,
            review.ListingSlug,
            review.ListingSummary,
            review.SubmissionNotes,
            review.SubmittedBy,
            review.SubmittedAtUtc,
            review.Status,
            review.ReviewerEmail,
            review.ReviewerNotes,
            review.CreatedAtUtc,
            review.UpdatedAtUtc,
            review.ResolvedAtUtc
        };
    }
}
