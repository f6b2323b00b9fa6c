/*
 * Pairs an exported file name with its text content, keyed identically for both JSON serializers.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

public sealed record AgentPerformanceExportResult(
    [property: JsonProperty("fileName"), JsonPropertyName("fileName")] string FileName,
    [property: JsonProperty("content"), JsonPropertyName("content")] string Content);
