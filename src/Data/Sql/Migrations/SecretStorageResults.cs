namespace WelsaTo.Data.Sql.Migrations;

/// <summary>
/// Counters for one table of secret values.
/// </summary>
public sealed record SecretStorageEntityValidationResult(
    int RecordsChecked,
    int SecretValuesChecked,
    int ProtectedValues,
    int PlaintextValues,
    int DecryptionFailures);

/// <summary>
/// Counters for one table of token hashes.
/// </summary>
public sealed record TokenHashValidationResult(
    int RecordsChecked,
    int TokensChecked,
    int InvalidTokens);

public sealed record SecretStorageValidationResult(
    SecretStorageEntityValidationResult Workspaces,
    SecretStorageEntityValidationResult Integrations,
    SecretStorageEntityValidationResult Settings,
    TokenHashValidationResult AccessTokens,
    TokenHashValidationResult Invites);

public sealed record SecretStorageBackfillResult(
    int WorkspacesUpdated,
    int IntegrationsUpdated,
    int SettingsUpdated,
    int AccessTokensUpdated,
    int InvitesUpdated);
