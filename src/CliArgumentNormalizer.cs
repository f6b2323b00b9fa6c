using System;
using System.Collections.Generic;

namespace WelsaTo.Cli;

/// <summary>
/// Normalizes raw command-line arguments by expanding common short-form options
/// into their canonical long forms before downstream parsers are invoked.
/// </summary>
internal static class CliArgumentNormalizer
{
    /// <summary>
    /// Expands common short-form options to their canonical long-form equivalents.
    /// <list type="bullet">
    ///   <item><c>-t &lt;value&gt;</c> is treated as the id/name selector (<c>--id</c> or <c>--name</c>)</item>
    ///   <item><c>-n &lt;value&gt;</c> is treated as the name selector</item>
    /// </list>
    /// </summary>
    internal static string[] Normalize(string[] args)
    {
        // Null or empty input yields an empty array, never null, so callers can test Length
        // directly.
        if (args is null || args.Length == 0)
        {
            return Array.Empty<string>();
        }

        var normalized = new List<string>(args.Length);

        for (var index = 0; index < args.Length; index++)
        {
            var current = args[index];

            // The value after "-t" is consumed here, so a GUID-shaped value becomes "--id" and
            // anything else becomes "--name"; a trailing "-t" with no value falls through and is
            // passed on unchanged.
            if (string.Equals(current, "-t", StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length)
            {
                var value = args[index + 1];
                normalized.Add(LooksLikeGuid(value) ? "--id" : "--name");
                normalized.Add(value);
                // Skips the value already copied so it is not examined again as an option; "-t -n"
                // therefore yields "--name -n".
                index++;
                continue;
            }

            // "-n" always maps to "--name" regardless of the value's shape; like "-t", a final
            // "-n" with nothing after it is kept as is.
            if (string.Equals(current, "-n", StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length)
            {
                normalized.Add("--name");
                normalized.Add(args[index + 1]);
                index++;
                continue;
            }

            normalized.Add(current);
        }

        return normalized.ToArray();
    }

    /// <summary>
    /// Any format accepted by Guid.TryParse counts, including braced or parenthesised forms.
    /// </summary>
    private static bool LooksLikeGuid(string value)
    {
        return Guid.TryParse(value, out _);
    }
}
