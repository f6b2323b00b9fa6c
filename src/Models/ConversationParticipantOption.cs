using System;
using WelsaTo.Core.Conversations;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents a participant entry supplied to conversation creation.
/// </summary>
public sealed class ConversationParticipantOption
{
    /// <summary>
    /// Not nullable, so an unset identifier reads as Guid.Empty rather than null.
    /// </summary>
    public Guid ParticipantId { get; set; }

    public ConversationParticipantRole Role { get; set; }

    public string? DisplayName { get; set; }
}
