/*
 * Keeps the CLI's named profiles in one JSON file and picks which profile is active.
 * ResolveProfilePath finds the file: an explicit path from an environment variable wins, and
 * otherwise the file is .welsato/config.json under the user's home folder. LoadAsync returns an
 * empty document when the file is missing or blank, and SaveAsync creates the folder before
 * writing. Read, parse and write failures are wrapped in CliProfileStoreException along with the
 * path. ResolveActiveProfileName and FindProfileKey match names case-insensitively, so the key
 * they return is spelled exactly as it appears in the file.
 */
using System.Text.Json;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

public sealed class CliProfileStore
{
    private const string ProfileEnvironmentVariable = "WELSATO__PROFILE";
    private const string ProfileFileEnvironmentVariable = "WELSATO__PROFILE__FILE";
    /// <summary>
    /// Case-insensitive property matching lets hand-edited files with other casing still load,
    /// while saving always writes camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public async Task<CliProfileDocument> LoadAsync(CancellationToken ct)
    {
        var profilePath = ResolveProfilePath();
        if (profilePath is null || !File.Exists(profilePath))
        {
            return new CliProfileDocument();
        }

        try
        {
            var json = await File.ReadAllTextAsync(profilePath, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new CliProfileDocument();
            }

            var document = JsonSerializer.Deserialize<CliProfileDocument>(json, SerializerOptions)
                           ?? new CliProfileDocument();
            // A file with no profiles property still gives a usable, non-null Profiles map, so
            // callers can enumerate it without checking for null.
            document.Profiles ??= new Dictionary<string, CliProfileEntry>(StringComparer.OrdinalIgnoreCase);
            return document;
        }
        catch (JsonException exception)
        {
            // Parse errors and I/O errors are both rethrown as CliProfileStoreException. The
            // message names the file and the inner exception keeps the original cause.
            throw new CliProfileStoreException($"Failed to parse WelsaTo CLI profile at '{profilePath}': {exception.Message}", exception);
        }
        catch (IOException exception)
        {
            throw new CliProfileStoreException($"Failed to read WelsaTo CLI profile at '{profilePath}': {exception.Message}", exception);
        }
    }

    public async Task SaveAsync(CliProfileDocument document, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Saving needs a concrete path, unlike loading, which treats an unresolvable path as "no
        // profiles".
        var profilePath = ResolveProfilePath() ?? throw new CliProfileStoreException("Unable to resolve a profile file path.");
        var directory = Path.GetDirectoryName(profilePath);
        if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        try
        {
            var json = JsonSerializer.Serialize(document, SerializerOptions);
            await File.WriteAllTextAsync(profilePath, json, ct).ConfigureAwait(false);
        }
        catch (IOException exception)
        {
            throw new CliProfileStoreException($"Failed to write WelsaTo CLI profile at '{profilePath}': {exception.Message}", exception);
        }
    }

    /// <summary>
    /// Precedence is the WELSATO__PROFILE variable, then DefaultProfile, then a profile named
    /// "default", then the first key. A name that matches no profile falls through to the next rule
    /// without any error. For example, with the variable set to "Prod" and keys "prod" and "dev",
    /// this returns "prod". It returns null only when there are no profiles.
    /// </summary>
    public string? ResolveActiveProfileName(CliProfileDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var envProfile = Normalize(Environment.GetEnvironmentVariable(ProfileEnvironmentVariable));
        if (!string.IsNullOrWhiteSpace(envProfile))
        {
            var profileKey = FindProfileKey(document.Profiles, envProfile);
            if (profileKey is not null)
            {
                return profileKey;
            }
        }

        if (!string.IsNullOrWhiteSpace(document.DefaultProfile))
        {
            var profileKey = FindProfileKey(document.Profiles, document.DefaultProfile);
            if (profileKey is not null)
            {
                return profileKey;
            }
        }

        var @default = FindProfileKey(document.Profiles, "default");
        if (@default is not null)
        {
            return @default;
        }

        // The last-resort choice depends on the dictionary's enumeration order.
        return document.Profiles.Keys.FirstOrDefault();
    }

    public string? ResolveProfilePath()
    {
        var overridden = Environment.GetEnvironmentVariable(ProfileFileEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(overridden))
        {
            // A relative override is resolved against the process's current directory.
            return Path.GetFullPath(overridden.Trim());
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(home))
        {
            return Path.Combine(home, ".welsato", "config.json");
        }

        // Null means neither an override nor a home folder is available.
        return null;
    }

    public string? FindProfileKey(IDictionary<string, CliProfileEntry> profiles, string profileName)
    {
        // A linear scan with ordinal case-insensitive comparison, so matching works whatever
        // comparer the dictionary itself uses. The first matching key, spelled as stored, is
        // returned.
        return profiles.Keys.FirstOrDefault(key => key.Equals(profileName, StringComparison.OrdinalIgnoreCase));
    }

    private static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim();
    }
}

/// <summary>
/// Thrown for profile file failures: a path that cannot be resolved, or a read, parse or write
/// error carried as the inner exception.
/// </summary>
public sealed class CliProfileStoreException : Exception
{
    public CliProfileStoreException(string message)
        : base(message)
    {
    }

    public CliProfileStoreException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
