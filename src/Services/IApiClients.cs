/*
 * Asynchronous client contracts, one interface per feature area. Every method takes a
 * CancellationToken as its last parameter. Most methods take a feature-specific context object
 * first, then an optional request, payload or identifier. A few, such as status query, auth
 * context, memory telemetry and feedback, take a single request object instead. Results come back
 * as DTOs, or as IReadOnlyList collections that callers can read but not add to. No state is
 * shared between the interfaces.
 */
namespace WelsaTo.Cli.Services;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelsaTo.Agents.Models;
using WelsaTo.Cli.Models;
using WelsaTo.Core.Conversations;
using WelsaTo.Core.Ensembles;
using WelsaTo.Core.Models;
using WelsaTo.Core.Notifications;
using WelsaTo.Core.StatusQueries;
using WelsaTo.Tasks.ContextSync;

public interface ITaskRoutingApiClient
{
    /// <summary>
    /// Routes a single work item within the given context and returns the routing outcome as a
    /// TaskResult.
    /// </summary>
    Task<TaskResult> RouteAsync(TaskRoutingApiContext context, WorkItem workItem, CancellationToken ct);
}

public interface IAuthContextApiClient
{
    Task<AuthContextDto> GetAsync(AuthContextApiRequest request, CancellationToken ct);
}

public interface IEnsembleInvocationApiClient
{
    Task<AgentEnsembleInvocationResult> InvokeAsync(EnsembleInvocationApiContext context, AgentEnsembleInvocationRequest request, CancellationToken ct);
}

public interface IWorkItemTransitionsApiClient
{
    /// <summary>
    /// Listing needs only the context, so the work item whose transitions are listed can only be
    /// identified through it.
    /// </summary>
    Task<IReadOnlyList<WorkItemTransitionDto>> ListTransitionsAsync(WorkItemTransitionsApiContext context, CancellationToken ct);

    /// <summary>
    /// Applying a transition returns a response DTO rather than the refreshed list, so a caller
    /// wanting the new set has to list again.
    /// </summary>
    Task<WorkItemTransitionApplyResponseDto> ApplyTransitionAsync(WorkItemTransitionsApiContext context, WorkItemTransitionApplyRequest request, CancellationToken ct);
}

public interface IConversationApiClient
{
    Task<ConversationThreadDto> StartAsync(ConversationApiContext context, StartConversationRequestDto request, CancellationToken ct);

    Task<IReadOnlyList<ConversationThreadDto>> ListThreadsAsync(ConversationApiContext context, ConversationThreadListOptions options, CancellationToken ct);

    /// <summary>
    /// Neither this method nor GetTranscriptAsync takes a thread id, so the thread has to be
    /// identified by the context.
    /// </summary>
    Task<ConversationThreadDto> GetThreadAsync(ConversationApiContext context, CancellationToken ct);

    Task<IReadOnlyList<ConversationMessageDto>> GetTranscriptAsync(ConversationApiContext context, CancellationToken ct);

    Task<ConversationMessageDto> AppendMessageAsync(ConversationApiContext context, AppendConversationMessageRequestDto request, CancellationToken ct);

    /// <summary>
    /// The message is named by its own Guid, while the thread it belongs to still comes from the
    /// context.
    /// </summary>
    Task<ConversationMessageDto> RedactMessageAsync(ConversationApiContext context, Guid messageId, RedactConversationMessageRequestDto request, CancellationToken ct);

    /// <summary>
    /// Export returns a CLI-specific DTO rather than the ConversationMessageDto list that
    /// GetTranscriptAsync returns.
    /// </summary>
    Task<ConversationTranscriptExportCliDto> ExportTranscriptAsync(ConversationApiContext context, CancellationToken ct);
}

public interface IStatusQueryApiClient
{
    Task<StatusQueryResponseDto> ExecuteAsync(StatusQueryApiRequest request, CancellationToken ct);
}

public interface INotificationRoutingApiClient
{
    Task<NotificationRoutingRuleSet> GetRuleSetAsync(NotificationRoutingApiContext context, CancellationToken ct);

    /// <summary>
    /// Returns a bare Task, so a save signals success only by finishing without error; no stored
    /// copy of the rule set comes back.
    /// </summary>
    Task SaveRuleSetAsync(NotificationRoutingApiContext context, NotificationRoutingRuleSet ruleSet, CancellationToken ct);
}

public interface ITaskHeartbeatApiClient
{
    Task<TaskContextHeartbeatSnapshot> TriggerAsync(TaskHeartbeatApiContext context, TaskContextHeartbeatTriggerRequest request, CancellationToken ct);
}

public interface IWorkspaceDoctorApiClient
{
    Task<WorkspaceDoctorResultCliDto> RunAsync(WorkspaceDoctorApiContext context, CancellationToken ct);
}

public interface IMarketplaceReviewApiClient
{
    /// <summary>
    /// The status filter is a nullable string, not an enum, so its accepted values aren't checked
    /// at compile time.
    /// </summary>
    Task<IReadOnlyList<MarketplaceListingReviewCliDto>> ListAsync(MarketplaceReviewApiContext context, string? status, CancellationToken ct);

    Task<MarketplaceListingReviewCliDto> GetAsync(MarketplaceReviewApiContext context, Guid reviewId, CancellationToken ct);

    /// <summary>
    /// Approve, RequestChanges and Reject share one payload type and all return the review DTO
    /// after the decision.
    /// </summary>
    Task<MarketplaceListingReviewCliDto> ApproveAsync(MarketplaceReviewApiContext context, Guid reviewId, MarketplaceReviewDecisionPayload payload, CancellationToken ct);

    Task<MarketplaceListingReviewCliDto> RequestChangesAsync(MarketplaceReviewApiContext context, Guid reviewId, MarketplaceReviewDecisionPayload payload, CancellationToken ct);

    Task<MarketplaceListingReviewCliDto> RejectAsync(MarketplaceReviewApiContext context, Guid reviewId, MarketplaceReviewDecisionPayload payload, CancellationToken ct);
}

public interface IMarketplaceListingExecutionApiClient
{
    Task<MarketplaceListingExecutionCliDto> UpdateExecutionAsync(MarketplaceListingExecutionApiContext context, MarketplaceListingExecutionCliRequest payload, CancellationToken ct);
}

public interface IAgentPerformanceApiClient
{
    /// <summary>
    /// Both methods accept the same two optional filters; this one returns parsed snapshots, while
    /// DownloadExportAsync returns an export result.
    /// </summary>
    Task<IReadOnlyList<AgentPerformanceSnapshotCliDto>> GetSnapshotsAsync(AgentPerformanceApiContext context, string? agent, string? taskType, CancellationToken ct);

    Task<AgentPerformanceExportResult> DownloadExportAsync(AgentPerformanceApiContext context, string? agent, string? taskType, CancellationToken ct);
}

public interface IIntegrationIncidentsApiClient
{
    /// <summary>
    /// The summary and the export take the same filter type, so one filter can drive both.
    /// </summary>
    Task<IntegrationIncidentSummaryCliDto> GetSummaryAsync(IntegrationIncidentsApiContext context, IntegrationIncidentsFilter filter, CancellationToken ct);

    Task<IntegrationIncidentExportResult> DownloadExportAsync(IntegrationIncidentsApiContext context, IntegrationIncidentsFilter filter, CancellationToken ct);
}

public interface IReviewerCoachingApiClient
{
    /// <summary>
    /// Takes already resolved options rather than raw command input.
    /// </summary>
    Task<ReviewerCoachingExportResult> DownloadExportAsync(ReviewerCoachingApiContext context, ResolvedReviewerCoachingOptions options, CancellationToken ct);
}

public interface ITemplateLifecycleApiClient
{
    /// <summary>
    /// Fetching the timeline needs only the context, while a decision names its promotion by Guid.
    /// </summary>
    Task<TemplateLifecycleTimelineDto> GetTimelineAsync(TemplateLifecycleApiContext context, CancellationToken ct);
    Task<TemplateLifecyclePromotionDto> ApproveAsync(TemplateLifecycleApiContext context, Guid promotionId, TemplateLifecyclePromotionDecision decision, CancellationToken ct);
    Task<TemplateLifecyclePromotionDto> RejectAsync(TemplateLifecycleApiContext context, Guid promotionId, TemplateLifecyclePromotionDecision decision, CancellationToken ct);
}

public interface IOutcomeLearningApiClient
{
    Task<IReadOnlyList<OutcomeLearningProposalCliDto>> ListAsync(OutcomeLearningApiContext context, string? status, CancellationToken ct);
    /// <summary>
    /// Approve, Reject and Expire share one payload type and each returns the proposal DTO after it
    /// changes.
    /// </summary>
    Task<OutcomeLearningProposalCliDto> ApproveAsync(OutcomeLearningApiContext context, Guid proposalId, OutcomeLearningProposalDecisionPayload payload, CancellationToken ct);
    Task<OutcomeLearningProposalCliDto> RejectAsync(OutcomeLearningApiContext context, Guid proposalId, OutcomeLearningProposalDecisionPayload payload, CancellationToken ct);
    Task<OutcomeLearningProposalCliDto> ExpireAsync(OutcomeLearningApiContext context, Guid proposalId, OutcomeLearningProposalDecisionPayload payload, CancellationToken ct);
}

public interface IAgentMemoryTelemetryApiClient
{
    /// <summary>
    /// Both calls take a single request object instead of a context plus arguments.
    /// </summary>
    Task<AgentMemoryTelemetryResponseDto> GetAsync(AgentMemoryTelemetryApiRequest request, CancellationToken ct);
    Task<IReadOnlyList<AgentMemoryRecordDto>> ListAsync(AgentMemoryRecordsApiRequest request, CancellationToken ct);
}

public interface ITemplateDashboardApiClient
{
    Task<TemplateDashboardDto> GetDashboardAsync(TemplateDashboardApiContext context, CancellationToken ct);
}

public interface IFeedbackApiClient
{
    /// <summary>
    /// Returns a bare Task, so submitting feedback yields no server result to show.
    /// </summary>
    Task SubmitAsync(FeedbackApiRequest request, CancellationToken ct);
}

public interface IAgentClarifierApiClient
{
    /// <summary>
    /// Every clarifier step, reads included, returns the full ClarifierStateDto, so a caller can
    /// render the state after any call.
    /// </summary>
    Task<ClarifierStateDto> GetAsync(ClarifierApiContext context, CancellationToken ct);
    Task<ClarifierStateDto> StartAsync(ClarifierApiContext context, ClarifierStartPayload payload, CancellationToken ct);
    Task<ClarifierStateDto> RespondAsync(ClarifierApiContext context, ClarifierResponsePayload payload, CancellationToken ct);
    Task<ClarifierStateDto> ResolveAsync(ClarifierApiContext context, ClarifierResolutionPayload payload, CancellationToken ct);
}

public interface IMcpAgentsApiClient
{
    /// <summary>
    /// There are four lookups: unfiltered, by capability, by repository type, and by both. Every
    /// filter parameter is a non-nullable string, so the caller picks an overload rather than
    /// passing null.
    /// </summary>
    Task<IReadOnlyList<OpenMcpAgentDescriptor>> GetAllAsync(McpAgentsApiContext context, CancellationToken ct);
    Task<IReadOnlyList<OpenMcpAgentDescriptor>> GetByCapabilityAsync(McpAgentsApiContext context, string capability, CancellationToken ct);
    Task<IReadOnlyList<OpenMcpAgentDescriptor>> GetByRepositoryAsync(McpAgentsApiContext context, string repositoryType, CancellationToken ct);
    Task<IReadOnlyList<OpenMcpAgentDescriptor>> GetByCapabilityAndRepositoryAsync(McpAgentsApiContext context, string capability, string repositoryType, CancellationToken ct);
}
