/*
 * Writes a rendered AsyncAPI document to the file named in the resolved options. Write failures
 * come back as a list of messages instead of being thrown; an empty list means the write succeeded
 * or no output path was set.
 */
using System.Globalization;
using System.Text;
using WelsaTo.Cli.Models;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

public sealed class StreamingAsyncApiFileWriter
{
    private readonly ILogger<StreamingAsyncApiFileWriter> _logger;

    public StreamingAsyncApiFileWriter(ILogger<StreamingAsyncApiFileWriter> logger)
    {
        _logger = logger;
    }

    public async Task<IReadOnlyList<string>> WriteAsync(string content, ResolvedStreamingAsyncApiOptions options, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(content);

        // A blank path writes nothing and reports no error.
        if (string.IsNullOrWhiteSpace(options.OutputPath))
        {
            return Array.Empty<string>();
        }

        try
        {
            // A bare file name has no directory part, so nothing is created. Otherwise any missing
            // parent folders are created first.
            var directory = Path.GetDirectoryName(options.OutputPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // UTF8Encoding(false) writes no byte-order mark, and an existing file is overwritten.
            await File.WriteAllTextAsync(options.OutputPath, content, new UTF8Encoding(false), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and permission errors reach here. Other exceptions, including cancellation,
            // propagate to the caller.
            var message = string.Format(CultureInfo.InvariantCulture, "Failed to write AsyncAPI document to '{0}': {1}", options.OutputPath, ex.Message);
            _logger.LogError(ex, "{Message}", message);
            return new[] { message };
        }

        return Array.Empty<string>();
    }
}
