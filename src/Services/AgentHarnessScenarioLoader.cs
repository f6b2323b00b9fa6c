/*
 * Holds a fixed, case-insensitive catalog of agent harness scenarios and returns one by name. Each
 * scenario bundles JSON text for a task payload, shared context documents, scoring metadata, a
 * response template and a manifest template. It also carries extra named files: a README and a
 * TypeScript telemetry snippet. The catalog is built once when the type initializes. GetScenario
 * and LoadScenario both go through ResolveScenario, which turns a blank or unknown name into an
 * AgentCliValidationException whose message lists the registered names.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

public sealed class AgentHarnessScenarioLoader
{
    /// <summary>
    /// Copies the keys into a new array on each read, so callers get a snapshot rather than a view
    /// of the catalog. The order is the dictionary's own, which is why ResolveScenario sorts the
    /// names before listing them.
    /// </summary>
    public static IReadOnlyCollection<string> ScenarioNames => Scenarios.Keys.ToArray();

    public static AgentHarnessScenario GetScenario(string name)
    {
        return ResolveScenario(name);
    }

    /// <summary>
    /// Gives the same result as GetScenario, since both reach ResolveScenario, so validation and
    /// error text are identical for either entry point.
    /// </summary>
    public static AgentHarnessScenario LoadScenario(string name)
    {
        return GetScenario(name);
    }

    private static AgentHarnessScenario ResolveScenario(string name)
    {
        // A blank name is rejected here, before the lookup, so a null never reaches TryGetValue
        // and the caller sees the CLI-style message rather than an argument exception.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new AgentCliValidationException("Scenario name is required. Use '--scenario <value>'.");
        }

        // Matching ignores case through the catalog's comparer, so 'Quickstart' and 'QUICKSTART'
        // both return the quickstart scenario.
        if (Scenarios.TryGetValue(name, out var scenario))
        {
            return scenario;
        }

        // Sorted case-insensitively so the listing is stable. With the single registered scenario,
        // the message ends with 'Available scenarios: quickstart.'.
        var available = string.Join(", ", ScenarioNames.OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
        throw new AgentCliValidationException(string.Format(CultureInfo.InvariantCulture,
            "Unknown scenario '{0}'. Available scenarios: {1}.", name, available));
    }

    /// <summary>
    /// The inner dictionary supplies the OrdinalIgnoreCase comparer. ConcurrentDictionary copies
    /// only its entries, not its comparer, so the comparer is passed to it as well. Scenario
    /// objects are built eagerly while the type initializes, so a failure
    /// in a builder surfaces as a type initialization error on first use.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, AgentHarnessScenario> Scenarios = new ConcurrentDictionary<string, AgentHarnessScenario>(new Dictionary<string, AgentHarnessScenario>(StringComparer.OrdinalIgnoreCase)
    {
        ["quickstart"] = CreateQuickstartScenario(),
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the one registered scenario. The JSON sections are raw string literals passed on as
    /// text and are not parsed here, so a malformed edit to them is not caught by this method.
    /// Additional file names use a case-insensitive comparer, so two names differing only by case
    /// would collide as the same key.
    /// </summary>
    private static AgentHarnessScenario CreateQuickstartScenario()
    {
        var supportingFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["README.md"] = BuildReadme(),
            ["telemetry-client.ts"] = "import { TelemetryClient } from '@welsatoai/agent-sdk';\n\nexport const telemetry = new TelemetryClient({\n  namespace: 'sample-checkout-agent',\n});",
        };

        // Name must equal the catalog key 'quickstart' so the scenario reports the same name it is
        // looked up by.
        return new AgentHarnessScenario(
            Name: "quickstart",
            Description: "Refactor TODO markers in the checkout flow using TypeScript agents.",
            TaskPayload: """
{
  "taskId": "00000000-0000-0000-0000-000000000101",
  "workspaceId": "00000000-0000-0000-0000-000000000201",
  "title": "Remove TODO comments from checkout flow",
  "summary": "Refactor checkout service to remove lingering TODO markers and tighten logging.",
  "agent": {
    "id": "sample-agent",
    "version": "0.1.0"
  },
  "files": [
    {
      "path": "src/checkout/service.ts",
      "kind": "code",
      "language": "typescript"
    },
    {
      "path": "src/checkout/logger.ts",
      "kind": "code",
      "language": "typescript"
    }
  ]
}
""",
            SharedContext: """
{
  "contextId": "9ff28a7a-c9ad-4c3a-b985-5a74c9e20001",
  "documents": [
    {
      "path": "src/checkout/service.ts",
      "content": "import { logCheckoutEvent } from './logger';\n\nexport function checkout(cart: Cart) {\n  // TODO: Validate payment provider configuration\n  logCheckoutEvent(cart.id, cart.total);\n  return {\n    status: 'ok',\n    total: cart.total\n  };\n}\n"
    },
    {
      "path": "src/checkout/logger.ts",
      "content": "export function logCheckoutEvent(cartId: string, amount: number) {\n  // TODO: Replace console log with structured telemetry\n  console.log(`[checkout] cart=${cartId} amount=${amount}`);\n}\n"
    }
  ]
}
""",
            ScoringMetadata: """
{
  "successCriteria": [
    "All TODO markers replaced with production-ready logic",
    "Checkout logger emits structured telemetry via the provided telemetry client",
    "Payment configuration validation is performed before logging events"
  ],
  "regressionChecks": [
    "Existing unit tests in src/checkout/__tests__/ pass",
    "No additional console.log statements remain"
  ],
  "reviewerPrompts": [
    "Verify telemetry client respects workspace correlation IDs",
    "Ensure new validation failures surface actionable error messages"
  ]
}
""",
            ResponseTemplate: """
{
  "summary": "Describe how the checkout service now validates payment providers and records telemetry.",
  "changes": [
    {
      "path": "src/checkout/service.ts",
      "description": "Validate payment provider configuration and wire structured telemetry"
    },
    {
      "path": "src/checkout/logger.ts",
      "description": "Replace console logging with telemetry client usage"
    }
  ],
  "tests": [
    {
      "command": "npm test -- checkout",
      "expectation": "All checkout-related unit tests pass"
    }
  ]
}
""",
            ManifestTemplate: """
{
  "$schema": "https://agent-platform.example/schemas/agent-manifest.schema.json",
  "name": "Sample Checkout Agent",
  "package": "sample-checkout-agent",
  "version": "0.1.0",
  "language": "typescript",
  "entryPoint": "dist/index.js",
  "capabilities": ["code-refactor", "code-review"],
  "permissions": [
    "workspaces:read",
    "tasks:write"
  ],
  "description": "Local harness quickstart manifest for removing TODO markers from checkout logic.",
  "links": {
    "repository": "https://github.com/example/sample-checkout-agent"
  }
}
""",
            AdditionalFiles: supportingFiles);
    }

    /// <summary>
    /// Assembles the scenario README line by line. AppendLine uses Environment.NewLine, so line
    /// endings follow the host platform, unlike the telemetry snippet, whose lines are joined with
    /// a fixed \n.
    /// </summary>
    private static string BuildReadme()
    {
        var builder = new StringBuilder();
        builder.AppendLine("# WelsaTo Agent Harness – Quickstart Scenario");
        builder.AppendLine();
        builder.AppendLine("This scenario reproduces a common refactor task so agents can be tested locally without calling WelsaTo services.");
        builder.AppendLine();
        builder.AppendLine("## Files");
        builder.AppendLine("- `task-payload.json` – Request metadata the agent receives during execution.");
        builder.AppendLine("- `shared-context.json` – Supporting documents normally retrieved from SharedContextStore.");
        builder.AppendLine("- `scoring-metadata.json` – Success criteria and regression checks used by reviewers.");
        builder.AppendLine("- `response-template.json` – Structure for agent responses when running locally.");
        builder.AppendLine("- `manifest.sample.json` – Example manifest fields used when registering the agent.");
        builder.AppendLine("- `telemetry-client.ts` – Minimal telemetry helper illustrating SDK usage.");
        builder.AppendLine();
        builder.AppendLine("## Next steps");
        builder.AppendLine("1. Install dependencies with `npm install` and build your agent.");
        builder.AppendLine("2. Run your agent against `task-payload.json`, reading documents from `shared-context.json`.");
        builder.AppendLine("3. Populate `response-template.json` with proposed changes and summaries.");
        builder.AppendLine("4. Compare results against `scoring-metadata.json` to confirm acceptance criteria.");
        builder.AppendLine();
        builder.AppendLine("When ready, update `manifest.sample.json` and register the agent using `welsato agents init` outputs.");
        return builder.ToString();
    }
}
