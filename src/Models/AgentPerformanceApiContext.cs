/*
 * Bundles the workspace id, API base address and access token into one immutable value.
 */
using System;

namespace WelsaTo.Cli.Models;

public sealed record AgentPerformanceApiContext(Guid WorkspaceId, Uri ApiBaseUri, string AccessToken);
