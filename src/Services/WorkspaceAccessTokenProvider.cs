using System;
using WelsaTo.Core.Rbac;
using Microsoft.Extensions.Configuration;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Represents an exception raised when workspace access token configuration is invalid.
/// </summary>
public sealed class WorkspaceAccessTokenConfigurationException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="WorkspaceAccessTokenConfigurationException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public WorkspaceAccessTokenConfigurationException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Represents a workspace access token provider.
/// </summary>
public sealed class WorkspaceAccessTokenProvider
{
    private readonly IConfiguration _configuration;
    private readonly WorkspaceAccessTokenFactory _tokenFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="WorkspaceAccessTokenProvider"/> class.
    /// </summary>
    /// <param name="configuration">The configuration.</param>
    /// <param name="tokenFactory">The token factory.</param>
    public WorkspaceAccessTokenProvider(IConfiguration configuration, WorkspaceAccessTokenFactory tokenFactory)
    {
        _configuration = configuration;
        _tokenFactory = tokenFactory;
    }

    /// <summary>
    /// Resolves an access token either from configuration or by generating one from RBAC settings.
    /// </summary>
    /// <param name="accessToken">An explicitly supplied token (typically from CLI arguments).</param>
    /// <param name="workspaceId">The workspace identifier associated with the caller.</param>
    /// <returns>The resolved access token.</returns>
    /// <exception cref="WorkspaceAccessTokenConfigurationException">Thrown when required configuration is missing.</exception>
    public string ResolveAccessToken(string? accessToken, Guid workspaceId)
    {
        var normalizedExplicit = Normalize(accessToken);
        if (!string.IsNullOrWhiteSpace(normalizedExplicit))
        {
            return normalizedExplicit;
        }

        var configuredToken = Normalize(_configuration["ACCESS__TOKEN"]);
        if (!string.IsNullOrWhiteSpace(configuredToken))
        {
            return configuredToken;
        }

        var signingKey = Normalize(_configuration["RBAC__SIGNING__KEY"]);
        if (string.IsNullOrWhiteSpace(signingKey))
        {
            throw new WorkspaceAccessTokenConfigurationException("Access token is required. Supply --access-token, WELSATO__ACCESS__TOKEN, or configure RBAC token generation (WELSATO__RBAC__SIGNING__KEY, WELSATO__RBAC__SUBJECT__ID, WELSATO__RBAC__ROLES).");
        }

        var subjectRaw = Normalize(_configuration["RBAC__SUBJECT__ID"]);
        if (!Guid.TryParse(subjectRaw, out var subjectId))
        {
            throw new WorkspaceAccessTokenConfigurationException("When generating RBAC tokens, WELSATO__RBAC__SUBJECT__ID must be set to a valid GUID.");
        }

        // Roles come as a comma-separated list; blanks are trimmed and dropped, so ", ," yields no
        // roles and is rejected below.
        var rolesRaw = Normalize(_configuration["RBAC__ROLES"]);
        if (string.IsNullOrWhiteSpace(rolesRaw))
        {
            throw new WorkspaceAccessTokenConfigurationException("When generating RBAC tokens, specify at least one role via WELSATO__RBAC__ROLES (comma-separated).");
        }

        var roles = rolesRaw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (roles.Length == 0)
        {
            throw new WorkspaceAccessTokenConfigurationException("When generating RBAC tokens, specify at least one role via WELSATO__RBAC__ROLES (comma-separated).");
        }

        var tokenOptions = new RbacTokenOptions
        {
            SigningKey = signingKey,
            Issuer = Normalize(_configuration["RBAC__ISSUER"]),
            Audience = Normalize(_configuration["RBAC__AUDIENCE"])
        };

        // A missing, non-numeric, zero or negative lifetime leaves the RbacTokenOptions default in
        // place.
        if (int.TryParse(Normalize(_configuration["RBAC__TOKEN__LIFETIME__MINUTES"]), out var lifetime) && lifetime > 0)
        {
            tokenOptions.LifetimeMinutes = lifetime;
        }

        var request = new WorkspaceAccessTokenRequest(workspaceId, subjectId, roles);
        return _tokenFactory.CreateToken(request, tokenOptions);
    }

    /// <summary>
    /// Turns blank or whitespace-only values into null and trims the rest, so "  abc " becomes
    /// "abc".
    /// </summary>
    private static string? Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
