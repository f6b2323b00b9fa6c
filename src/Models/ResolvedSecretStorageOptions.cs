/*
 * Init-only record of settings for a secret storage command; being a record, two instances compare
 * equal when all their values match. Unset fields keep defaults, such as an empty connection
 * string, zero page size and zero cache lifetime.
 */
using System;
using System.Collections.Generic;

namespace WelsaTo.Cli.Models;

public sealed record ResolvedSecretStorageOptions
{
    public SecretStorageCommand Command { get; init; }

    public string ConnectionString { get; init; } = string.Empty;

    public string MasterKey { get; init; }

    /// <summary>
    /// An empty array by default, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> RetiredMasterKeys { get; init; } = Array.Empty<string>();

    public int PageSize { get; init; }

    public TimeSpan KeyCacheTtl { get; init; }

    public bool RequireFipsCompliance { get; init; }

    public SecretStorageOutputFormat OutputFormat { get; init; }
}
