namespace WelsaTo.Core.Templates;

/// <summary>
/// Stage of a workspace template version.
/// </summary>
public enum WorkspaceTemplateLifecycleStage
{
    Draft,
    Approved
}

/// <summary>
/// State of a promotion request: pending, approved, or rejected.
/// </summary>
public enum WorkspaceTemplatePromotionState
{
    Pending,
    Approved,
    Rejected
}

/// <summary>
/// How one manifest entry differs between two template versions.
/// </summary>
public enum WorkspaceTemplateDiffKind
{
    Unchanged,
    Added,
    Removed,
    Modified
}
