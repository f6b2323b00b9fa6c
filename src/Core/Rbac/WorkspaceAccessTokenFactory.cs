/*
 * Assembles an HS256 JWT by hand: claims for the subject, the workspace, the roles and the
 * permissions the role catalog grants them, with Unix-second timestamps, each part
 * Base64Url-encoded and signed with HMAC-SHA256 keyed by the UTF-8 signing key. The time comes
 * from the injected TimeProvider, or from the system clock when none is given.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace WelsaTo.Core.Rbac;

/// <summary>
/// Issues HS256-signed JWT access tokens for a workspace subject and its roles.
/// </summary>
public sealed class WorkspaceAccessTokenFactory
{
    private readonly RoleCatalog _roleCatalog;
    private readonly TimeProvider _timeProvider;

    public WorkspaceAccessTokenFactory(RoleCatalog roleCatalog, TimeProvider? timeProvider)
    {
        _roleCatalog = roleCatalog;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public string CreateToken(WorkspaceAccessTokenRequest request, RbacTokenOptions options)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(options);

        // iat and nbf both take this value, and exp adds the lifetime in seconds, computed in
        // long; with the default 60 minutes, a token issued at 1000 gets exp 4600.
        var now = _timeProvider.GetUtcNow().ToUnixTimeSeconds();
        var claims = new Dictionary<string, object>
        {
            ["sub"] = request.SubjectId.ToString("D"),
            ["workspace_id"] = request.WorkspaceId.ToString("D"),
            ["role"] = request.Roles.ToArray(),
            ["permission"] = _roleCatalog.GetPermissions(request.Roles),
            ["iat"] = now,
            ["nbf"] = now,
            ["exp"] = now + options.LifetimeMinutes * 60L,
        };
        // An unset issuer or audience leaves that claim out rather than writing null.
        if (options.Issuer is not null)
        {
            claims["iss"] = options.Issuer;
        }

        if (options.Audience is not null)
        {
            claims["aud"] = options.Audience;
        }

        var header = WebEncoders.Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
        var payload = WebEncoders.Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(claims));
        var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(options.SigningKey), Encoding.ASCII.GetBytes($"{header}.{payload}"));
        return $"{header}.{payload}.{WebEncoders.Base64UrlEncode(signature)}";
    }
}
