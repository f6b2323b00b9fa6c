/*
 * Renders secret-storage validation and backfill results as text, either as indented JSON of the
 * whole result object or as fixed-width tables. Each public Format method picks the output from
 * the format value. The table builders write a title, a header, a dash line whose runs match the
 * column widths, and one row per entity.
 */
using System.Text;
using System.Text.Json;
using WelsaTo.Cli.Models;
using WelsaTo.Data.Sql.Migrations;

namespace WelsaTo.Cli.Services;

public sealed class SecretStorageFormatter
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Only Json selects serialization; Table and any other enum value fall through to the table.
    /// </summary>
    public static string FormatValidation(SecretStorageValidationResult result, SecretStorageOutputFormat format)
    {
        return format switch
        {
            SecretStorageOutputFormat.Json => JsonSerializer.Serialize(result, JsonOptions),
            _ => FormatValidationTable(result)
        };
    }

    public static string FormatBackfill(SecretStorageBackfillResult result, SecretStorageOutputFormat format)
    {
        return format switch
        {
            SecretStorageOutputFormat.Json => JsonSerializer.Serialize(result, JsonOptions),
            _ => FormatBackfillTable(result)
        };
    }

    private static string FormatValidationTable(SecretStorageValidationResult result)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Secret storage validation summary");
        builder.AppendLine();
        builder.AppendLine("Entity         Records  Secrets  Protected  Plaintext  DecryptFailures");
        // Dash runs of 14, 8, 8, 10, 9 and 15 match the alignment widths in AppendEntityRow, so
        // changing one means changing the other.
        builder.AppendLine("-------------- -------- -------- ---------- --------- ---------------");
        AppendEntityRow(builder, "Workspaces", result.Workspaces);
        AppendEntityRow(builder, "Integrations", result.Integrations);
        AppendEntityRow(builder, "Settings", result.Settings);
        builder.AppendLine();
        builder.AppendLine("Token hash validation");
        builder.AppendLine("Entity        Records  Tokens  Invalid");
        // These runs of 13, 8, 7 and 7 pair with the widths in AppendTokenRow.
        builder.AppendLine("------------- -------- ------- -------");
        AppendTokenRow(builder, "AccessTokens", result.AccessTokens);
        AppendTokenRow(builder, "Invites", result.Invites);
        return builder.ToString();
    }

    private static string FormatBackfillTable(SecretStorageBackfillResult result)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Secret storage backfill summary");
        builder.AppendLine();
        builder.AppendLine("Entity        RecordsUpdated");
        builder.AppendLine("------------- --------------");
        // The label is left-aligned in 13 characters and the count right-aligned in 14, matching
        // the dash line above; a count of 42 gets 12 leading spaces.
        builder.AppendLine($"{"Workspaces",-13} {result.WorkspacesUpdated,14}");
        builder.AppendLine($"{"Integrations",-13} {result.IntegrationsUpdated,14}");
        builder.AppendLine($"{"Settings",-13} {result.SettingsUpdated,14}");
        builder.AppendLine($"{"AccessTokens",-13} {result.AccessTokensUpdated,14}");
        builder.AppendLine($"{"Invites",-13} {result.InvitesUpdated,14}");
        return builder.ToString();
    }

    private static void AppendEntityRow(StringBuilder builder, string label, SecretStorageEntityValidationResult result)
    {
        // Negative widths left-align the label and positive ones right-align the numbers. A value
        // wider than its field is not cut and pushes later columns right.
        builder.AppendLine(
            $"{label,-14} {result.RecordsChecked,8} {result.SecretValuesChecked,8} {result.ProtectedValues,10} {result.PlaintextValues,9} {result.DecryptionFailures,15}");
    }

    private static void AppendTokenRow(StringBuilder builder, string label, TokenHashValidationResult result)
    {
        builder.AppendLine($"{label,-13} {result.RecordsChecked,8} {result.TokensChecked,7} {result.InvalidTokens,7}");
    }
}
