/*
 * Pairs an exported incident file's name with its text content.
 */
namespace WelsaTo.Cli.Models;

public sealed record IntegrationIncidentExportResult(string FileName, string Content);
