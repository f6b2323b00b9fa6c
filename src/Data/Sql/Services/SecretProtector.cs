using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;

namespace WelsaTo.Data.Sql.Services;

/// <summary>
/// Encrypts and decrypts secret values with the data key of their workspace.
/// </summary>
public interface ISecretProtector
{
    /// <summary>
    /// True when the value carries the protected-value prefix.
    /// </summary>
    bool IsProtected(string value);

    Task<string> ProtectAsync(Guid workspaceId, string plaintext, CancellationToken cancellationToken);

    /// <summary>
    /// Decrypts a protected value; throws a <see cref="CryptographicException"/> when it cannot be
    /// decrypted. A value without the prefix is returned unchanged.
    /// </summary>
    Task<string> UnprotectAsync(Guid workspaceId, string value, CancellationToken cancellationToken);
}

/// <summary>
/// Protected values are <c>enc:v1:</c> followed by Base64(nonce(12)|ciphertext|tag(16)), encrypted
/// with AES-256-GCM under the workspace's data key. Only FIPS-approved algorithms are used (AES-GCM,
/// SHA-256, the system random generator), so a FIPS requirement fails only when AES-GCM is
/// unavailable on the platform.
/// </summary>
public sealed class SecretProtector : ISecretProtector
{
    public const string Prefix = "enc:v1:";

    internal const int NonceSize = 12;
    internal const int TagSize = 16;

    private readonly WorkspaceKeyService keyService;

    public SecretProtector(IOptions<SecretProtectionOptions> options, WorkspaceKeyService keyService)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(keyService);

        if (options.Value.RequireFipsCompliance && !AesGcm.IsSupported)
        {
            throw new PlatformNotSupportedException(
                "FIPS-compliant cryptography is required, but AES-GCM is not supported on this platform.");
        }

        this.keyService = keyService;
    }

    public bool IsProtected(string value)
    {
        return value.StartsWith(Prefix, StringComparison.Ordinal);
    }

    public async Task<string> ProtectAsync(Guid workspaceId, string plaintext, CancellationToken cancellationToken)
    {
        var key = await this.keyService.GetOrCreateKeyAsync(workspaceId, cancellationToken).ConfigureAwait(false);
        return Prefix + Convert.ToBase64String(Seal(key, Encoding.UTF8.GetBytes(plaintext)));
    }

    public async Task<string> UnprotectAsync(Guid workspaceId, string value, CancellationToken cancellationToken)
    {
        if (!this.IsProtected(value))
        {
            return value;
        }

        byte[] payload;
        try
        {
            payload = Convert.FromBase64String(value[Prefix.Length..]);
        }
        catch (FormatException ex)
        {
            throw new CryptographicException("Protected value is not valid Base64.", ex);
        }

        if (payload.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("Protected value is too short.");
        }

        var key = await this.keyService.GetKeyAsync(workspaceId, cancellationToken).ConfigureAwait(false)
                  ?? throw new CryptographicException($"No data key is registered for workspace {workspaceId}.");

        var plainBytes = Open(key, payload);

        try
        {
            return new UTF8Encoding(false, true).GetString(plainBytes);
        }
        catch (DecoderFallbackException ex)
        {
            throw new CryptographicException("Protected value does not decrypt to UTF-8 text.", ex);
        }
    }

    /// <summary>
    /// Encrypts with AES-256-GCM under a random nonce and returns nonce|ciphertext|tag; the data
    /// keys are wrapped under the master key in the same form.
    /// </summary>
    internal static byte[] Seal(byte[] key, byte[] plaintext)
    {
        var payload = new byte[NonceSize + plaintext.Length + TagSize];
        var nonce = payload.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plaintext, payload.AsSpan(NonceSize, plaintext.Length), payload.AsSpan(NonceSize + plaintext.Length, TagSize));
        return payload;
    }

    /// <summary>
    /// Reverses <see cref="Seal"/>; throws an <see cref="AuthenticationTagMismatchException"/> when
    /// the key or the payload does not match.
    /// </summary>
    internal static byte[] Open(byte[] key, byte[] payload)
    {
        var cipherLength = payload.Length - NonceSize - TagSize;
        var plaintext = new byte[cipherLength];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(payload.AsSpan(0, NonceSize), payload.AsSpan(NonceSize, cipherLength), payload.AsSpan(NonceSize + cipherLength, TagSize), plaintext);
        return plaintext;
    }
}
