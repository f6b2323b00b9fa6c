using System;
using System.Collections.Generic;

namespace WelsaTo.Cli;

/// <summary>
/// Normalizes raw command-line arguments by expanding common short-form options
/// into their canonical long forms before downstream parsers are invoked.
/// </summary>
internal static partial class CliArgumentNormalizer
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

        return MoveLeadingOptionsAfterCommand(normalized.ToArray());
    }

    /// <summary>
    /// Any format accepted by Guid.TryParse counts, including braced or parenthesised forms.
    /// </summary>
    private static bool LooksLikeGuid(string value)
    {
        return Guid.TryParse(value, out _);
    }

    /// <summary>
    /// Only these tokens stand alone; every other "--" option is assumed to take the following
    /// argument as its value.
    /// </summary>
    private static readonly HashSet<string> OptionsWithoutValue = new(StringComparer.OrdinalIgnoreCase)
    {
        "--help",
        "-h"
    };

    /// <summary>
    /// Moves option arguments (including values) that appear before the command to the end of the argument collection.
    /// </summary>
    /// <param name="original">The original argument list.</param>
    /// <returns>The normalized argument list.</returns>
    private static string[] MoveLeadingOptionsAfterCommand(string[]? original)
    {
        if (original is null || original.Length == 0)
        {
            return Array.Empty<string>();
        }

        var prefixOptions = new List<string>();
        var expectValue = false;
        var commandIndex = -1;

        for (var i = 0; i < original.Length; i++)
        {
            var current = original[i];

            // The previous token was an option needing a value, so this token belongs to it even
            // if it looks like an option or the command.
            if (expectValue)
            {
                prefixOptions.Add(current);
                expectValue = false;
                continue;
            }

            if (string.Equals(current, "--", StringComparison.Ordinal))
            {
                // Explicit terminator; stop processing and return the original to preserve intent.
                return original;
            }

            if (current.StartsWith("--", StringComparison.Ordinal))
            {
                prefixOptions.Add(current);
                // Greater than 1 so an '=' right after the dashes does not count; "--x=1" carries
                // its value, "--=1" does not.
                var optionHasInlineValue = current.IndexOf('=') > 1;

                // Flag-style options do not consume the next argument.
                expectValue = !optionHasInlineValue && !OptionsWithoutValue.Contains(current);
                continue;
            }

            // Case-sensitive here, unlike the set lookup, so "-H" is treated as the command.
            if (string.Equals(current, "-h", StringComparison.Ordinal))
            {
                prefixOptions.Add(current);
                expectValue = false;
                continue;
            }

            // The first non-option token is taken to be the command. Everything after it is considered command arguments.
            commandIndex = i;
            break;
        }

        // Zero means the command came first and nothing moves; with no command found (-1), for
        // example only options, the input is returned unchanged.
        if (commandIndex <= 0 || prefixOptions.Count == 0)
        {
            return original;
        }

        var normalized = new List<string>(original.Length);

        for (var i = commandIndex; i < original.Length; i++)
        {
            normalized.Add(original[i]);
        }

        // Example: "--ws abc run x" becomes "run x --ws abc"; options keep their relative order.
        normalized.AddRange(prefixOptions);
        return normalized.ToArray();
    }
}
