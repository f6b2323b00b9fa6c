namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents exported reviewer-coaching content.
/// </summary>
/// <param name="FileName">
/// The suggested file name for the exported content.
/// </param>
/// <param name="Content">
/// The serialized export content.
/// </param>
public sealed record ReviewerCoachingExportResult(
    string FileName,
    string Content);
