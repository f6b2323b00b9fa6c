using System;
using System.Collections.Generic;

namespace WelsaTo.Cli;

/// <summary>
/// Normalizes CLI argument order so that global options may appear after the command.
/// </summary>
public static class CliArgumentNormalizer
{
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
    public static string[] Normalize(string[]? original)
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
                var shouldPullValue = !optionHasInlineValue && !OptionsWithoutValue.Contains(current);
                expectValue = shouldPullValue;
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
