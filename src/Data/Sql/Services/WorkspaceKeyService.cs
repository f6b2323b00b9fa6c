using System.Security.Cryptography;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using WelsaTo.Data.Sql.Repositories;

namespace WelsaTo.Data.Sql.Services;

/// <summary>
/// Supplies the 32-byte data key of each workspace. Data keys are stored wrapped with AES-256-GCM
/// under the current master key as nonce(12)|ciphertext(32)|tag(16); unwrapping tries the current
/// master key, then each retired key in order.
/// </summary>
public sealed class WorkspaceKeyService
{
    private const int KeySize = 32;
    private const int WrappedKeySize = SecretProtector.NonceSize + KeySize + SecretProtector.TagSize;

    private readonly SecretKeyRegistryRepository repository;
    private readonly IMemoryCache cache;
    private readonly TimeProvider timeProvider;
    private readonly TimeSpan keyCacheTtl;
    private readonly byte[] currentMasterKey;
    private readonly IReadOnlyList<byte[]> unwrapKeys;

    public WorkspaceKeyService(
        SecretKeyRegistryRepository repository,
        IMemoryCache cache,
        IOptions<SecretProtectionOptions> options,
        TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(cache);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(timeProvider);

        var settings = options.Value;
        this.repository = repository;
        this.cache = cache;
        this.timeProvider = timeProvider;
        this.keyCacheTtl = settings.KeyCacheTtl;

        this.currentMasterKey = DecodeMasterKey(settings.MasterKey, "master key");

        var keys = new List<byte[]> { this.currentMasterKey };
        foreach (var retired in settings.RetiredMasterKeys ?? [])
        {
            if (!string.IsNullOrWhiteSpace(retired))
            {
                keys.Add(DecodeMasterKey(retired, "retired master key"));
            }
        }

        this.unwrapKeys = keys;
    }

    /// <summary>
    /// Returns the workspace's data key, or null when none is registered. Throws a
    /// <see cref="CryptographicException"/> when no master key can unwrap the stored key.
    /// </summary>
    public async Task<byte[]?> GetKeyAsync(Guid workspaceId, CancellationToken cancellationToken)
    {
        if (this.cache.TryGetValue(CacheKey(workspaceId), out byte[]? cached) && cached is not null)
        {
            return cached;
        }

        var wrapped = await this.repository.GetWrappedKeyAsync(workspaceId, cancellationToken).ConfigureAwait(false);
        if (wrapped is null)
        {
            return null;
        }

        var key = this.Unwrap(workspaceId, wrapped);
        this.Remember(workspaceId, key);
        return key;
    }

    /// <summary>
    /// Returns the workspace's data key, creating and registering a new random key when none
    /// exists. When another writer registers a key first, that key is used.
    /// </summary>
    public async Task<byte[]> GetOrCreateKeyAsync(Guid workspaceId, CancellationToken cancellationToken)
    {
        var existing = await this.GetKeyAsync(workspaceId, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            return existing;
        }

        var key = RandomNumberGenerator.GetBytes(KeySize);
        var wrapped = SecretProtector.Seal(this.currentMasterKey, key);
        await this.repository.InsertIfAbsentAsync(workspaceId, wrapped, this.timeProvider.GetUtcNow(), cancellationToken)
            .ConfigureAwait(false);

        // Read back so that a key registered concurrently by someone else wins over ours.
        var stored = await this.repository.GetWrappedKeyAsync(workspaceId, cancellationToken).ConfigureAwait(false)
                     ?? throw new InvalidOperationException($"Data key for workspace {workspaceId} could not be registered.");
        var result = stored.AsSpan().SequenceEqual(wrapped) ? key : this.Unwrap(workspaceId, stored);
        this.Remember(workspaceId, result);
        return result;
    }

    private static string CacheKey(Guid workspaceId) => $"secret-key:{workspaceId}";

    private void Remember(Guid workspaceId, byte[] key)
    {
        if (this.keyCacheTtl > TimeSpan.Zero)
        {
            this.cache.Set(CacheKey(workspaceId), key, this.keyCacheTtl);
        }
    }

    private byte[] Unwrap(Guid workspaceId, byte[] wrapped)
    {
        if (wrapped.Length != WrappedKeySize)
        {
            throw new CryptographicException($"Stored data key for workspace {workspaceId} is malformed.");
        }

        foreach (var masterKey in this.unwrapKeys)
        {
            try
            {
                return SecretProtector.Open(masterKey, wrapped);
            }
            catch (AuthenticationTagMismatchException)
            {
                // Try the next (retired) master key.
            }
        }

        throw new CryptographicException($"No master key can unwrap the data key for workspace {workspaceId}.");
    }

    private static byte[] DecodeMasterKey(string value, string description)
    {
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(value.Trim());
        }
        catch (FormatException)
        {
            throw new InvalidOperationException($"Secret protection {description} is not valid Base64.");
        }

        if (bytes.Length != KeySize)
        {
            throw new InvalidOperationException(
                $"Secret protection {description} must be {KeySize} bytes (256 bits) encoded as Base64; got {bytes.Length} bytes.");
        }

        return bytes;
    }
}
