/*
 * Entry point of the command-line tool. It forces UTF-8 console output, rewrites the raw arguments
 * through CliArgumentNormalizer.Normalize, builds a host from them and dispatches on the first
 * normalized token. Every command case follows the same pipeline. A static parser turns the whole
 * argument array into a result, and a failed parse prints its error and optional usage to standard
 * error and exits. A successful parse resolves a handler from a fresh dependency-injection scope
 * and awaits it, then writes formatted text to standard output or error lines to standard error.
 * The handler's ExitCode becomes the process exit code, apart from a few codes chosen here for
 * file-writing failures.
 */
using WelsaTo.Cli;
using WelsaTo.Cli.Models;
using WelsaTo.Cli.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// Top-level statements make the integer returned by RunAsync the process exit code. The cases
// below return 1 for argument errors, fixed codes for some file failures, and otherwise whatever
// code the handler reports.
return await RunAsync(args);

// Runs one command and returns its exit code. Nothing in this method catches exceptions, so a
// throw from the host, a parser, a handler or one of the InvalidOperationException guards ends the
// process instead of returning a code.
static async Task<int> RunAsync(string[] args)
{
    // UTF-8 without a byte-order mark is set before anything is written. This lets the box-drawing
    // banner and any non-ASCII text render, and keeps redirected output from starting with a BOM.
    Console.OutputEncoding = new System.Text.UTF8Encoding(false);

    // Normalization runs first so that the host and every parser see the same array. For example,
    // '-n demo agents init' becomes '--name demo agents init' and then 'agents init --name demo',
    // because options placed before the command are moved to the end. A '-t' followed by a GUID
    // becomes '--id'; any other value after '-t' becomes '--name'.
    var normalizedArgs = CliArgumentNormalizer.Normalize(args);
    // The host is built from the normalized arguments before any command check, so it also exists
    // on the usage and help paths. The using declaration disposes it, together with its root
    // service provider, when RunAsync returns.
    var hostBuilder = Configuration.CreateHostBuilder(normalizedArgs);
    using var host = hostBuilder.Build();

    // The banner is written only when standard output is a terminal, so redirected output holds
    // the command's output alone; it uses a 24-bit color escape and is reset at the end.
    if (!Console.IsOutputRedirected)
    {
        // The banner goes to standard output even when the command later fails. In a terminal it
        // therefore appears above error text that is written to standard error.
        Console.WriteLine("\u001B[38;2;139;69;19m     ▄\n   █ █ █      ██████╗ ██████╗ ███████╗███████╗███████╗███████╗██████╗ ██████╗ ███████╗ █████╗ ██╗  ██╗ █████╗ ██╗\n ████████╗   ██╔════╝██╔═══██╗██╔════╝██╔════╝██╔════╝██╔════╝██╔══██╗██╔══██╗██╔════╝██╔══██╗██║ ██╔╝██╔══██╗██║\n █▄▄▄▄▄▄█║   ██║     ██║   ██║█████╗  █████╗  █████╗  █████╗  ██████╔╝██████╔╝█████╗  ███████║█████╔╝ ███████║██║\n ████████║   ██║     ██║   ██║██╔══╝  ██╔══╝  ██╔══╝  ██╔══╝  ██╔══██╗██╔══██╗██╔══╝  ██╔══██║██╔═██╗ ██╔══██║██║\n ████████╝   ╚██████╗╚██████╔╝██║     ██║     ███████╗███████╗██████╔╝██║  ██║███████╗██║  ██║██║  ██╗██║  ██║██║\n              ╚═════╝ ╚═════╝ ╚═╝     ╚═╝     ╚══════╝╚══════╝╚═════╝ ╚═╝  ╚═╝╚══════╝╚═╝  ╚═╝╚═╝  ╚═╝╚═╝  ╚═╝╚═╝\u001B[0m");
    }

    // Normalize returns an empty array only when the original arguments were null or empty. Any
    // non-empty input keeps at least one token, so this branch means the tool was started with no
    // arguments at all.
    if (normalizedArgs.Length == 0)
    {
        Console.Error.WriteLine("No command provided.");
        // With no arguments, the usage list goes to standard error and the run exits 1. The same
        // text is repeated for the help path and for unknown commands, so a command added to the
        // switch needs a line in all three copies.
        Console.Error.WriteLine("Usage:\n  welsato agents init --name <name> [options]\n  welsato agents harness run [options]\n  welsato analytics agent-performance export [options]\n  welsato analytics agent-memory telemetry [options]\n  welsato status query \"<question>\" [options]\n  welsato feedback submit --task-id <guid> --agent <name> [options]\n  welsato clarifier <get|start|respond|resolve> [options]\n  welsato ensembles invoke --workspace-id <guid> --request-file <path> [options]\n  welsato streaming asyncapi export [options]\n  welsato outcome-learning proposals <list|approve|reject|expire> [options]\n  welsato marketplace reviews <list|get|approve|request-changes|reject> [options]\n  welsato conversations <start|list|show|transcript|export|send|redact> [options]\n  welsato incidents integration <summary|export> [options]\n  welsato workitems transitions <list|apply> [options]\n  welsato notifications routing export [options]\n  welsato notifications routing apply --file <path> [options]\n  welsato reviewer-coaching export [options]\n  welsato package manifest --version <version> --channel <channel> --output-file <path> --artifact runtime=<rid>;file=<path>;kind=<kind> [options]\n  welsato mcp agents list [options]\n  welsato marketplace listings execution update --tenant-id <guid> --listing-id <id> --containerized <true|false> [options]\n  welsato templates dashboard export [options]\n  welsato templates lifecycle <subcommand> [options]\n  welsato deploy validate-profile --profile <path>\n  welsato tasks heartbeat --task-id <guid> --agent-id <guid> [options]\n  welsato auth login --profile <name> --workspace-id <guid> --access-token <token> [options]\n  welsato auth profiles list [options]\n  welsato auth use --profile <name>\n  welsato auth current [options]\n  welsato doctor run [options]\n  welsato secret-storage <validate|backfill> [options]\n\nRun 'welsato <command> --help' for more information.");
        return 1;
    }

    // Only a list of exactly one token counts as a top-level help request. A lone '--help' or '-h'
    // survives normalization unchanged because no command token follows it. The bare word 'help'
    // is accepted only here; with more tokens, the first token is dispatched as a command instead.
    if (normalizedArgs.Length == 1 && 
        (string.Equals(normalizedArgs[0], "--help", StringComparison.OrdinalIgnoreCase) || 
         string.Equals(normalizedArgs[0], "-h", StringComparison.OrdinalIgnoreCase) ||
         string.Equals(normalizedArgs[0], "help", StringComparison.OrdinalIgnoreCase)))
    {
        // An explicit help request prints the usage to standard output and exits 0, unlike the
        // no-argument case, so the output can be piped or redirected like normal output.
        Console.Out.WriteLine("Usage:\n  welsato agents init --name <name> [options]\n  welsato agents harness run [options]\n  welsato analytics agent-performance export [options]\n  welsato analytics agent-memory telemetry [options]\n  welsato status query \"<question>\" [options]\n  welsato feedback submit --task-id <guid> --agent <name> [options]\n  welsato clarifier <get|start|respond|resolve> [options]\n  welsato ensembles invoke --workspace-id <guid> --request-file <path> [options]\n  welsato streaming asyncapi export [options]\n  welsato outcome-learning proposals <list|approve|reject|expire> [options]\n  welsato marketplace reviews <list|get|approve|request-changes|reject> [options]\n  welsato conversations <start|list|show|transcript|export|send|redact> [options]\n  welsato incidents integration <summary|export> [options]\n  welsato workitems transitions <list|apply> [options]\n  welsato notifications routing export [options]\n  welsato notifications routing apply --file <path> [options]\n  welsato reviewer-coaching export [options]\n  welsato package manifest --version <version> --channel <channel> --output-file <path> --artifact runtime=<rid>;file=<path>;kind=<kind> [options]\n  welsato mcp agents list [options]\n  welsato marketplace listings execution update --tenant-id <guid> --listing-id <id> --containerized <true|false> [options]\n  welsato templates dashboard export [options]\n  welsato templates lifecycle <subcommand> [options]\n  welsato deploy validate-profile --profile <path>\n  welsato tasks heartbeat --task-id <guid> --agent-id <guid> [options]\n  welsato auth login --profile <name> --workspace-id <guid> --access-token <token> [options]\n  welsato auth profiles list [options]\n  welsato auth use --profile <name>\n  welsato auth current [options]\n  welsato doctor run [options]\n  welsato secret-storage <validate|backfill> [options]\n\nRun 'welsato <command> --help' for more information.");
        return 0;
    }

    // After normalization the first token is the command, even when the user typed options before
    // it. Its original casing is kept for the unsupported-command message at the end.
    var command = normalizedArgs[0];
    // Lowering with the invariant culture makes command matching case-insensitive and independent
    // of the current locale, so 'Status' and 'STATUS' both reach the status case.
    var normalizedCommand = command.ToLowerInvariant();

    // Every case returns from inside its own braced block. Because of the braces, cases can reuse
    // local names such as scope, handler, options and result without clashing, and no case
    // continues into the next.
    switch (normalizedCommand)
    {
        // status: parses the query, runs the query handler and prints the formatted response.
        case "status":
            {
                // Parsers receive the whole normalized array with the command token included, so
                // each parser does its own checks on the subcommand and the options that follow.
                var queryResult = StatusCommandParser.Parse(normalizedArgs);
                if (!queryResult.IsSuccess)
                {
                    // ErrorMessage is printed only when it has visible text, so a usage-only
                    // failure does not write a blank line before the usage.
                    if (!string.IsNullOrWhiteSpace(queryResult.ErrorMessage))
                    {
                        Console.Error.WriteLine(queryResult.ErrorMessage);
                    }

                    if (queryResult.ShowUsage)
                    {
                        Console.Error.WriteLine(StatusCommandParser.GetUsage());
                    }

                    // A parse failure exits 0 only when usage was requested and there is no error
                    // message, as with a help flag. An error message, with or without usage, gives
                    // exit 1. Several later cases use this same rule.
                    return (queryResult.ShowUsage && string.IsNullOrWhiteSpace(queryResult.ErrorMessage)) ? 0 : 1;
                }

                // A new scope per command means that scoped services resolved below are disposed
                // when this block ends, which is after the output has been written.
                using var scope = host.Services.CreateScope();
                var handler = scope.ServiceProvider.GetRequiredService<StatusQueryCommandHandler>();
                // A successful parse must carry options. The throw turns a parser that breaks this
                // rule into an unhandled exception, instead of passing a null to the handler.
                var options = queryResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                // The token passed here can never be cancelled, so nothing in this method can stop
                // a running handler. ConfigureAwait(false) lets the continuation resume on any
                // thread, which has no effect on the output order here because each step is
                // awaited in turn.
                var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                // Output is printed only when the exit code is 0 and both the response and the
                // resolved options are present. If any of these is missing, the else branch writes
                // whatever error text exists, and the handler's exit code is returned unchanged.
                if (result is not null && result.ExitCode == 0 && 
                    result.Response is not null && result.ResolvedOptions is not null)
                {
                    // The formatter takes the handler's resolved options rather than the options
                    // parsed above, so the output settings come from what the handler returns.
                    var formatted = StatusQueryFormatter.Format(result.Response, result.ResolvedOptions);
                    Console.Out.WriteLine(formatted);
                }
                else
                {
                    // ErrorMessage and ErrorDetail are written as separate lines, each only when
                    // it has visible text. An empty detail therefore adds no blank line to
                    // standard error.
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        Console.Error.WriteLine(result.ErrorMessage);
                    }

                    if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                    {
                        Console.Error.WriteLine(result.ErrorDetail);
                    }
                }

                // The process exit code is whatever the handler reports, including a non-zero code
                // whose messages were both empty.
                return result.ExitCode;
            }
        // package: the handler builds a release manifest, the manifest is serialized here, and the
        // file writer puts it on disk.
        case "package":
            {
                // Parse failures follow the same exit rule as status: usage-only requests exit 0,
                // and anything with an error message exits 1.
                var packageResult = PackageManifestCommandParser.Parse(normalizedArgs);
                if (!packageResult.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(packageResult.ErrorMessage))
                    {
                        Console.Error.WriteLine(packageResult.ErrorMessage);
                    }

                    if (packageResult.ShowUsage)
                    {
                        Console.Error.WriteLine(PackageManifestCommandParser.GetUsage());
                    }

                    return (packageResult.ShowUsage && string.IsNullOrWhiteSpace(packageResult.ErrorMessage)) ? 0 : 1;
                }

                using var scope = host.Services.CreateScope();
                var handler = scope.ServiceProvider.GetRequiredService<PackageManifestCommandHandler>();
                // The writer is resolved from the same scope as the handler, so any scoped
                // dependencies they share are the same instances for this run.
                var writer = scope.ServiceProvider.GetRequiredService<PackageManifestFileWriter>();
                var options = packageResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                // The handler only produces the manifest and its resolved options. Serializing and
                // writing the file happen afterwards in this block, not inside the handler.
                var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                // A file is written whenever the manifest and the resolved options are both
                // present. The handler's exit code is not checked here, so these two values alone
                // decide whether writing is attempted.
                if (result.Manifest is not null && result.ResolvedOptions is not null)
                {
                    // Camel-case indented JSON (or, with --output yaml, the same document as YAML) is
                    // built here and handed to the writer together with the manifest object, so the
                    // file's property names depend on this serializer setup.
                    var json = System.Text.Json.JsonSerializer.Serialize(
                        result.Manifest,
                        new System.Text.Json.JsonSerializerOptions
                        {
                            WriteIndented = true,
                            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
                        });
                    // For YAML, the JSON text is parsed back into a JsonNode and converted through
                    // the AsyncAPI formatter's YAML output. The manifest must therefore serialize
                    // to a JSON object, or AsObject throws.
                    if (result.ResolvedOptions.OutputFormat == PackageManifestOutputFormat.Yaml)
                    {
                        json = scope.ServiceProvider.GetRequiredService<StreamingAsyncApiFormatter>()
                            .Format(System.Text.Json.Nodes.JsonNode.Parse(json)!.AsObject(), StreamingAsyncApiOutputFormat.Yaml);
                    }

                    // The writer reports problems as a list of error strings instead of throwing.
                    // An empty list means it raised no error for this manifest.
                    var writeErrors = await writer.WriteAsync(json, result.Manifest, result.ResolvedOptions, CancellationToken.None).ConfigureAwait(false);

                    if (writeErrors.Count == 0)
                    {
                        // On success, the confirmation names the output file from the resolved
                        // options and the handler's exit code is returned. A non-zero handler code
                        // therefore still propagates after a successful write.
                        Console.Out.WriteLine("Manifest written to " + result.ResolvedOptions.OutputFile);
                        return result.ExitCode;
                    }

                    // All write errors are joined into a single block using the platform newline,
                    // and nothing is printed to standard output.
                    Console.Error.WriteLine(string.Join(Environment.NewLine, writeErrors));
                    // Exit 2 marks files that could not be written or signed, as distinct from parse
                    // failures (1) and handler errors.
                    return (int)PackageManifestCommandHandler.ExitCode.FileAccessError;
                }

                // This point is reached when the handler produced no manifest or no resolved
                // options. Only ErrorMessage is printed here, without ErrorDetail, and the
                // handler's code is returned.
                if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                {
                    Console.Error.WriteLine(result.ErrorMessage);
                }

                return result.ExitCode;
            }
        // feedback: submits task feedback and reports success with a fixed line instead of
        // formatted data.
        case "feedback":
            {
                // The parser sees 'feedback' and everything after it; a missing task id or agent
                // is left to it to reject, per the usage text.
                var feedbackResult = FeedbackCommandParser.Parse(normalizedArgs);
                if (!feedbackResult.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(feedbackResult.ErrorMessage))
                    {
                        Console.Error.WriteLine(feedbackResult.ErrorMessage);
                    }

                    if (feedbackResult.ShowUsage)
                    {
                        Console.Error.WriteLine(FeedbackCommandParser.GetUsage());
                    }

                    return (feedbackResult.ShowUsage && string.IsNullOrWhiteSpace(feedbackResult.ErrorMessage)) ? 0 : 1;
                }

                using var scope = host.Services.CreateScope();
                var handler = scope.ServiceProvider.GetRequiredService<FeedbackCommandHandler>();
                var options = feedbackResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                // The handler result is used only for its exit code and error text. No payload
                // from it is printed.
                var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                // Success here depends on the exit code alone. Standard output gets a single fixed
                // confirmation line.
                if (result.ExitCode == 0)
                {
                    Console.Out.WriteLine("Feedback submitted successfully.");
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        Console.Error.WriteLine(result.ErrorMessage);
                    }

                    // ErrorDetail follows ErrorMessage on standard error, so a short message comes
                    // first and any longer detail comes after it.
                    if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                    {
                        Console.Error.WriteLine(result.ErrorDetail);
                    }
                }

                return result.ExitCode;
            }
        // deploy: validates a deployment profile file and reports either a fixed success line or
        // the list of validation errors.
        case "deploy":
            {
                var deploymentValidationResult = DeploymentProfileValidationCommandParser.Parse(normalizedArgs);
                if (!deploymentValidationResult.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(deploymentValidationResult.ErrorMessage))
                    {
                        Console.Error.WriteLine(deploymentValidationResult.ErrorMessage);
                    }

                    if (deploymentValidationResult.ShowUsage)
                    {
                        Console.Error.WriteLine(DeploymentProfileValidationCommandParser.GetUsage());
                    }

                    // Like most cases, a usage-only parse failure exits 0, while a missing or
                    // invalid '--profile' reported as an error message exits 1.
                    return (deploymentValidationResult.ShowUsage && string.IsNullOrWhiteSpace(deploymentValidationResult.ErrorMessage)) ? 0 : 1;
                }

                using var scope = host.Services.CreateScope();
                var handler = scope.ServiceProvider.GetRequiredService<DeploymentProfileValidationCommandHandler>();
                var options = deploymentValidationResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                if (result.ExitCode == 0)
                {
                    // A valid profile prints only this line. No details of the profile are echoed.
                    Console.Out.WriteLine("Deployment profile is valid.");
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        Console.Error.WriteLine(result.ErrorMessage);
                    }

                    // Validation failures come back as an Errors collection and are printed one
                    // per line on standard error, after the summary message. An empty collection
                    // adds nothing.
                    if (result.Errors.Count > 0)
                    {
                        Console.Error.WriteLine(string.Join(Environment.NewLine, result.Errors));
                    }
                }

                // A failed validation returns the handler's own non-zero code, so scripts can tell
                // a failed validation from the parse failure exit of 1 only if the handler uses a
                // different code.
                return result.ExitCode;
            }
        // clarifier: runs the requested clarifier action (get, start, respond or resolve) and
        // prints the resulting state through ClarifierFormatter.
        case "clarifier":
            {
                var clarifierResult = ClarifierCommandParser.Parse(normalizedArgs);
                if (!clarifierResult.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(clarifierResult.ErrorMessage))
                    {
                        Console.Error.WriteLine(clarifierResult.ErrorMessage);
                    }

                    if (clarifierResult.ShowUsage)
                    {
                        Console.Error.WriteLine(ClarifierCommandParser.GetUsage());
                    }

                    return (clarifierResult.ShowUsage && string.IsNullOrWhiteSpace(clarifierResult.ErrorMessage)) ? 0 : 1;
                }

                using var scope = host.Services.CreateScope();
                var handler = scope.ServiceProvider.GetRequiredService<ClarifierCommandHandler>();
                var options = clarifierResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                // Formatted output needs exit code 0 together with a state and resolved options.
                // Otherwise only the error text is printed.
                if (result is not null && result.ExitCode == 0 && 
                    result.State is not null && result.ResolvedOptions is not null)
                {
                    // The formatter receives both the state and the resolved options, so any
                    // output format choice is read from the resolved options rather than from the
                    // raw arguments.
                    var formatted = ClarifierFormatter.Format(result.State, result.ResolvedOptions);
                    Console.Out.WriteLine(formatted);
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        Console.Error.WriteLine(result.ErrorMessage);
                    }

                    if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                    {
                        Console.Error.WriteLine(result.ErrorDetail);
                    }
                }

                // The handler's code is returned whether or not anything was printed.
                return result.ExitCode;
            }
        // streaming: produces an AsyncAPI document and either prints it or writes it to a file.
        case "streaming":
            {
                var asyncApiResult = StreamingAsyncApiCommandParser.Parse(normalizedArgs);
                if (!asyncApiResult.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(asyncApiResult.ErrorMessage))
                    {
                        Console.Error.WriteLine(asyncApiResult.ErrorMessage);
                    }

                    if (asyncApiResult.ShowUsage)
                    {
                        Console.Error.WriteLine(StreamingAsyncApiCommandParser.GetUsage());
                    }

                    // In this case a failed parse always exits 1, even when only usage was
                    // requested. Several later cases use the same fixed code instead of the
                    // usage-only exit 0 rule.
                    return 1;
                }

                using var scope = host.Services.CreateScope();
                var handler = scope.ServiceProvider.GetRequiredService<StreamingAsyncApiCommandHandler>();
                // The writer is used only when an output path is resolved below, but it is
                // resolved from the scope up front, together with the handler.
                var writer = scope.ServiceProvider.GetRequiredService<StreamingAsyncApiFileWriter>();
                var options = asyncApiResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                // A non-zero handler code ends the command with only ErrorMessage printed. The
                // write step below is never reached in that case.
                if (result.ExitCode != 0)
                {
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        Console.Error.WriteLine(result.ErrorMessage);
                    }

                    return result.ExitCode;
                }

                // Success requires resolved options. The throw treats their absence as a broken
                // handler contract and ends the run with an unhandled exception.
                var resolved = result.ResolvedOptions ?? throw new InvalidOperationException("Handler returned success without resolved options.");
                // A missing spec is treated as empty text, so the run prints an empty line or
                // writes an empty document instead of failing on null.
                var specContent = result.SpecContent ?? string.Empty;

                // With no output path (null, empty or whitespace), the spec goes to standard
                // output, where it can be redirected. Otherwise it is handed to the file writer
                // with the resolved options.
                if (string.IsNullOrWhiteSpace(resolved.OutputPath))
                {
                    Console.Out.WriteLine(specContent);
                }
                else
                {
                    // The writer reports failures as a list of messages. Each message is printed
                    // on its own line before the command exits.
                    var writeErrors = await writer.WriteAsync(specContent, resolved, CancellationToken.None).ConfigureAwait(false);

                    if (writeErrors.Count > 0)
                    {
                        foreach (var error in writeErrors)
                        {
                            Console.Error.WriteLine(error);
                        }

                        // Exit 3 marks a spec file that could not be written; the handler leaves this
                        // code to its caller.
                        return (int)StreamingAsyncApiCommandHandler.ExitCode.FileWriteError;
                    }

                    // The confirmation is printed only after a write that produced no errors.
                    Console.Out.WriteLine("AsyncAPI document written to " + resolved.OutputPath);
                }

                // This point is reachable only when the handler returned 0, so this path always
                // exits 0.
                return result.ExitCode;
            }
        // outcome-learning: lists, approves, rejects or expires learning proposals. The formatter
        // receives the whole result and decides what to show.
        case "outcome-learning":
            {
                var outcomeLearningResult = OutcomeLearningCommandParser.Parse(normalizedArgs);
                if (!outcomeLearningResult.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(outcomeLearningResult.ErrorMessage))
                    {
                        Console.Error.WriteLine(outcomeLearningResult.ErrorMessage);
                    }

                    if (outcomeLearningResult.ShowUsage)
                    {
                        Console.Error.WriteLine(OutcomeLearningCommandParser.GetUsage());
                    }

                    // Parse failures exit 1 here regardless of whether only usage was shown.
                    return 1;
                }

                using var scope = host.Services.CreateScope();
                var handler = scope.ServiceProvider.GetRequiredService<OutcomeLearningCommandHandler>();
                var options = outcomeLearningResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                if (result.ExitCode == 0)
                {
                    // OutcomeLearningFormatter.Format takes the whole result. If it returns a
                    // blank string, nothing is printed, so no empty line appears on standard
                    // output.
                    var formatted = OutcomeLearningFormatter.Format(result);
                    if (!string.IsNullOrWhiteSpace(formatted))
                    {
                        Console.Out.WriteLine(formatted);
                    }
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        Console.Error.WriteLine(result.ErrorMessage);
                    }

                    if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                    {
                        Console.Error.WriteLine(result.ErrorDetail);
                    }
                }

                // The handler's exit code is returned for both branches.
                return result.ExitCode;
            }
        // marketplace: two parsers and handlers share this command, and the second token chooses
        // between them.
        case "marketplace":
            {
                // A second token of 'listings', in any casing, selects the listing execution
                // parser. Any other second token, or none at all, falls through to the review
                // parser below.
                if (normalizedArgs.Length > 1 && string.Equals(normalizedArgs[1], "listings", StringComparison.OrdinalIgnoreCase))
                {
                    var marketplaceListingResult = MarketplaceListingExecutionCommandParser.Parse(normalizedArgs);
                    if (!marketplaceListingResult.IsSuccess)
                    {
                        if (!string.IsNullOrWhiteSpace(marketplaceListingResult.ErrorMessage))
                        {
                            Console.Error.WriteLine(marketplaceListingResult.ErrorMessage);
                        }

                        if (marketplaceListingResult.ShowUsage)
                        {
                            Console.Error.WriteLine(MarketplaceListingExecutionCommandParser.GetUsage());
                        }

                        // A usage-only failure of the listing parser exits 0; an error such as a
                        // missing '--tenant-id' reported by the parser exits 1.
                        return (marketplaceListingResult.ShowUsage && string.IsNullOrWhiteSpace(marketplaceListingResult.ErrorMessage)) ? 0 : 1;
                    }

                    using var executionScope = host.Services.CreateScope();
                    var handler = executionScope.ServiceProvider.GetRequiredService<MarketplaceListingExecutionCommandHandler>();
                    var options = marketplaceListingResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                    var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                    if (result.ExitCode == 0)
                    {
                        // The listing formatter takes the whole result, and blank output is
                        // suppressed in the same way as for outcome-learning.
                        var formatted = MarketplaceListingExecutionFormatter.Format(result);
                        if (!string.IsNullOrWhiteSpace(formatted))
                        {
                            Console.Out.WriteLine(formatted);
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                        {
                            Console.Error.WriteLine(result.ErrorMessage);
                        }

                        if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                        {
                            Console.Error.WriteLine(result.ErrorDetail);
                        }
                    }

                    return result.ExitCode;
                }

                // Every marketplace invocation whose second token is not 'listings' is parsed as a
                // review command, so an unknown or missing subcommand is left to this parser to
                // reject.
                var marketplaceResult = MarketplaceReviewCommandParser.Parse(normalizedArgs);
                if (!marketplaceResult.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(marketplaceResult.ErrorMessage))
                    {
                        Console.Error.WriteLine(marketplaceResult.ErrorMessage);
                    }

                    if (marketplaceResult.ShowUsage)
                    {
                        Console.Error.WriteLine(MarketplaceReviewCommandParser.GetUsage());
                    }

                    return (marketplaceResult.ShowUsage && string.IsNullOrWhiteSpace(marketplaceResult.ErrorMessage)) ? 0 : 1;
                }

                // The review path uses review-prefixed names because C# does not allow the
                // enclosing case block to declare handler, options or result when the nested
                // listings block above already declares them.
                using var reviewScope = host.Services.CreateScope();
                var reviewHandler = reviewScope.ServiceProvider.GetRequiredService<MarketplaceReviewCommandHandler>();
                var reviewOptions = marketplaceResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                var reviewResult = await reviewHandler.ExecuteAsync(reviewOptions, CancellationToken.None).ConfigureAwait(false);

                if (reviewResult.ExitCode == 0)
                {
                    // Review results are formatted from the whole result, and a blank string
                    // prints nothing.
                    var formatted = MarketplaceReviewFormatter.Format(reviewResult);
                    if (!string.IsNullOrWhiteSpace(formatted))
                    {
                        Console.Out.WriteLine(formatted);
                    }
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(reviewResult.ErrorMessage))
                    {
                        Console.Error.WriteLine(reviewResult.ErrorMessage);
                    }

                    if (!string.IsNullOrWhiteSpace(reviewResult.ErrorDetail))
                    {
                        Console.Error.WriteLine(reviewResult.ErrorDetail);
                    }
                }

                return reviewResult.ExitCode;
            }
        // conversations: one handler serves several actions, and the kind of data it returns
        // decides which formatter method runs.
        case "conversations":
            {
                var conversationsResult = ConversationCommandParser.Parse(normalizedArgs);
                if (!conversationsResult.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(conversationsResult.ErrorMessage))
                    {
                        Console.Error.WriteLine(conversationsResult.ErrorMessage);
                    }

                    if (conversationsResult.ShowUsage)
                    {
                        Console.Error.WriteLine(ConversationCommandParser.GetUsage());
                    }

                    // Parse failures exit 1 here, including usage-only ones.
                    return 1;
                }

                using var scope = host.Services.CreateScope();
                var handler = scope.ServiceProvider.GetRequiredService<ConversationCommandHandler>();
                var options = conversationsResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                if (result.ExitCode == 0)
                {
                    // On success the resolved options are required. Without them, the throw
                    // escapes RunAsync as an unhandled exception.
                    var resolvedOptions = result.ResolvedOptions ?? throw new InvalidOperationException("Handler returned success without resolved options.");

                    // Payloads are checked in a fixed order: transcript export, then single
                    // thread, then thread list, then messages. If a result carries more than one
                    // payload, only the first one in this order is printed.
                    if (result.TranscriptExport is not null)
                    {
                        // The export formatter also receives the result's export path and
                        // timestamp alongside the transcript and resolved options.
                        Console.Out.WriteLine(
                            ConversationFormatter.FormatTranscriptExport(
                                result.TranscriptExport,
                                resolvedOptions,
                                result.ExportPath,
                                result.ExportTimestamp));
                    }
                    else if (result.Thread is not null)
                    {
                        // A single thread is formatted on its own; the thread list and the message
                        // list each have their own formatter method below.
                        Console.Out.WriteLine(ConversationFormatter.FormatThread(result.Thread, resolvedOptions));
                    }
                    else if (result.Threads is not null)
                    {
                        Console.Out.WriteLine(ConversationFormatter.FormatThreadList(result.Threads, resolvedOptions));
                    }
                    else if (result.Messages is not null)
                    {
                        Console.Out.WriteLine(ConversationFormatter.FormatMessages(result.Messages, resolvedOptions));
                    }
                    else
                    {
                        // A success with none of the four payloads still prints a generic
                        // confirmation, so standard output is never left empty on exit 0.
                        Console.Out.WriteLine("Conversations command completed successfully.");
                    }
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        Console.Error.WriteLine(result.ErrorMessage);
                    }

                    if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                    {
                        Console.Error.WriteLine(result.ErrorDetail);
                    }
                }

                // Failures print ErrorMessage and ErrorDetail as in the other cases, and the
                // handler's code is returned.
                return result.ExitCode;
            }
        // ensembles: invokes an ensemble with a workspace id and a request file, then formats the
        // returned invocation.
        case "ensembles":
            {
                var ensembleResult = EnsembleInvocationCommandParser.Parse(normalizedArgs);
                if (!ensembleResult.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(ensembleResult.ErrorMessage))
                    {
                        Console.Error.WriteLine(ensembleResult.ErrorMessage);
                    }

                    if (ensembleResult.ShowUsage)
                    {
                        Console.Error.WriteLine(EnsembleInvocationCommandParser.GetUsage());
                    }

                    // A usage-only parse failure exits 0. A missing '--workspace-id' or
                    // '--request-file' reported as an error message exits 1.
                    return (ensembleResult.ShowUsage && string.IsNullOrWhiteSpace(ensembleResult.ErrorMessage)) ? 0 : 1;
                }

                using var scope = host.Services.CreateScope();
                var handler = scope.ServiceProvider.GetRequiredService<EnsembleInvocationCommandHandler>();
                var options = ensembleResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                // Output requires exit code 0, an invocation and resolved options. Otherwise the
                // error text is printed instead.
                if (result is not null && result.ExitCode == 0 && 
                    result.Invocation is not null && result.ResolvedOptions is not null)
                {
                    var formatted = EnsembleInvocationFormatter.Format(result.Invocation, result.ResolvedOptions);
                    Console.Out.WriteLine(formatted);
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        Console.Error.WriteLine(result.ErrorMessage);
                    }

                    if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                    {
                        Console.Error.WriteLine(result.ErrorDetail);
                    }
                }

                return result.ExitCode;
            }
        // incidents: summary and export share one handler, and only a summary is formatted here.
        case "incidents":
            {
                var incidentsResult = IntegrationIncidentsCommandParser.Parse(normalizedArgs);
                if (!incidentsResult.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(incidentsResult.ErrorMessage))
                    {
                        Console.Error.WriteLine(incidentsResult.ErrorMessage);
                    }

                    if (incidentsResult.ShowUsage)
                    {
                        Console.Error.WriteLine(IntegrationIncidentsCommandParser.GetUsage());
                    }

                    // Parse failures exit 1 here, including usage-only ones.
                    return 1;
                }

                using var scope = host.Services.CreateScope();
                var handler = scope.ServiceProvider.GetRequiredService<IntegrationIncidentsCommandHandler>();
                var options = incidentsResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                if (result.ExitCode == 0)
                {
                    // The parsed Command, not the resolved options, decides whether a summary is
                    // printed. The summary is then formatted with the resolved output format. For
                    // any other command only Message is shown.
                    if (options.Command == IntegrationIncidentsCommand.Summary && result is { Summary: not null, ResolvedOptions: not null })
                    {
                        var formatted = IntegrationIncidentsFormatter.Format(result.Summary, result.ResolvedOptions.OutputFormat);
                        Console.Out.WriteLine(formatted);
                    }

                    // Message is printed after any summary, so a summary run can show both the
                    // formatted summary and a closing message.
                    if (!string.IsNullOrWhiteSpace(result.Message))
                    {
                        Console.Out.WriteLine(result.Message);
                    }
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        Console.Error.WriteLine(result.ErrorMessage);
                    }

                    if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                    {
                        Console.Error.WriteLine(result.ErrorDetail);
                    }
                }

                // The handler's code is returned for both the summary and export commands.
                return result.ExitCode;
            }
        // workitems: lists or applies work item transitions.
        case "workitems":
            {
                var workItemTransitionsResult = WorkItemTransitionsCommandParser.Parse(normalizedArgs);
                if (!workItemTransitionsResult.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(workItemTransitionsResult.ErrorMessage))
                    {
                        Console.Error.WriteLine(workItemTransitionsResult.ErrorMessage);
                    }

                    if (workItemTransitionsResult.ShowUsage)
                    {
                        Console.Error.WriteLine(WorkItemTransitionsCommandParser.GetUsage());
                    }

                    // Parse failures exit 1 here, including usage-only ones.
                    return 1;
                }

                using var scope = host.Services.CreateScope();
                var handler = scope.ServiceProvider.GetRequiredService<WorkItemTransitionsCommandHandler>();
                var options = workItemTransitionsResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                if (result.ExitCode == 0)
                {
                    // On exit 0 the formatter's text is written even when it is empty, which
                    // yields a blank line. This differs from the cases that skip blank formatter
                    // output.
                    Console.Out.WriteLine(WorkItemTransitionsFormatter.Format(result));
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        Console.Error.WriteLine(result.ErrorMessage);
                    }

                    if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                    {
                        Console.Error.WriteLine(result.ErrorDetail);
                    }
                }

                return result.ExitCode;
            }
        // notifications: exports or applies a notification routing configuration and prints the
        // resulting configuration.
        case "notifications":
            {
                var notificationRoutingResult = NotificationRoutingCommandParser.Parse(normalizedArgs);
                if (!notificationRoutingResult.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(notificationRoutingResult.ErrorMessage))
                    {
                        Console.Error.WriteLine(notificationRoutingResult.ErrorMessage);
                    }

                    if (notificationRoutingResult.ShowUsage)
                    {
                        Console.Error.WriteLine(NotificationRoutingCommandParser.GetUsage());
                    }

                    // Parse failures exit 1 here, including usage-only ones.
                    return 1;
                }

                using var scope = host.Services.CreateScope();
                var handler = scope.ServiceProvider.GetRequiredService<NotificationRoutingCommandHandler>();
                var options = notificationRoutingResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                // Output requires exit code 0, a configuration and resolved options. A success
                // that lacks either of these prints no configuration.
                if (result is not null && result.ExitCode == 0 && 
                    result.Configuration is not null && result.ResolvedOptions is not null)
                {
                    // Here the handler's Message comes before the formatted configuration, the
                    // reverse of the order used in the incidents and templates cases.
                    if (!string.IsNullOrWhiteSpace(result.Message))
                    {
                        Console.Out.WriteLine(result.Message);
                    }

                    // The configuration is formatted with the resolved options, so the output
                    // format is taken from what the handler resolved.
                    var formatted = NotificationRoutingFormatter.Format(result.Configuration, result.ResolvedOptions);
                    Console.Out.WriteLine(formatted);
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        Console.Error.WriteLine(result.ErrorMessage);
                    }

                    if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                    {
                        Console.Error.WriteLine(result.ErrorDetail);
                    }
                }

                return result.ExitCode;
            }
        // reviewer-coaching: exports reviewer coaching data through ReviewerCoachingFormatter.
        case "reviewer-coaching":
            {
                var reviewerCoachingResult = ReviewerCoachingCommandParser.Parse(normalizedArgs);
                if (!reviewerCoachingResult.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(reviewerCoachingResult.ErrorMessage))
                    {
                        Console.Error.WriteLine(reviewerCoachingResult.ErrorMessage);
                    }

                    if (reviewerCoachingResult.ShowUsage)
                    {
                        Console.Error.WriteLine(ReviewerCoachingCommandParser.GetUsage());
                    }

                    // Parse failures exit 1 here, including usage-only ones.
                    return 1;
                }

                using var scope = host.Services.CreateScope();
                var handler = scope.ServiceProvider.GetRequiredService<ReviewerCoachingCommandHandler>();
                var options = reviewerCoachingResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                if (result.ExitCode == 0)
                {
                    // As in workitems, the formatted text is written unconditionally on exit 0,
                    // even when it is empty.
                    Console.Out.WriteLine(ReviewerCoachingFormatter.Format(result));
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        Console.Error.WriteLine(result.ErrorMessage);
                    }

                    if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                    {
                        Console.Error.WriteLine(result.ErrorDetail);
                    }
                }

                return result.ExitCode;
            }
        // analytics: dispatches on the second token to one of two parsers.
        case "analytics":
            {
                // A help flag anywhere in the arguments, in any casing, prints both analytics
                // usages to standard error and exits 0 before the subcommand is examined. Because
                // normalization moves leading options to the end, '--help analytics' arrives as
                // 'analytics --help' and is caught here as well. The subcommand parsers therefore
                // never receive a '--help' or '-h' token.
                if (normalizedArgs.Any(arg => string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase) ||
                                               string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase)))
                {
                    Console.Error.WriteLine(AgentPerformanceCommandParser.GetUsage());
                    Console.Error.WriteLine(AgentMemoryTelemetryCommandParser.GetUsage());
                    return 0;
                }

                // Only 'analytics' with nothing after it reaches this check. It exits 1 and prints
                // both usages.
                if (normalizedArgs.Length < 2)
                {
                    Console.Error.WriteLine("Unsupported analytics subcommand.");
                    Console.Error.WriteLine(AgentPerformanceCommandParser.GetUsage());
                    Console.Error.WriteLine(AgentMemoryTelemetryCommandParser.GetUsage());
                    return 1;
                }

                // The subcommand is lowered in the same way as the command, so 'Agent-Performance'
                // matches the case below.
                var subCommand = normalizedArgs[1].ToLowerInvariant();

                switch (subCommand)
                {
                    case "agent-performance":
                    {
                        // The parser still receives the full array, starting with 'analytics'.
                        var analyticsResult = AgentPerformanceCommandParser.Parse(normalizedArgs);
                        if (!analyticsResult.IsSuccess)
                        {
                            if (!string.IsNullOrWhiteSpace(analyticsResult.ErrorMessage))
                            {
                                Console.Error.WriteLine(analyticsResult.ErrorMessage);
                            }

                            if (analyticsResult.ShowUsage)
                            {
                                Console.Error.WriteLine(AgentPerformanceCommandParser.GetUsage());
                            }

                            // A usage-only failure exits 0, and a failure with an error message
                            // exits 1.
                            return (analyticsResult.ShowUsage && string.IsNullOrWhiteSpace(analyticsResult.ErrorMessage)) ? 0 : 1;
                        }

                        using var analyticsScope = host.Services.CreateScope();
                        var analyticsHandler = analyticsScope.ServiceProvider.GetRequiredService<AgentPerformanceCommandHandler>();
                        var analyticsOptions = analyticsResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                        var result = await analyticsHandler.ExecuteAsync(analyticsOptions, CancellationToken.None).ConfigureAwait(false);

                        // Only exit code 0 and resolved options are required here. The formatter
                        // receives the whole result and reads the data from it itself.
                        if (result is not null && result.ExitCode == 0 &&
                            result.ResolvedOptions is not null)
                        {
                            var formatted = AgentPerformanceFormatter.Format(result);
                            Console.Out.WriteLine(formatted);
                        }
                        else
                        {
                            if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                            {
                                Console.Error.WriteLine(result.ErrorMessage);
                            }

                            if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                            {
                                Console.Error.WriteLine(result.ErrorDetail);
                            }
                        }

                        return result.ExitCode;
                    }
                    // Only the second token is matched here. The usage text lists 'agent-memory
                    // telemetry', and the words after 'agent-memory' are left to the telemetry
                    // parser.
                    case "agent-memory":
                    {
                        var telemetryResult = AgentMemoryTelemetryCommandParser.Parse(normalizedArgs);
                        if (!telemetryResult.IsSuccess)
                        {
                            if (!string.IsNullOrWhiteSpace(telemetryResult.ErrorMessage))
                            {
                                Console.Error.WriteLine(telemetryResult.ErrorMessage);
                            }

                            if (telemetryResult.ShowUsage)
                            {
                                Console.Error.WriteLine(AgentMemoryTelemetryCommandParser.GetUsage());
                            }

                            return (telemetryResult.ShowUsage && string.IsNullOrWhiteSpace(telemetryResult.ErrorMessage)) ? 0 : 1;
                        }

                        using var telemetryScope = host.Services.CreateScope();
                        var telemetryHandler = telemetryScope.ServiceProvider.GetRequiredService<AgentMemoryTelemetryCommandHandler>();
                        var telemetryOptions = telemetryResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                        var result = await telemetryHandler.ExecuteAsync(telemetryOptions, CancellationToken.None).ConfigureAwait(false);

                        if (result is not null && result.ExitCode == 0 &&
                            result.ResolvedOptions is not null)
                        {
                            // As with agent-performance, the whole result goes to the formatter
                            // once the exit code is 0 and resolved options are present.
                            var formatted = AgentMemoryTelemetryFormatter.Format(result);
                            Console.Out.WriteLine(formatted);
                        }
                        else
                        {
                            if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                            {
                                Console.Error.WriteLine(result.ErrorMessage);
                            }

                            if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                            {
                                Console.Error.WriteLine(result.ErrorDetail);
                            }
                        }

                        return result.ExitCode;
                    }
                    // An unknown analytics subcommand is echoed in its lowered form, unlike the
                    // top-level message, which keeps the original casing.
                    default:
                        Console.Error.WriteLine($"Unsupported analytics subcommand '{subCommand}'.");
                        Console.Error.WriteLine(AgentPerformanceCommandParser.GetUsage());
                        Console.Error.WriteLine(AgentMemoryTelemetryCommandParser.GetUsage());
                        return 1;
                }
            }
        // mcp: lists agents and formats them with the resolved options.
        case "mcp":
            {
                var mcpResult = McpAgentsCommandParser.Parse(normalizedArgs);
                if (!mcpResult.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(mcpResult.ErrorMessage))
                    {
                        Console.Error.WriteLine(mcpResult.ErrorMessage);
                    }

                    if (mcpResult.ShowUsage)
                    {
                        Console.Error.WriteLine(McpAgentsCommandParser.GetUsage());
                    }

                    // A usage-only failure exits 0, and a failure with an error message exits 1.
                    return (mcpResult.ShowUsage && string.IsNullOrWhiteSpace(mcpResult.ErrorMessage)) ? 0 : 1;
                }

                using var scope = host.Services.CreateScope();
                var handler = scope.ServiceProvider.GetRequiredService<McpAgentsCommandHandler>();
                var options = mcpResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                // Output requires exit code 0, an agent list and resolved options. Otherwise only
                // the error text is printed.
                if (result is not null && result.ExitCode == 0 &&
                    result.Agents is not null && result.ResolvedOptions is not null)
                {
                    var formatted = McpAgentsFormatter.Format(result.Agents, result.ResolvedOptions);
                    Console.Out.WriteLine(formatted);
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        Console.Error.WriteLine(result.ErrorMessage);
                    }

                    if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                    {
                        Console.Error.WriteLine(result.ErrorDetail);
                    }
                }

                return result.ExitCode;
            }
        // agents: mirrors analytics, with a help scan, a length check and a switch on the second
        // token.
        case "agents":
            {
                // Any '--help' or '-h' token short-circuits to both agents usages on standard
                // error with exit 0. The harness and init parsers below therefore never see either
                // token.
                if (normalizedArgs.Any(arg => string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase) ||
                                               string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase)))
                {
                    Console.Error.WriteLine(AgentInitCommandParser.GetUsage());
                    Console.Error.WriteLine(AgentHarnessCommandParser.GetUsage());
                    return 0;
                }

                if (normalizedArgs.Length < 2)
                {
                    // This check is reached only by 'agents' with no further token. It exits 1 and
                    // shows both usages.
                    Console.Error.WriteLine("Unsupported agents subcommand.");
                    Console.Error.WriteLine(AgentInitCommandParser.GetUsage());
                    Console.Error.WriteLine(AgentHarnessCommandParser.GetUsage());
                    return 1;
                }

                // The lowered second token selects the harness or init parser. Any other value
                // falls to the default case.
                var subCommand = normalizedArgs[1].ToLowerInvariant();

                switch (subCommand)
                {
                    case "harness":
                    {
                        var harnessResult = AgentHarnessCommandParser.Parse(normalizedArgs);
                        if (!harnessResult.IsSuccess)
                        {
                            if (!string.IsNullOrWhiteSpace(harnessResult.ErrorMessage))
                            {
                                Console.Error.WriteLine(harnessResult.ErrorMessage);
                            }

                            if (harnessResult.ShowUsage)
                            {
                                Console.Error.WriteLine(AgentHarnessCommandParser.GetUsage());
                            }

                            return (harnessResult.ShowUsage && string.IsNullOrWhiteSpace(harnessResult.ErrorMessage)) ? 0 : 1;
                        }

                        // Names are prefixed in this case, while the init case below reuses scope,
                        // handler and options. Each case section is braced, so the names do not
                        // clash.
                        using var harnessScope = host.Services.CreateScope();
                        var harnessHandler = harnessScope.ServiceProvider.GetRequiredService<AgentHarnessCommandHandler>();
                        var harnessOptions = harnessResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                        var result = await harnessHandler.ExecuteAsync(harnessOptions, CancellationToken.None).ConfigureAwait(false);

                        if (result.ExitCode == 0)
                        {
                            // Harness output is printed only when the formatter returns visible
                            // text.
                            var formatted = AgentHarnessFormatter.Format(result);
                            if (!string.IsNullOrWhiteSpace(formatted))
                            {
                                Console.Out.WriteLine(formatted);
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                            {
                                Console.Error.WriteLine(result.ErrorMessage);
                            }

                            if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                            {
                                Console.Error.WriteLine(result.ErrorDetail);
                            }
                        }

                        return result.ExitCode;
                    }
                    // init: creates an agent. The normalizer's '-n' and '-t' shortcuts arrive here
                    // already expanded to '--name' or '--id', after the command.
                    case "init":
                    {
                        var initResult = AgentInitCommandParser.Parse(normalizedArgs);
                        if (!initResult.IsSuccess)
                        {
                            if (!string.IsNullOrWhiteSpace(initResult.ErrorMessage))
                            {
                                Console.Error.WriteLine(initResult.ErrorMessage);
                            }

                            if (initResult.ShowUsage)
                            {
                                Console.Error.WriteLine(AgentInitCommandParser.GetUsage());
                            }

                            // A usage-only failure exits 0. A missing '--name' reported as an
                            // error message exits 1.
                            return (initResult.ShowUsage && string.IsNullOrWhiteSpace(initResult.ErrorMessage)) ? 0 : 1;
                        }

                        using var scope = host.Services.CreateScope();
                        var handler = scope.ServiceProvider.GetRequiredService<AgentInitCommandHandler>();
                        var options = initResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                        var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                        if (result.ExitCode == 0)
                        {
                            // Init output follows the same rule as harness: a blank formatted
                            // string prints nothing.
                            var formatted = AgentInitFormatter.Format(result);
                            if (!string.IsNullOrWhiteSpace(formatted))
                            {
                                Console.Out.WriteLine(formatted);
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                            {
                                Console.Error.WriteLine(result.ErrorMessage);
                            }

                            if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                            {
                                Console.Error.WriteLine(result.ErrorDetail);
                            }
                        }

                        return result.ExitCode;
                    }
                    default:
                        // An unknown agents subcommand is echoed in its lowered form, followed by
                        // both usages and exit 1.
                        Console.Error.WriteLine($"Unsupported agents subcommand '{subCommand}'.");
                        Console.Error.WriteLine(AgentInitCommandParser.GetUsage());
                        Console.Error.WriteLine(AgentHarnessCommandParser.GetUsage());
                        return 1;
                }
            }
        // templates: unlike analytics and agents, there is no scan for help flags here. A help
        // flag is handled only by a subcommand parser, after 'dashboard' or 'lifecycle' has
        // matched.
        case "templates":
            {
                // 'templates' on its own gives a message naming the two valid subcommands, prints
                // both usages and exits 1.
                if (normalizedArgs.Length < 2)
                {
                    Console.Error.WriteLine("A templates subcommand is required (dashboard or lifecycle).");
                    Console.Error.WriteLine(TemplateDashboardCommandParser.GetUsage());
                    Console.Error.WriteLine(TemplateLifecycleCommandParser.GetUsage());
                    return 1;
                }

                var subCommand = normalizedArgs[1].ToLowerInvariant();

                switch (subCommand)
                {
                    case "dashboard":
                    {
                        var dashboardResult = TemplateDashboardCommandParser.Parse(normalizedArgs);
                        if (!dashboardResult.IsSuccess)
                        {
                            if (!string.IsNullOrWhiteSpace(dashboardResult.ErrorMessage))
                            {
                                Console.Error.WriteLine(dashboardResult.ErrorMessage);
                            }

                            if (dashboardResult.ShowUsage)
                            {
                                Console.Error.WriteLine(TemplateDashboardCommandParser.GetUsage());
                            }

                            // Dashboard parse failures exit 1, including usage-only ones.
                            return 1;
                        }

                        using var scope = host.Services.CreateScope();
                        var handler = scope.ServiceProvider.GetRequiredService<TemplateDashboardCommandHandler>();
                        var options = dashboardResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                        var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                        if (result.ExitCode == 0)
                        {
                            // The formatted dashboard is shown only when both the dashboard and
                            // the resolved options are present. Any Message is printed after it.
                            if (result.Dashboard is not null && result.ResolvedOptions is not null)
                            {
                                var formatted = TemplateDashboardFormatter.Format(result.Dashboard, result.ResolvedOptions);
                                Console.Out.WriteLine(formatted);
                            }

                            if (!string.IsNullOrWhiteSpace(result.Message))
                            {
                                Console.Out.WriteLine(result.Message);
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                            {
                                Console.Error.WriteLine(result.ErrorMessage);
                            }

                            if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                            {
                                Console.Error.WriteLine(result.ErrorDetail);
                            }
                        }

                        return result.ExitCode;
                    }
                    case "lifecycle":
                    {
                        // The lifecycle parser receives the full array, so the lifecycle
                        // subcommand named after 'lifecycle' is validated there.
                        var lifecycleResult = TemplateLifecycleCommandParser.Parse(normalizedArgs);
                        if (!lifecycleResult.IsSuccess)
                        {
                            if (!string.IsNullOrWhiteSpace(lifecycleResult.ErrorMessage))
                            {
                                Console.Error.WriteLine(lifecycleResult.ErrorMessage);
                            }

                            if (lifecycleResult.ShowUsage)
                            {
                                Console.Error.WriteLine(TemplateLifecycleCommandParser.GetUsage());
                            }

                            // Lifecycle parse failures exit 1, including usage-only ones.
                            return 1;
                        }

                        using var scope = host.Services.CreateScope();
                        var handler = scope.ServiceProvider.GetRequiredService<TemplateLifecycleCommandHandler>();
                        var options = lifecycleResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                        var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                        if (result.ExitCode == 0)
                        {
                            if (result.Timeline is not null && result.ResolvedOptions is not null)
                            {
                                // The lifecycle formatter has a timeline-specific entry point. A
                                // success without a timeline prints only Message, if there is one.
                                var formatted = TemplateLifecycleFormatter.FormatTimeline(result.Timeline, result.ResolvedOptions);
                                Console.Out.WriteLine(formatted);
                            }

                            if (!string.IsNullOrWhiteSpace(result.Message))
                            {
                                Console.Out.WriteLine(result.Message);
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                            {
                                Console.Error.WriteLine(result.ErrorMessage);
                            }

                            if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                            {
                                Console.Error.WriteLine(result.ErrorDetail);
                            }
                        }

                        return result.ExitCode;
                    }
                    default:
                        Console.Error.WriteLine($"Unsupported templates subcommand '{subCommand}'.");
                        Console.Error.WriteLine(TemplateDashboardCommandParser.GetUsage());
                        Console.Error.WriteLine(TemplateLifecycleCommandParser.GetUsage());
                        // An unknown templates subcommand prints both usages and exits 1.
                        return 1;
                }
            }
        // tasks: sends a task heartbeat and prints the returned snapshot.
        case "tasks":
            {
                var heartbeatResult = TaskHeartbeatCommandParser.Parse(normalizedArgs);
                if (!heartbeatResult.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(heartbeatResult.ErrorMessage))
                    {
                        Console.Error.WriteLine(heartbeatResult.ErrorMessage);
                    }

                    if (heartbeatResult.ShowUsage)
                    {
                        Console.Error.WriteLine(TaskHeartbeatCommandParser.GetUsage());
                    }

                    // Parse failures exit 1 here, including a missing '--task-id' or '--agent-id'
                    // and usage-only requests.
                    return 1;
                }

                using var scope = host.Services.CreateScope();
                var handler = scope.ServiceProvider.GetRequiredService<TaskHeartbeatCommandHandler>();
                var options = heartbeatResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                // Output requires exit code 0, a snapshot and resolved options. Otherwise only the
                // error text is printed.
                if (result is not null && result.ExitCode == 0 && 
                    result.Snapshot is not null && result.ResolvedOptions is not null)
                {
                    var formatted = TaskHeartbeatFormatter.Format(result.Snapshot, result.ResolvedOptions);
                    Console.Out.WriteLine(formatted);
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        Console.Error.WriteLine(result.ErrorMessage);
                    }

                    if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                    {
                        Console.Error.WriteLine(result.ErrorDetail);
                    }
                }

                return result.ExitCode;
            }
        // doctor: runs diagnostic checks and prints their report.
        case "doctor":
            {
                var doctorResult = DoctorCommandParser.Parse(normalizedArgs);
                if (!doctorResult.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(doctorResult.ErrorMessage))
                    {
                        Console.Error.WriteLine(doctorResult.ErrorMessage);
                    }

                    if (doctorResult.ShowUsage)
                    {
                        Console.Error.WriteLine(DoctorCommandParser.GetUsage());
                    }

                    // Parse failures exit 1 here, including usage-only ones.
                    return 1;
                }

                using var scope = host.Services.CreateScope();
                var handler = scope.ServiceProvider.GetRequiredService<DoctorCommandHandler>();
                var options = doctorResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                // Output is printed only when a Report is present alongside exit code 0. Resolved
                // options are not required here, and the formatter receives the whole result.
                if (result is not null && result.ExitCode == 0 && result.Report is not null)
                {
                    var formatted = DoctorFormatter.Format(result);
                    Console.Out.WriteLine(formatted);
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        Console.Error.WriteLine(result.ErrorMessage);
                    }

                    if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                    {
                        Console.Error.WriteLine(result.ErrorDetail);
                    }
                }

                return result.ExitCode;
            }
        // secret-storage: runs validate or backfill and prints the matching report.
        case "secret-storage":
            {
                var secretStorageResult = SecretStorageCommandParser.Parse(normalizedArgs);
                if (!secretStorageResult.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(secretStorageResult.ErrorMessage))
                    {
                        Console.Error.WriteLine(secretStorageResult.ErrorMessage);
                    }

                    if (secretStorageResult.ShowUsage)
                    {
                        Console.Error.WriteLine(SecretStorageCommandParser.GetUsage());
                    }

                    // A usage-only failure exits 0, and a failure with an error message exits 1.
                    return (secretStorageResult.ShowUsage && string.IsNullOrWhiteSpace(secretStorageResult.ErrorMessage)) ? 0 : 1;
                }

                using var scope = host.Services.CreateScope();
                var handler = scope.ServiceProvider.GetRequiredService<SecretStorageCommandHandler>();
                var formatter = scope.ServiceProvider.GetRequiredService<SecretStorageFormatter>();
                var options = secretStorageResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                // Output is formatted whenever resolved options exist, before the exit code is
                // checked. A validation or backfill report is therefore printed even when the run
                // then exits non-zero.
                if (result.ResolvedOptions is not null)
                {
                    // A validation result takes precedence over a backfill result if both are set.
                    // The static formatter methods take the output format from the resolved
                    // options.
                    if (result.ValidationResult is not null)
                    {
                        Console.Out.WriteLine(SecretStorageFormatter.FormatValidation(result.ValidationResult, result.ResolvedOptions.OutputFormat));
                    }
                    else if (result.BackfillResult is not null)
                    {
                        Console.Out.WriteLine(SecretStorageFormatter.FormatBackfill(result.BackfillResult, result.ResolvedOptions.OutputFormat));
                    }
                }

                // Error text goes to standard error only for a non-zero exit, after any report
                // already written to standard output.
                if (result.ExitCode != 0)
                {
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        Console.Error.WriteLine(result.ErrorMessage);
                    }

                    if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                    {
                        Console.Error.WriteLine(result.ErrorDetail);
                    }
                }

                return result.ExitCode;
            }
        // auth: handles login, profile listing, profile selection and showing the current context,
        // as listed in the usage text.
        case "auth":
            {
                var authResult = AuthCommandParser.Parse(normalizedArgs);
                if (!authResult.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(authResult.ErrorMessage))
                    {
                        Console.Error.WriteLine(authResult.ErrorMessage);
                    }

                    if (authResult.ShowUsage)
                    {
                        Console.Error.WriteLine(AuthCommandParser.GetUsage());
                    }

                    // A usage-only failure exits 0. A missing profile name or token reported as an
                    // error message exits 1.
                    return (authResult.ShowUsage && string.IsNullOrWhiteSpace(authResult.ErrorMessage)) ? 0 : 1;
                }

                using var scope = host.Services.CreateScope();
                var handler = scope.ServiceProvider.GetRequiredService<AuthCommandHandler>();
                var options = authResult.Options ?? throw new InvalidOperationException("Parser produced a success result without options.");
                var result = await handler.ExecuteAsync(options, CancellationToken.None).ConfigureAwait(false);

                if (result.ExitCode == 0)
                {
                    // Formatting needs resolved options. A success without them skips straight to
                    // Message.
                    if (result.ResolvedOptions is not null)
                    {
                        // Format authentication results if profiles or context were retrieved
                        if (result.Profiles is not null || result.CurrentContext is not null)
                        {
                            var formatted = AuthFormatter.Format(result);
                            Console.Out.WriteLine(formatted);
                        }
                    }

                    // Message is printed after any formatted profiles or context, so a single auth
                    // command can show both.
                    if (!string.IsNullOrWhiteSpace(result.Message))
                    {
                        Console.Out.WriteLine(result.Message);
                    }
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        Console.Error.WriteLine(result.ErrorMessage);
                    }

                    if (!string.IsNullOrWhiteSpace(result.ErrorDetail))
                    {
                        Console.Error.WriteLine(result.ErrorDetail);
                    }
                }

                return result.ExitCode;
            }
        // An argument list made only of options, or one starting with '--', is left unchanged by
        // normalization. Its first token therefore lands here too, unless it is a lone help token
        // handled above.
        default:
            // The unsupported command is echoed with its original casing, not the lowered form
            // used for matching.
            Console.Error.WriteLine($"Unsupported command '{command}'.");
            // The full usage goes to standard error and the run exits 1, in the same way as the
            // no-argument case.
            Console.Error.WriteLine("Usage:\n  welsato agents init --name <name> [options]\n  welsato agents harness run [options]\n  welsato analytics agent-performance export [options]\n  welsato analytics agent-memory telemetry [options]\n  welsato status query \"<question>\" [options]\n  welsato feedback submit --task-id <guid> --agent <name> [options]\n  welsato clarifier <get|start|respond|resolve> [options]\n  welsato ensembles invoke --workspace-id <guid> --request-file <path> [options]\n  welsato streaming asyncapi export [options]\n  welsato outcome-learning proposals <list|approve|reject|expire> [options]\n  welsato marketplace reviews <list|get|approve|request-changes|reject> [options]\n  welsato conversations <start|list|show|transcript|export|send|redact> [options]\n  welsato incidents integration <summary|export> [options]\n  welsato workitems transitions <list|apply> [options]\n  welsato notifications routing export [options]\n  welsato notifications routing apply --file <path> [options]\n  welsato reviewer-coaching export [options]\n  welsato package manifest --version <version> --channel <channel> --output-file <path> --artifact runtime=<rid>;file=<path>;kind=<kind> [options]\n  welsato mcp agents list [options]\n  welsato marketplace listings execution update --tenant-id <guid> --listing-id <id> --containerized <true|false> [options]\n  welsato templates dashboard export [options]\n  welsato templates lifecycle <subcommand> [options]\n  welsato deploy validate-profile --profile <path>\n  welsato tasks heartbeat --task-id <guid> --agent-id <guid> [options]\n  welsato auth login --profile <name> --workspace-id <guid> --access-token <token> [options]\n  welsato auth profiles list [options]\n  welsato auth use --profile <name>\n  welsato auth current [options]\n  welsato doctor run [options]\n  welsato secret-storage <validate|backfill> [options]\n\nRun 'welsato <command> --help' for more information.");
            return 1;
    }
}
