namespace WelsaTo.Core.Models;

/// <summary>
/// A unit of work sent to the task routing endpoint.
/// </summary>
public sealed class WorkItem
{
}

/// <summary>
/// The routing endpoint's answer for a work item.
/// </summary>
public sealed class TaskResult
{
}
