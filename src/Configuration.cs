/*
 * Sets up the CLI's generic host: it stacks the configuration sources, fills in an API base URL
 * only when none is set, turns on single-line UTC console logging and registers the command
 * services. CreateHostBuilder fixes the order. All configuration sources come first, so
 * EnsureDefaultApiBaseUrl sees every one of them before it decides. ConfigureServices runs after
 * that and gets the finished configuration. ConfigureServices is public and takes any
 * IServiceCollection and IConfiguration, so it can also be called without building a host.
 */
using System.Collections;
using WelsaTo.Core.Extensions;
using WelsaTo.Core.Options;
using WelsaTo.Core.Streaming;
using WelsaTo.Core.Notifications;
using WelsaTo.Core.Rbac;
using WelsaTo.Agents.Services;
using WelsaTo.Cli.Agents;
using WelsaTo.Cli.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli;

public static class Configuration
{
    /// <summary>
    /// Returns the builder without building it, so the caller can still add sources or services
    /// before Build.
    /// </summary>
    public static HostApplicationBuilder CreateHostBuilder(string[] args)
    {
        // The default builder loads its own sources here, before any of the sources added below.
        var hostApplicationBuilder = Host.CreateApplicationBuilder(args);

        // Order matters: sources added later override earlier ones. Environment variables with the
        // WELSATO__ prefix therefore beat the saved profile, and both beat the sources the
        // default builder loads.
        hostApplicationBuilder.Configuration.AddCliProfile();
        // The prefix is stripped from the key, so WELSATO__API__BASE_URL is read as
        // API__BASE_URL.
        hostApplicationBuilder.Configuration.AddEnvironmentVariables(prefix: "WELSATO__");
        // That provider maps "__" to ":", so the literal keys are added here as well.
        // The keys ignore case and the last value wins, as in the provider above.
        hostApplicationBuilder.Configuration.AddInMemoryCollection(Environment.GetEnvironmentVariables()
            .Cast<DictionaryEntry>()
            .Where(e => ((string)e.Key).StartsWith("WELSATO__", StringComparison.OrdinalIgnoreCase))
            .GroupBy(e => ((string)e.Key)[9..], StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (string?)g.Last().Value));
        EnsureDefaultApiBaseUrl(hostApplicationBuilder.Configuration);

        // Adds the simple console formatter on top of the default builder's logging providers.
        hostApplicationBuilder.Logging.AddSimpleConsole(options =>
        {
            // Keeps each log entry on one line.
            options.SingleLine = true;
            // The trailing Z is literal text in the format. It is correct only because
            // UseUtcTimestamp below makes the time UTC. The final space separates the stamp from
            // the message.
            options.TimestampFormat = "yyyy-MM-ddTHH:mm:ss.fffZ ";
            options.UseUtcTimestamp = true;
        });

        // Runs after EnsureDefaultApiBaseUrl, so any added base URL is already part of the
        // configuration that services receive.
        ConfigureServices(hostApplicationBuilder.Services, hostApplicationBuilder.Configuration);

        return hostApplicationBuilder;
    }

    public static void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // Registered under IConfiguration, the parameter's static type, so handlers can read keys
        // such as API__BASE_URL from it.
        services.AddSingleton(configuration);
        services.AddSingleton<StatusQueryFormatter>();
        services.AddSingleton<StatusCommandParser>();

        // Each AddHttpClient call registers a typed client whose HttpClient comes from
        // IHttpClientFactory. The singleton handlers registered alongside these clients take them
        // through their constructors.
        services.AddHttpClient<IStatusQueryApiClient, StatusQueryApiClient>();

        services.AddSingleton<StatusQueryCommandHandler>();
        services.AddSingleton<IntegrationIncidentsFormatter>();
        services.AddHttpClient<IIntegrationIncidentsApiClient, IntegrationIncidentsApiClient>();
        services.AddSingleton<IntegrationIncidentsCommandHandler>();
        services.AddHttpClient<IWorkItemTransitionsApiClient, WorkItemTransitionsApiClient>();
        services.AddSingleton<WorkItemTransitionsCommandHandler>();

        services.AddSingleton<NotificationRoutingFormatter>();
        services.AddSingleton<NotificationRoutingCommandParser>();
        services.AddHttpClient<INotificationRoutingApiClient, NotificationRoutingApiClient>();
        services.AddSingleton<NotificationRoutingCommandHandler>();

        services.AddSingleton<ReviewerCoachingFormatter>();
        services.AddSingleton<ReviewerCoachingCommandParser>();
        services.AddHttpClient<IReviewerCoachingApiClient, ReviewerCoachingApiClient>();
        services.AddSingleton<ReviewerCoachingCommandHandler>();

        services.AddSingleton<INotificationCatalog, NotificationCatalog>();
        services.AddSingleton<IStreamingEventCatalog, StreamingEventCatalog>();
        services.AddSingleton<StreamingAsyncApiDocumentBuilder>();
        services.AddSingleton<StreamingAsyncApiFormatter>();
        services.AddSingleton<StreamingAsyncApiCommandParser>();
        services.AddSingleton<StreamingAsyncApiCommandHandler>();
        services.AddSingleton<StreamingAsyncApiFileWriter>();
        services.AddSingleton<PackageManifestCommandHandler>();
        services.AddSingleton<PackageManifestFileWriter>();
        // One shared instance. Replacing this registration changes the clock for every service
        // that takes a TimeProvider.
        services.AddSingleton<TimeProvider>(TimeProvider.System);
        services.AddSingleton<AgentPerformanceFormatter>();
        services.AddSingleton<AgentPerformanceCommandParser>();
        services.AddHttpClient<IAgentPerformanceApiClient, AgentPerformanceApiClient>();
        services.AddSingleton<AgentPerformanceCommandHandler>();
        services.AddSingleton<AgentMemoryTelemetryCommandParser>();
        services.AddHttpClient<IAgentMemoryTelemetryApiClient, AgentMemoryTelemetryApiClient>();
        services.AddSingleton<AgentMemoryTelemetryCommandHandler>();

        // The factory runs once, on first resolution, and every later request gets that same
        // catalog.
        services.AddSingleton<RoleCatalog>(_ => RoleCatalog.CreateDefault());
        // Built by hand so that null is passed as the second constructor argument, while the
        // RoleCatalog singleton above is still shared.
        services.AddSingleton<WorkspaceAccessTokenFactory>(sp => new WorkspaceAccessTokenFactory(sp.GetRequiredService<RoleCatalog>(), null));
        services.AddSingleton<WorkspaceAccessTokenProvider>();

        services.AddSingleton<TaskHeartbeatCommandParser>();
        services.AddHttpClient<ITaskHeartbeatApiClient, TaskHeartbeatApiClient>();
        services.AddHttpClient<ITaskRoutingApiClient, TaskRoutingApiClient>();
        services.AddSingleton<TaskHeartbeatCommandHandler>();
        services.AddSingleton<TaskHeartbeatFormatter>();
        services.AddSingleton<EnsembleInvocationCommandParser>();
        services.AddHttpClient<IEnsembleInvocationApiClient, EnsembleInvocationApiClient>();
        services.AddSingleton<EnsembleInvocationCommandHandler>();
        services.AddSingleton<EnsembleInvocationFormatter>();
        services.AddSingleton<ClarifierFormatter>();
        services.AddSingleton<ClarifierCommandParser>();
        services.AddHttpClient<IAgentClarifierApiClient, AgentClarifierApiClient>();
        services.AddSingleton<ClarifierCommandHandler>();
        services.AddHttpClient<IOutcomeLearningApiClient, OutcomeLearningApiClient>();
        services.AddSingleton<OutcomeLearningCommandHandler>();

        services.AddSingleton<MarketplaceReviewCommandParser>();
        services.AddHttpClient<IMarketplaceReviewApiClient, MarketplaceReviewApiClient>();
        services.AddSingleton<MarketplaceReviewCommandHandler>();

        services.AddHttpClient<IMarketplaceListingExecutionApiClient, MarketplaceListingExecutionApiClient>();
        services.AddSingleton<MarketplaceListingExecutionCommandHandler>();
        services.AddSingleton<MarketplaceListingExecutionFormatter>();

        services.AddSingleton<TemplateLifecycleFormatter>();
        services.AddSingleton<TemplateLifecycleCommandParser>();
        services.AddHttpClient<ITemplateLifecycleApiClient, TemplateLifecycleApiClient>();
        services.AddSingleton<TemplateLifecycleCommandHandler>();
        services.AddSingleton<TemplateDashboardFormatter>();
        services.AddSingleton<TemplateDashboardCommandParser>();
        services.AddHttpClient<ITemplateDashboardApiClient, TemplateDashboardApiClient>();
        services.AddSingleton<TemplateDashboardCommandHandler>();

        services.AddSingleton<ConversationFormatter>();
        services.AddSingleton<ConversationCommandParser>();
        services.AddHttpClient<IConversationApiClient, ConversationApiClient>();
        services.AddSingleton<ConversationCommandHandler>();

        services.AddSingleton<McpAgentsFormatter>();
        services.AddSingleton<McpAgentsCommandParser>();
        services.AddHttpClient<IMcpAgentsApiClient, McpAgentsApiClient>();
        services.AddSingleton<McpAgentsCommandHandler>();

        services.AddSingleton<AgentInitCommandParser>();
        services.AddSingleton<AgentInitCommandHandler>();
        services.AddSingleton<AgentInitFormatter>();

        services.AddSingleton<AgentHarnessCommandParser>();
        services.AddSingleton<AgentHarnessCommandHandler>();
        services.AddSingleton<AgentHarnessFormatter>();
        services.AddSingleton<AgentHarnessScenarioLoader>();

        services.AddSingleton<FeedbackCommandParser>();
        services.AddHttpClient<IFeedbackApiClient, FeedbackApiClient>();
        services.AddSingleton<FeedbackCommandHandler>();

        services.AddSingleton<DeploymentProfileSchemaProvider>();
        services.AddSingleton<DeploymentProfileValidationCommandHandler>();
        services.AddSingleton<DoctorFormatter>();
        services.AddSingleton<DoctorCommandParser>();
        services.AddHttpClient<IWorkspaceDoctorApiClient, WorkspaceDoctorApiClient>();
        services.AddSingleton<DoctorCommandHandler>();

        services.AddSingleton<SecretStorageFormatter>();
        services.AddSingleton<SecretStorageCommandParser>();
        services.AddSingleton<SecretStorageCommandHandler>();

        services.AddSingleton<AuthFormatter>();
        services.AddSingleton<AuthCommandParser>();
        services.AddSingleton<CliProfileStore>();
        services.AddHttpClient<IAuthContextApiClient, AuthContextApiClient>();
        services.AddSingleton<AuthCommandHandler>();

        services.AddSingleton<IAgentRegistry, AgentRegistry>();
        // CliAgent is the only IAgent implementation registered in this method.
        services.AddSingleton<IAgent, CliAgent>();
    }

    /// <summary>
    /// Takes ConfigurationManager rather than IConfiguration because it must both read the merged
    /// values and add a new source to them.
    /// </summary>
    private static void EnsureDefaultApiBaseUrl(ConfigurationManager configuration)
    {
        // An explicit value from any source wins, and a blank or whitespace value counts as unset.
        if (!string.IsNullOrWhiteSpace(configuration["API__BASE_URL"]))
        {
            return;
        }

        // The result is null when ToUri gives no URI, or when the configured value is blank.
        var apiBaseUrl = ResolveApiBaseUrl(configuration);
        if (string.IsNullOrWhiteSpace(apiBaseUrl))
        {
            // With nothing resolved, the key stays absent and nothing is added.
            return;
        }

        // A source added to a ConfigurationManager is visible to reads at once. Because it is the
        // last source, its value cannot be overridden by the sources added above, and it is only
        // added when none of them set the key.
        configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["API__BASE_URL"] = apiBaseUrl
        });
    }

    /// <summary>
    /// Resolution order: an explicit WelsaTo__Api__BaseUrl, trimmed; otherwise the WelsaTo
    /// section's ApiDomainName; otherwise the default ApiDomainName of a fresh WelsaToOptions.
    /// A blank or whitespace value at any step falls through to the next.
    /// </summary>
    private static string? ResolveApiBaseUrl(IConfiguration configuration)
    {
        // This is a literal key, matched case-insensitively. The environment provider maps "__" to
        // ":", so this key is met through the in-memory copy. For example,
        // WELSATO__WelsaTo__Api__BaseUrl becomes WelsaTo__Api__BaseUrl.
        var configured = configuration["WelsaTo__Api__BaseUrl"];
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // Only trimmed, not parsed. A value given here skips the ToUri conversion that the
            // domain-name path goes through.
            return configured.Trim();
        }

        // Get returns null when the WelsaTo section is absent, so options is null-checked
        // before its domain name is read.
        var options = configuration.GetSection("WelsaTo").Get<WelsaToOptions>();
        // In the true branch options cannot be null, because IsNullOrWhiteSpace returned false for
        // options?.ApiDomainName. The default from a new WelsaToOptions is used without trimming.
        var domainName = !string.IsNullOrWhiteSpace(options?.ApiDomainName)
            ? options.ApiDomainName.Trim()
            : new WelsaToOptions().ApiDomainName;

        // The domain name is turned into an https URI and stored as its string form. A null from
        // ToUri passes through as null.
        return domainName.ToUri(Uri.UriSchemeHttps)?.ToString();
    }
}
