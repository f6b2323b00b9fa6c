/*
 * Signals an option problem that ExecuteAsync reports as a validation-error exit code.
 */
using System;

namespace WelsaTo.Cli.Services;

public sealed class AgentMemoryTelemetryCliValidationException : Exception
{
    public AgentMemoryTelemetryCliValidationException(string message)
        : base(message)
    {
    }
}
