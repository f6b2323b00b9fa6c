/*
 * Renders a command result as console text. JSON mode serialises the export content and the
 * resolved settings as one indented object. Otherwise it reports the saved file path, or prints
 * the export file name followed by its content.
 */
namespace WelsaTo.Cli.Services;

using System.Text.Json;
using WelsaTo.Cli.Models;
using System.Text;

public sealed class ReviewerCoachingFormatter
{
    private static readonly JsonSerializerOptions JsonSerializerOptions = new() { WriteIndented = true };

    public static string Format(ReviewerCoachingCliResult result)
    {
        // JSON output requires resolved options. Failure results carry none, so they always fall
        // through to the text branches.
        if (result.ResolvedOptions?.OutputFormat == ReviewerCoachingOutputFormat.Json)
        {
            return JsonSerializer.Serialize(new
            {
                fileName = result.Export?.FileName,
                writtenFilePath = result.WrittenFilePath,
                content = result.Export?.Content,
                lookbackDays = result.ResolvedOptions.LookbackDays,
                minimumReviews = result.ResolvedOptions.MinimumReviews,
                commentWordThreshold = result.ResolvedOptions.CommentWordThreshold,
                responseTimeThresholdSeconds = result.ResolvedOptions.ResponseTimeThresholdSeconds,
                outputFile = result.ResolvedOptions.OutputFile,
                outputFormat = ReviewerCoachingOutputFormat.Json.ToString().ToLowerInvariant()
            }, JsonSerializerOptions);
        }

        // In text mode, a written file replaces printing the content. A missing export gives an
        // empty string.
        if (result.WrittenFilePath != null)
        {
            return $"Export saved to {result.WrittenFilePath}";
        }

        if (result.Export?.Content == null)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        builder.AppendLine($"Export: {result.Export.FileName}");
        builder.Append(result.Export.Content);
        return builder.ToString();
    }
}
