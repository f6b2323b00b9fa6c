namespace WelsaTo.Core.Enums;

/// <summary>
/// The external project systems an integration can talk to.
/// </summary>
public enum ProjectSystemType
{
    Jira,
    AzureDevOps
}
