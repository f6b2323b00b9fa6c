/*
 * Renders an AuthCliResult as text, either indented JSON or a fixed-width table, choosing between
 * them from the result's resolved options. In both formats a non-null CurrentContext takes
 * priority and the profile list is ignored. Otherwise the profiles and the active profile name are
 * shown, with a missing list treated as empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Formats auth CLI results for output.
/// </summary>
public sealed class AuthFormatter
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Throws when ResolvedOptions is absent; any OutputFormat value other than Json gives the
    /// table.
    /// </summary>
    public static string Format(AuthCliResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        var resolved = result.ResolvedOptions ?? throw new InvalidOperationException("Resolved options are required for formatting.");

        return resolved.OutputFormat == AuthOutputFormat.Json
            ? FormatJson(result)
            : FormatTable(result);
    }

    private static string FormatJson(AuthCliResult result)
    {
        if (result.CurrentContext is not null)
        {
            return JsonSerializer.Serialize(result.CurrentContext, SerializerOptions);
        }

        // The anonymous object's property names, activeProfile and profiles, are written as
        // declared because the serializer options set no naming policy.
        var payload = new
        {
            activeProfile = result.ActiveProfileName,
            profiles = result.Profiles ?? Array.Empty<AuthProfileSummaryDto>()
        };

        return JsonSerializer.Serialize(payload, SerializerOptions);
    }

    private static string FormatTable(AuthCliResult result)
    {
        if (result.CurrentContext is not null)
        {
            return FormatCurrentContext(result.CurrentContext);
        }

        return FormatProfiles(result.ActiveProfileName, result.Profiles ?? Array.Empty<AuthProfileSummaryDto>());
    }

    private static string FormatProfiles(string? activeProfileName, IReadOnlyList<AuthProfileSummaryDto> profiles)
    {
        var builder = new StringBuilder();
        builder.AppendLine("WelsaTo CLI profiles");

        if (!string.IsNullOrWhiteSpace(activeProfileName))
        {
            builder.AppendLine($"Active profile: {activeProfileName}");
        }

        builder.AppendLine();
        // Column widths 22, 36, 8 and 8 are minimums, left-aligned by the negative sign. A longer
        // value is not cut, so it pushes the later columns right. Each profile row below reuses
        // the same format string.
        builder.AppendLine(string.Format(CultureInfo.InvariantCulture,
            "{0,-22} {1,-36} {2,-8} {3,-8} {4}",
            "Profile", "Workspace", "Default", "Active", "API base URL"));
        builder.AppendLine(new string('-', 96));

        // An empty list still prints the title and header before the placeholder line.
        if (profiles.Count == 0)
        {
            builder.AppendLine("(no profiles configured)");
            // TrimEnd drops the final line break left by AppendLine, so callers get no trailing
            // newline.
            return builder.ToString().TrimEnd();
        }

        foreach (var profile in profiles)
        {
            builder.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "{0,-22} {1,-36} {2,-8} {3,-8} {4}",
                profile.ProfileName,
                string.IsNullOrWhiteSpace(profile.WorkspaceId) ? "—" : profile.WorkspaceId,
                profile.IsDefault ? "yes" : "no",
                profile.IsActive ? "yes" : "no",
                string.IsNullOrWhiteSpace(profile.ApiBaseUrl) ? "—" : profile.ApiBaseUrl));
        }

        return builder.ToString().TrimEnd();
    }

    private static string FormatCurrentContext(AuthCurrentContextSnapshot snapshot)
    {
        var builder = new StringBuilder();
        builder.AppendLine("WelsaTo auth context");

        if (!string.IsNullOrWhiteSpace(snapshot.ProfileName))
        {
            builder.AppendLine($"Profile: {snapshot.ProfileName}");
        }

        if (!string.IsNullOrWhiteSpace(snapshot.ApiBaseUrl))
        {
            builder.AppendLine($"API base URL: {snapshot.ApiBaseUrl}");
        }

        // Workspace and subject are printed unconditionally with the D specifier; the name and
        // slug lines follow only when non-blank.
        builder.AppendLine($"Workspace: {snapshot.WorkspaceId:D}");
        builder.AppendLine($"Subject: {snapshot.SubjectId:D}");

        if (!string.IsNullOrWhiteSpace(snapshot.WorkspaceName))
        {
            builder.AppendLine($"Workspace name: {snapshot.WorkspaceName}");
        }

        if (!string.IsNullOrWhiteSpace(snapshot.WorkspaceSlug))
        {
            builder.AppendLine($"Workspace slug: {snapshot.WorkspaceSlug}");
        }

        builder.AppendLine();
        builder.AppendLine("Roles:");

        // Roles and Permissions are read without a null check, so the snapshot must supply both
        // collections; an empty one prints '(none)'.
        if (snapshot.Roles.Count == 0)
        {
            builder.AppendLine("  (none)");
        }
        else
        {
            foreach (var role in snapshot.Roles)
            {
                builder.AppendLine($"  - {role}");
            }
        }

        builder.AppendLine();
        builder.AppendLine("Permissions:");

        if (snapshot.Permissions.Count == 0)
        {
            builder.AppendLine("  (none)");
        }
        else
        {
            foreach (var permission in snapshot.Permissions)
            {
                builder.AppendLine($"  - {permission}");
            }
        }

        return builder.ToString().TrimEnd();
    }
}
