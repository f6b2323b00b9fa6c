/*
 * Empty agent and registry contracts, plus a registry class with no members.
 */
namespace WelsaTo.Agents.Services;

public interface IAgent
{
}

public interface IAgentRegistry
{
}

public sealed class AgentRegistry : IAgentRegistry
{
}
