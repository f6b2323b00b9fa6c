/*
 * Holds the endpoint, access token, project key and work item id for one transitions API call.
 */
namespace WelsaTo.Cli.Models;

public sealed record WorkItemTransitionsApiContext
{
    public required Uri ApiBaseUri { get; init; }

    public required string AccessToken { get; init; }

    public required string ProjectKey { get; init; }

    public required string WorkItemId { get; init; }
}
