/*
 * Renders a list of agent descriptors either as indented JSON or as a fixed-width text table. For
 * the table, each descriptor becomes four cells (name, comma-joined capabilities, comma-joined
 * repository types or "(none)", and id). Each column is as wide as its longest header or cell. The
 * output is a count line, a header, a dashed separator and then the rows, with two spaces between
 * columns.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using WelsaTo.Agents.Models;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

public sealed class McpAgentsFormatter
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Only OutputFormat is read from the options; any value other than Json produces the table.
    /// </summary>
    public static string Format(IReadOnlyList<OpenMcpAgentDescriptor> agents, ResolvedMcpAgentsOptions options)
    {
        if (options.OutputFormat == McpAgentsOutputFormat.Json)
        {
            return JsonSerializer.Serialize(agents, SerializerOptions);
        }

        var headers = new[] { "Agent", "Capabilities", "Repository Types", "Identifier" };
        var rows = new List<string[]>();
        // A null RepositoryTypes is treated as empty and shown as "(none)"; a value such as
        // ["git", "svn"] becomes "git, svn".
        rows.AddRange(agents
            .Select(agent => new
            {
                Agent = agent,
                CapabilityText = string.Join(", ", agent.Capabilities)
            })
            .Select(e => new
            {
                e.Agent,
                e.CapabilityText,
                RepositoryTypes = e.Agent.RepositoryTypes?.ToArray() ?? Array.Empty<string>()
            })
            .Select(e => new
            {
                e.Agent,
                e.CapabilityText,
                RepositoryTypes = e.RepositoryTypes,
                RepositoryText = e.RepositoryTypes.Length > 0 ? string.Join(", ", e.RepositoryTypes) : "(none)"
            })
            .Select(e => new[]
            {
                e.Agent.Name,
                e.CapabilityText,
                e.RepositoryText,
                e.Agent.Id
            }));

        // Widths come from headers and agent rows only. For example, header "Agent" (5) and a name
        // of 11 characters give a width of 11.
        var widths = new int[headers.Length];
        for (var i = 0; i < headers.Length; i++)
        {
            widths[i] = headers[i].Length;
            foreach (var row in rows)
            {
                widths[i] = Math.Max(widths[i], row[i].Length);
            }
        }

        var builder = new StringBuilder();
        builder.AppendLine($"Found {agents.Count} agent(s).");
        builder.AppendLine();
        AppendRow(builder, headers, widths);
        AppendSeparator(builder, widths);

        if (rows.Count == 0)
        {
            AppendRow(builder, new[] { "(no agents)", string.Empty, string.Empty, string.Empty }, widths);
        }
        else
        {
            foreach (var row in rows)
            {
                AppendRow(builder, row, widths);
            }
        }

        // Every cell is padded, including the last, so TrimEnd drops the final row's trailing
        // spaces and its newline.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// values must not be longer than widths. PadRight never truncates, so a longer cell pushes the
    /// cells after it right. The two-space gap goes only between cells.
    /// </summary>
    private static void AppendRow(StringBuilder builder, IReadOnlyList<string> values, int[] widths)
    {
        for (var i = 0; i < values.Count; i++)
        {
            builder.Append(values[i].PadRight(widths[i]));
            if (i < values.Count - 1)
            {
                builder.Append("  ");
            }
        }

        builder.AppendLine();
    }

    private static void AppendSeparator(StringBuilder builder, int[] widths)
    {
        for (var i = 0; i < widths.Length; i++)
        {
            builder.Append(new string('-', widths[i]));
            if (i < widths.Length - 1)
            {
                builder.Append("  ");
            }
        }

        builder.AppendLine();
    }
}
