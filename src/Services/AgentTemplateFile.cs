namespace WelsaTo.Cli.Services;

/// <summary>
/// Represents a single template file to be written during scaffolding.
/// </summary>
public sealed record AgentTemplateFile(string RelativePath, string Content);
