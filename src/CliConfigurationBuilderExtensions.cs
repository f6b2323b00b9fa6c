/*
 * Reads a JSON profile file for the CLI and adds the chosen profile's settings to a configuration
 * builder as an in-memory source. AddCliProfile finds the file path, reads the file with
 * case-insensitive property names, picks the active profile and flattens it into keys joined by
 * double underscores before adding them. A missing file, a parse or read failure, or an empty
 * profile set leaves the builder unchanged. All string values pass through Normalize, so they are
 * trimmed and blank ones are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace WelsaTo.Cli;

public static class CliConfigurationBuilderExtensions
{
    private const string ProfileEnvironmentVariable = "WELSATO__PROFILE";
    private const string ProfileFileEnvironmentVariable = "WELSATO__PROFILE__FILE";

    public static IConfigurationBuilder AddCliProfile(this IConfigurationBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        var profileFilePath = ResolveProfileFilePath();
        // A missing file is not an error: the builder is returned as it was and nothing is
        // printed.
        if (profileFilePath is null || !File.Exists(profileFilePath))
        {
            return builder;
        }

        CliProfileDocument? document;
        try
        {
            using var fileStream = File.OpenRead(profileFilePath);
            // Case-insensitive binding lets JSON keys such as "defaultProfile" or "profiles" fill
            // the PascalCase properties below.
            document = JsonSerializer.Deserialize<CliProfileDocument>(fileStream, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch (JsonException ex)
        {
            Console.Error.WriteLine($"Failed to parse WelsaTo CLI profile at '{profileFilePath}': {ex.Message}");
            return builder;
        }
        catch (IOException ex)
        {
            Console.Error.WriteLine($"Failed to read WelsaTo CLI profile at '{profileFilePath}': {ex.Message}");
            return builder;
        }

        // The document is null when the file holds the JSON literal null.
        if (document?.Profiles is null || document.Profiles.Count == 0)
        {
            return builder;
        }

        var selection = ResolveActiveProfile(document);
        if (selection is null)
        {
            return builder;
        }

        var values = BuildConfigurationValues(selection);
        if (values.Count == 0)
        {
            return builder;
        }

        builder.AddInMemoryCollection(values);
        return builder;
    }

    /// <summary>
    /// An override path from the environment is trimmed and made absolute against the current
    /// directory. Otherwise the path is .welsato/config.json under the user's home folder, or null
    /// when no home folder is reported.
    /// </summary>
    private static string? ResolveProfileFilePath()
    {
        var overridePath = Environment.GetEnvironmentVariable(ProfileFileEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return Path.GetFullPath(overridePath.Trim());
        }

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            return Path.Combine(userProfile, ".welsato", "config.json");
        }

        return null;
    }

    /// <summary>
    /// The profile is chosen in this order: the environment override, DefaultProfile, a profile
    /// named "default", then the first dictionary entry. For example, with profiles "Dev" and
    /// "prod" and WELSATO__PROFILE set to " PROD ", the name is trimmed to "PROD" and matches
    /// "prod" ignoring case. The selection keeps the name "PROD", not the dictionary key.
    /// </summary>
    private static CliProfileSelection? ResolveActiveProfile(CliProfileDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var overrideName = Normalize(Environment.GetEnvironmentVariable(ProfileEnvironmentVariable));
        if (!string.IsNullOrWhiteSpace(overrideName))
        {
            // Profiles is non-null here because AddCliProfile returns early when it is null or
            // empty.
            var overrideProfile = FindProfile(document.Profiles!, overrideName);
            if (overrideProfile is not null)
            {
                return new CliProfileSelection(overrideName, overrideProfile);
            }
        }

        if (!string.IsNullOrWhiteSpace(document.DefaultProfile))
        {
            var defaultProfile = FindProfile(document.Profiles!, document.DefaultProfile);
            if (defaultProfile is not null)
            {
                return new CliProfileSelection(document.DefaultProfile, defaultProfile);
            }
        }

        var fallback = FindProfile(document.Profiles!, "default");
        if (fallback is not null)
        {
            return new CliProfileSelection("default", fallback);
        }

        // An entry whose value is JSON null yields a null Value, and then no profile is selected.
        var first = document.Profiles!.FirstOrDefault();
        return first.Value is null ? null : new CliProfileSelection(first.Key, first.Value);
    }

    /// <summary>
    /// An exact key lookup is tried first. If it fails, a case-insensitive scan returns the first
    /// match in enumeration order, which matters when keys differ only in case.
    /// </summary>
    private static CliProfile? FindProfile(
        IReadOnlyDictionary<string, CliProfile> profiles,
        string profileName)
    {
        if (!profiles.TryGetValue(profileName, out var profile))
        {
            return profiles
                .Where(pair => pair.Key.Equals(profileName, StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair.Value)
                .FirstOrDefault();
        }

        return profile;
    }

    private static Dictionary<string, string?> BuildConfigurationValues(CliProfileSelection selection)
    {
        // PROFILE__NAME is always set. The comparer makes later keys that differ only in case
        // overwrite each other.
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["PROFILE__NAME"] = selection.ProfileName
        };

        var profile = selection.Profile;

        AddNormalizedValue(values, "WORKSPACE__ID", profile.WorkspaceId);
        AddNormalizedValue(values, "ACTOR__ID", profile.ActorId);

        if (profile.ActorRoles is { Count: > 0 })
        {
            // Blank roles are skipped and the rest are trimmed, so [" admin ", "", "ops"] becomes
            // "admin,ops".
            var roles = string.Join(',', profile.ActorRoles.Where(role => !string.IsNullOrWhiteSpace(role)).Select(role => role.Trim()));
            if (!string.IsNullOrWhiteSpace(roles))
            {
                values["ACTOR__ROLES"] = roles;
            }
        }

        if (profile.Status is not null)
        {
            AddNormalizedValue(values, "STATUS__SURFACE", profile.Status.Surface);
            if (profile.Status.Parameters is { Count: > 0 })
            {
                foreach (var kvp in profile.Status.Parameters)
                {
                    var key = Normalize(kvp.Key);
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        continue;
                    }

                    // The colon is the configuration section separator, so the parameters form
                    // child keys under one section. For example, {"limit": 5} gives
                    // STATUS__PARAMETERS:limit = "5". Unlike AddNormalizedValue, a blank or null
                    // value is still stored here, with a null value.
                    values[$"STATUS__PARAMETERS:{key}"] = Normalize(ConvertParameterValue(kvp.Value));
                }
            }
        }

        AddNormalizedValue(values, "API__BASE_URL", profile.ApiBaseUrl);
        AddNormalizedValue(values, "ACCESS__TOKEN", profile.AccessToken);

        if (profile.Rbac is not null)
        {
            AddNormalizedValue(values, "RBAC__SIGNING__KEY", profile.Rbac.SigningKey);
            AddNormalizedValue(values, "RBAC__SUBJECT__ID", profile.Rbac.SubjectId);

            if (profile.Rbac.Roles is { Count: > 0 })
            {
                var roles = string.Join(',', profile.Rbac.Roles.Where(role => !string.IsNullOrWhiteSpace(role)).Select(role => role.Trim()));
                if (!string.IsNullOrWhiteSpace(roles))
                {
                    values["RBAC__ROLES"] = roles;
                }
            }

            AddNormalizedValue(values, "RBAC__ISSUER", profile.Rbac.Issuer);
            AddNormalizedValue(values, "RBAC__AUDIENCE", profile.Rbac.Audience);
            // A lifetime is written only when it is positive, using invariant formatting so digits
            // do not depend on the current culture.
            if (profile.Rbac.TokenLifetimeMinutes is { } minutes && minutes > 0)
            {
                values["RBAC__TOKEN__LIFETIME__MINUTES"] = minutes.ToString(CultureInfo.InvariantCulture);
            }
        }

        return values;
    }

    private static void AddNormalizedValue(
        IDictionary<string, string?> target,
        string key,
        string? value)
    {
        var normalized = Normalize(value);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            target[key] = normalized;
        }
    }

    /// <summary>
    /// Returns null for null, empty or whitespace input, and otherwise the trimmed string.
    /// </summary>
    private static string? Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Numbers keep their JSON text, so 1.50 stays "1.50". Booleans become "True" or "False".
    /// Arrays and objects are passed on as raw JSON text.
    /// </summary>
    private static string? ConvertParameterValue(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.ToString(),
            JsonValueKind.True => bool.TrueString,
            JsonValueKind.False => bool.FalseString,
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            JsonValueKind.Array or JsonValueKind.Object => element.GetRawText(),
            _ => element.GetRawText()
        };
    }

    /// <summary>
    /// Shape of the profile file: an optional default profile name and a map from profile name to
    /// profile.
    /// </summary>
    private sealed class CliProfileDocument
    {
        public string? DefaultProfile { get; set; }
        public Dictionary<string, CliProfile>? Profiles { get; set; }
    }

    private sealed class CliProfile
    {
        public string? WorkspaceId { get; set; }
        public string? ActorId { get; set; }
        public List<string>? ActorRoles { get; set; }
        public string? ApiBaseUrl { get; set; }
        public string? AccessToken { get; set; }
        public CliStatusProfile? Status { get; set; }
        public CliRbacProfile? Rbac { get; set; }
    }

    /// <summary>
    /// Parameters are kept as JsonElement so values of any JSON kind can be turned into strings by
    /// ConvertParameterValue.
    /// </summary>
    private sealed class CliStatusProfile
    {
        public string? Surface { get; set; }
        public Dictionary<string, JsonElement>? Parameters { get; set; }
    }

    private sealed class CliRbacProfile
    {
        public string? SigningKey { get; set; }
        public string? SubjectId { get; set; }
        public List<string>? Roles { get; set; }
        public string? Issuer { get; set; }
        public string? Audience { get; set; }
        public int? TokenLifetimeMinutes { get; set; }
    }

    /// <summary>
    /// Pairs the chosen profile with the name it was selected under; that name becomes
    /// PROFILE__NAME.
    /// </summary>
    private sealed record CliProfileSelection(string ProfileName, CliProfile Profile);
}
