using WelsaTo.Agents.Services;

namespace WelsaTo.Cli.Agents;

/// <summary>
/// The command-line program as an agent of the platform.
/// </summary>
public sealed class CliAgent : IAgent
{
}
