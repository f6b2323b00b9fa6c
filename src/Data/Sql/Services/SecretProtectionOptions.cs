namespace WelsaTo.Data.Sql.Services;

/// <summary>
/// Settings for secret protection, bound from the SecretProtection configuration section.
/// </summary>
public sealed class SecretProtectionOptions
{
    public bool Enabled { get; set; }

    /// <summary>
    /// Base64 of the current 32-byte master key; new data keys are wrapped under it.
    /// </summary>
    public string? MasterKey { get; set; }

    /// <summary>
    /// Base64 of earlier 32-byte master keys, tried in order after the current key when unwrapping.
    /// </summary>
    public string[] RetiredMasterKeys { get; set; } = [];

    /// <summary>
    /// How long an unwrapped data key stays cached; zero or less disables caching.
    /// </summary>
    public TimeSpan KeyCacheTtl { get; set; } = TimeSpan.FromMinutes(5);

    public bool RequireFipsCompliance { get; set; }
}
