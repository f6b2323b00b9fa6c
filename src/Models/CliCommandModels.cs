/*
 * Enum choices for the CLI's subcommands, mostly paired per feature: one enum names a subcommand's
 * actions, the other the formats its result can be rendered in. Some features have only one half
 * of the pair. Because the first member of a C# enum is its zero value, the order of members sets
 * what an unset field or default(...) reads as.
 */
namespace WelsaTo.Cli.Models;

public enum EnsembleInvocationOutputFormat
{
    Table,
    Json,
}

public enum WorkItemTransitionsCommand
{
    List,
    Apply,
}

public enum ConversationCommand
{
    Start,
    List,
    Show,
    Transcript,
    Send,
    Redact,
    Export,
}

public enum ConversationOutputFormat
{
    Table,
    Json,
}

public enum StatusQueryOutputFormat
{
    Table,
    Json,
}

public enum NotificationRoutingCommand
{
    Export,
    Apply,
}

/// <summary>
/// Json comes first here, so the zero value and default is Json, unlike most format enums in this
/// file, where it is Table.
/// </summary>
public enum NotificationRoutingOutputFormat
{
    Json,
    Table,
}

public enum TaskHeartbeatOutputFormat
{
    Table,
    Json,
}

public enum MarketplaceReviewCommand
{
    List,
    Get,
    Approve,
    RequestChanges,
    Reject,
}

public enum MarketplaceListingExecutionCommand
{
    Update,
}

public enum DoctorCommand
{
    Run,
}

public enum DoctorOutputFormat
{
    Table,
    Json,
}

public enum MarketplaceReviewOutputFormat
{
    Table,
    Json,
}

public enum AgentPerformanceCommand
{
    Export,
}

public enum AgentPerformanceOutputFormat
{
    Table,
    Json,
    Csv,
}

/// <summary>
/// None is the zero value, so a field left unset reads as None rather than Export.
/// </summary>
public enum ReviewerCoachingCommand { None, Export }
public enum ReviewerCoachingOutputFormat { Text, Json }

public enum TemplateLifecycleCommand { Show, Approve, Reject }
public enum TemplateLifecycleOutputFormat { Table, Json }

public enum OutcomeLearningCommand { List, Approve, Reject, Expire }
public enum OutcomeLearningOutputFormat { Table, Json }

public enum AgentMemoryTelemetryCommand { Telemetry, Records }
public enum AgentMemoryTelemetryOutputFormat { Table, Json }

public enum TemplateDashboardCommand { Export }
public enum TemplateDashboardOutputFormat { Table, Json, Csv }

public enum AuthCommand { Login, Profiles, Use, Current }
public enum AuthOutputFormat { Table, Json }

public enum IntegrationIncidentsCommand { Summary, Export }
/// <summary>
/// As with notification routing, Json is the zero value and default for this format.
/// </summary>
public enum IntegrationIncidentsOutputFormat { Json, Table }

/// <summary>
/// None is listed first, so an unset command defaults to None instead of running Validate or
/// Backfill.
/// </summary>
public enum SecretStorageCommand { None, Validate, Backfill }
public enum SecretStorageOutputFormat { Table, Json }

public enum ClarifierCommand { Get, Start, Respond, Resolve }
public enum ClarifierOutputFormat { Table, Json }

public enum McpAgentsCommand { List }
public enum McpAgentsOutputFormat { Table, Json }

/// <summary>
/// There is no Table option here, and the default is Json.
/// </summary>
public enum PackageManifestOutputFormat { Json, Yaml }

public enum StreamingAsyncApiOutputFormat { Json, Yaml }
