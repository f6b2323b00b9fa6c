/*
 * Models the CLI profile file: an optional default profile name and named profiles holding
 * workspace, actor, endpoint, token, status and RBAC settings. No property has a JsonPropertyName,
 * so JSON names follow the serializer's naming policy. ExtensionData keeps unrecognized properties
 * so they survive a round trip.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelsaTo.Cli.Models;

public sealed class CliProfileDocument
{
    public string? DefaultProfile { get; set; }

    /// <summary>
    /// Keys compare ignoring case, so "Dev" and "dev" name one profile.
    /// </summary>
    public Dictionary<string, CliProfileEntry> Profiles { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

public sealed class CliProfileEntry
{
    public string? WorkspaceId { get; set; }

    public string? ActorId { get; set; }

    public List<string>? ActorRoles { get; set; }

    public string? ApiBaseUrl { get; set; }

    public string? AccessToken { get; set; }

    public CliStatusProfileEntry? Status { get; set; }

    public CliRbacProfileEntry? Rbac { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

public sealed class CliStatusProfileEntry
{
    public string? Surface { get; set; }

    /// <summary>
    /// Values stay as raw JsonElement, so whoever reads a parameter decides its type.
    /// </summary>
    public Dictionary<string, JsonElement>? Parameters { get; set; }
}

public sealed class CliRbacProfileEntry
{
    public string? SigningKey { get; set; }

    public string? SubjectId { get; set; }

    public List<string>? Roles { get; set; }

    public string? Issuer { get; set; }

    public string? Audience { get; set; }

    public int? TokenLifetimeMinutes { get; set; }
}
