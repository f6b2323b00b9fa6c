/*
 * Renders a status-query response for standard output, either as indented camel-case JSON or as an
 * indented plain-text report. The text report takes intent, confidence, sections and follow-ups
 * from the response but takes its parameter list from the resolved command options, so both
 * arguments are needed.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Formats status-query API output for CLI stdout.
/// </summary>
public sealed class StatusQueryFormatter
{
  /// <summary>
  /// Built once and shared by every JSON call; camel-case naming applies to the response's property
  /// names.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    WriteIndented = true,
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
  };

  /// <summary>
  /// Formats the status-query response payload.
  /// </summary>
  /// <param name="response">Response payload.</param>
  /// <param name="options">Resolved command options.</param>
  /// <returns>Formatted output text.</returns>
  public static string Format(Core.StatusQueries.StatusQueryResponseDto response, ResolvedStatusQueryOptions options)
  {
    ArgumentNullException.ThrowIfNull(response);
    ArgumentNullException.ThrowIfNull(options);

    // Only Json selects JSON; every other format value, including Table, falls through to the text
    // report.
    return options.OutputFormat switch
    {
      StatusQueryOutputFormat.Json => JsonSerializer.Serialize(response, JsonOptions),
      _ => FormatTable(response, options)
    };
  }

  /// <summary>
  /// Each optional block is preceded by a blank line and skipped when empty. The final TrimEnd
  /// drops the trailing newline left by the last AppendLine.
  /// </summary>
  private static string FormatTable(Core.StatusQueries.StatusQueryResponseDto response, ResolvedStatusQueryOptions options)
  {
    var builder = new StringBuilder();
    builder.AppendLine($"Intent: {response.DisplayName} ({response.IntentId})");
    // P0 gives a whole-number percentage, so a confidence of 0.857 rounds to 86.
    builder.AppendLine($"Confidence: {response.Confidence.ToString("P0", CultureInfo.InvariantCulture)}");

    if (!string.IsNullOrWhiteSpace(response.Description))
    {
      builder.AppendLine(response.Description.Trim());
    }

    // These are the parameters the CLI sent, read from the options rather than echoed by the API.
    if (options.Parameters.Count > 0)
    {
      builder.AppendLine();
      builder.AppendLine("Parameters:");
      foreach (var parameter in options.Parameters)
      {
        builder.Append("  - ");
        builder.Append(parameter.Key);
        builder.Append(": ");
        builder.AppendLine(parameter.Value ?? "(null)");
      }
    }

    if (response.Sections.Count > 0)
    {
      foreach (var section in response.Sections)
      {
        builder.AppendLine();
        builder.AppendLine(section.Title);

        if (!string.IsNullOrWhiteSpace(section.Description))
        {
          builder.AppendLine($"  {section.Description.Trim()}");
        }

        if (section.Scalars.Count > 0)
        {
          builder.AppendLine("  Scalars:");
          foreach (var scalar in section.Scalars)
          {
            builder.Append("    - ");
            builder.Append(scalar.Key);
            builder.Append(": ");
            builder.AppendLine(FormatValue(scalar.Value));
          }
        }

        if (section.Items.Count > 0)
        {
          builder.AppendLine("  Items:");
          foreach (var item in section.Items)
          {
            // The first key of each item gets the bullet and later keys are indented to line up
            // under it. An item {id: 7, state: open} prints as '    - id: 7' then '      state:
            // open'.
            var first = true;
            foreach (var pair in item)
            {
              if (first)
              {
                builder.Append("    - ");
                first = false;
              }
              else
              {
                builder.Append("      ");
              }

              builder.Append(pair.Key);
              builder.Append(": ");
              builder.AppendLine(FormatValue(pair.Value));
            }
          }
        }
      }
    }

    if (response.FollowUpSuggestions.Count > 0)
    {
      builder.AppendLine();
      builder.AppendLine("Follow-ups:");
      foreach (var suggestion in response.FollowUpSuggestions)
      {
        builder.Append("  - ");
        builder.AppendLine(suggestion);
      }
    }

    return builder.ToString().TrimEnd();
  }

  /// <summary>
  /// Dates use the 'u' universal sortable pattern, with DateTime values converted to UTC first.
  /// Fractional numbers keep at most two decimals, so 3.14159 prints 3.14 and 2.0 prints 2.
  /// Booleans print in lowercase.
  /// </summary>
  private static string FormatValue(object? value)
  {
    return value switch
    {
      null => "(null)",
      DateTimeOffset dto => dto.ToString("u", CultureInfo.InvariantCulture),
      DateTime dt => dt.ToUniversalTime().ToString("u", CultureInfo.InvariantCulture),
      double d => d.ToString("0.##", CultureInfo.InvariantCulture),
      float f => f.ToString("0.##", CultureInfo.InvariantCulture),
      decimal m => m.ToString("0.##", CultureInfo.InvariantCulture),
      bool b => b ? "true" : "false",
      Uri uri => uri.ToString(),
      _ => value.ToString() ?? string.Empty
    };
  }
}
