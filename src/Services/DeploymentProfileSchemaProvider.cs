/*
 * Finds the deployment profile schema file and loads it as an NJsonSchema schema. The lookup first
 * walks upward from the current working directory, then from the application base directory,
 * checking each folder for the schema directory and file names. The first existing file wins, and
 * if neither walk finds one, an InvalidOperationException is thrown.
 */
using NJsonSchema;
using System.IO;
using System.Threading;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Provides access to the deployment profile schema.
/// </summary>
public sealed class DeploymentProfileSchemaProvider
{
    private const string SchemaFileName = "deployment-profile.v1.schema.json";
    private const string SchemaDirectory = "docs/internal/schemas";

    public static async Task<JsonSchema> LoadSchemaAsync(CancellationToken ct)
    {
        var path = ResolveSchemaPath();
        return await JsonSchema.FromFileAsync(path, ct).ConfigureAwait(false);
    }

    internal static string ResolveSchemaPath()
    {
        // The working directory is tried first, so running from anywhere inside a checkout finds
        // that checkout's schema before one near the binaries.
        if (TryResolveFrom(new DirectoryInfo(Directory.GetCurrentDirectory()), out var resolved))
        {
            return resolved;
        }

        if (TryResolveFrom(new DirectoryInfo(AppContext.BaseDirectory), out resolved))
        {
            return resolved;
        }

        throw new InvalidOperationException($"Unable to locate {SchemaFileName}. Expected under {SchemaDirectory} in the repository root.");
    }

    /// <summary>
    /// Tests the directory and then each parent up to the filesystem root, so the schema directory
    /// can sit at any ancestor.
    /// </summary>
    private static bool TryResolveFrom(DirectoryInfo directory, out string schemaPath)
    {
        DirectoryInfo? current = directory;
        while (current != null)
        {
            var candidate = Path.Combine(current.FullName, SchemaDirectory, SchemaFileName);
            if (File.Exists(candidate))
            {
                schemaPath = candidate;
                return true;
            }
            current = current.Parent;
        }

        schemaPath = string.Empty;
        return false;
    }
}
