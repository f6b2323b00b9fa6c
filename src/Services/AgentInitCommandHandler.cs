/*
 * Scaffolds a new TypeScript agent project on disk from CLI options and reports the outcome as an
 * exit code plus a message. ExecuteAsync first normalizes and validates the options in
 * ResolveOptions, then ScaffoldAsync prepares the output directory and writes each file produced
 * lazily by GenerateFiles. The Build* methods render file contents from the resolved options.
 * ToKebabCase and ToPascalCase derive the directory, package and class names from the agent name.
 * For non-null options, failures inside the try are mapped to exit codes by exception type rather
 * than propagated.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using WelsaTo.Cli.Models;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

public class AgentInitCommandHandler
{
    /// <summary>
    /// These numeric values are what ExecuteAsync stores in AgentInitCliResult.ExitCode.
    /// Cancellation shares code 3 with unexpected failures.
    /// </summary>
    public enum ExitCode
    {
        Success = 0,
        ValidationError = 1,
        FileSystemError = 2,
        UnexpectedError = 3,
    }

    private readonly ILogger<AgentInitCommandHandler> _logger;
    private const string AgentSdkPackageName = "@welsatoai/agent-sdk";

    public AgentInitCommandHandler(ILogger<AgentInitCommandHandler> logger)
    {
        _logger = logger;
    }

    public async Task<AgentInitCliResult> ExecuteAsync(AgentInitCliOptions options, CancellationToken ct)
    {
        // Thrown outside the try, so a null options argument escapes as an exception instead of
        // becoming a result.
        ArgumentNullException.ThrowIfNull(options);
        try
        {
            var resolved = ResolveOptions(options);
            await ScaffoldAsync(resolved, ct).ConfigureAwait(false);

            return new AgentInitCliResult
            {
                ExitCode = (int)ExitCode.Success,
                ResolvedOptions = resolved,
                Message = string.Format(CultureInfo.InvariantCulture, "Created WelsaTo agent project at '{0}'.", resolved.OutputDirectory)
            };
        }
        catch (AgentCliValidationException ex)
        {
            // Validation failures from either ResolveOptions or ScaffoldAsync, such as a non-empty
            // target directory without --force, land here with exit code 1 and are not logged.
            return new AgentInitCliResult
            {
                ExitCode = (int)ExitCode.ValidationError,
                ErrorMessage = ex.Message
            };
        }
        catch (AgentCliFileException ex)
        {
            // File errors carry the wrapped IO or access exception. Its message becomes
            // ErrorDetail, so the result holds both the path text and the underlying cause.
            return new AgentInitCliResult
            {
                ExitCode = (int)ExitCode.FileSystemError,
                ErrorMessage = ex.Message,
                ErrorDetail = ex.InnerException?.Message
            };
        }
        catch (OperationCanceledException)
        {
            // This catch must stay ahead of the general catch. Otherwise cancellation from
            // ThrowIfCancellationRequested or from the write call would be logged and reported as
            // an unexpected error.
            return new AgentInitCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Agent scaffolding cancelled."
            };
        }
        catch (Exception ex)
        {
            // Only this branch logs the exception with its stack trace; the result returned to the
            // caller carries just ex.Message.
            _logger.LogError(ex, "Unexpected error generating agent scaffolding.");
            return new AgentInitCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = string.Format(CultureInfo.InvariantCulture, "Unexpected error: {0}", ex.Message)
            };
        }
    }

    /// <summary>
    /// Trims and checks each option and derives the names used by the templates. Example: name '
    /// My Agent 2 ' becomes Name 'My Agent 2', PackageName 'my-agent-2' and ClassName 'MyAgent2'.
    /// With no output directory it gives the path &lt;current dir&gt;/my-agent-2.
    /// </summary>
    private static ResolvedAgentInitOptions ResolveOptions(AgentInitCliOptions options)
    {
        var name = options.Name?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new AgentCliValidationException("Agent name is required.");
        }

        // Language defaults when blank and is compared ignoring case, but the stored value is
        // always the default constant, so 'TypeScript' is accepted and normalized.
        var normalizedLanguage = string.IsNullOrWhiteSpace(options.Language)
            ? AgentInitCliOptions.DefaultLanguage
            : options.Language.Trim();

        if (!string.Equals(normalizedLanguage, AgentInitCliOptions.DefaultLanguage, StringComparison.OrdinalIgnoreCase))
        {
            throw new AgentCliValidationException("Unsupported language. Currently only 'typescript' is available.");
        }

        string outputDirectory;
        try
        {
            // The default directory name comes from the same kebab-case conversion as the package
            // name, so the default folder and the package name match. The validation exception
            // thrown inside this block is not caught by the filter below, which only wraps
            // path-format errors.
            if (string.IsNullOrWhiteSpace(options.OutputDirectory))
            {
                var directoryName = ToKebabCase(name);
                if (string.IsNullOrWhiteSpace(directoryName))
                {
                    throw new AgentCliValidationException("Agent name must contain alphanumeric characters to derive a directory name.");
                }

                // Resolved against the process working directory at call time. GetFullPath also
                // collapses segments such as '..'.
                outputDirectory = Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), directoryName));
            }
            else
            {
                // A user-supplied relative path is likewise resolved against the current
                // directory.
                outputDirectory = Path.GetFullPath(options.OutputDirectory!);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Path APIs throw these exceptions for malformed input. Rewrapping them gives exit
            // code 1 instead of an unexpected error.
            throw new AgentCliValidationException(string.Format(CultureInfo.InvariantCulture, "Invalid output directory: {0}", ex.Message));
        }

        // Checked again because an explicit output directory skips the earlier branch. For
        // example, name '!!!' combined with an explicit directory fails here.
        var packageName = ToKebabCase(name);
        if (string.IsNullOrWhiteSpace(packageName))
        {
            throw new AgentCliValidationException("Agent name must contain at least one alphanumeric character to derive a package name.");
        }

        // Never empty, because ToPascalCase prefixes 'Agent' when nothing usable remains.
        var className = ToPascalCase(name);
        var description = string.IsNullOrWhiteSpace(options.Description)
            ? string.Format(CultureInfo.InvariantCulture, "Generated WelsaTo agent project for {0}.", name)
            : options.Description!.Trim();

        // A blank author or repository becomes null. BuildManifest writes that as JSON null, and
        // BuildPackageJson writes it as an empty string.
        var author = string.IsNullOrWhiteSpace(options.Author) ? null : options.Author!.Trim();
        var repo = string.IsNullOrWhiteSpace(options.RepositoryUrl) ? null : options.RepositoryUrl!.Trim();

        return new ResolvedAgentInitOptions
        {
            Name = name,
            PackageName = packageName,
            ClassName = className,
            Description = description,
            Author = author,
            RepositoryUrl = repo,
            Language = AgentInitCliOptions.DefaultLanguage,
            OutputDirectory = outputDirectory,
            Force = options.Force
        };
    }

    /// <summary>
    /// Checks cancellation, prepares the output directory, then writes the files one at a time. An
    /// existing empty directory is reused without --force. With --force, generated files overwrite
    /// same-named ones, but other existing entries are left in place.
    /// </summary>
    private static async Task ScaffoldAsync(ResolvedAgentInitOptions options, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        if (Directory.Exists(options.OutputDirectory))
        {
            // Any stops at the first entry, so a large directory is not fully listed just to test
            // emptiness.
            if (!options.Force && Directory.EnumerateFileSystemEntries(options.OutputDirectory).Any())
            {
                throw new AgentCliValidationException(string.Format(CultureInfo.InvariantCulture,
                    "Directory '{0}' already exists. Use --force to overwrite.", options.OutputDirectory));
            }
        }
        else
        {
            try
            {
                // Also creates missing parent folders. IO and permission failures become
                // AgentCliFileException, which ExecuteAsync maps to exit code 2.
                Directory.CreateDirectory(options.OutputDirectory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new AgentCliFileException(string.Format(CultureInfo.InvariantCulture, "Failed to create '{0}'.", options.OutputDirectory), ex);
            }
        }

        // GenerateFiles is lazy, so each file's content is built just before it is written. If a
        // later write fails, files written earlier stay on disk.
        foreach (var file in GenerateFiles(options))
        {
            ct.ThrowIfCancellationRequested();
            var fullPath = Path.Combine(options.OutputDirectory, file.RelativePath);
            var directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory))
            {
                // Creates nested folders such as src and .github/workflows. An IO error here is
                // not wrapped, so it reaches the general handler as exit code 3.
                Directory.CreateDirectory(directory);
            }

            try
            {
                // Writes UTF-8 without a byte order mark. The token lets cancellation interrupt a
                // write that is in progress.
                await File.WriteAllTextAsync(fullPath, file.Content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), ct).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                throw new AgentCliFileException(string.Format(CultureInfo.InvariantCulture, "Failed to write '{0}'.", fullPath), ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new AgentCliFileException(string.Format(CultureInfo.InvariantCulture, "Failed to write '{0}': {1}", fullPath, ex.Message), ex);
            }
        }
    }

    /// <summary>
    /// Yields eight files in a fixed order. Nested paths use Path.Combine so separators match the
    /// host, and a new template file needs its own yield here.
    /// </summary>
    private static IEnumerable<AgentTemplateFile> GenerateFiles(ResolvedAgentInitOptions options)
    {
        yield return new AgentTemplateFile("README.md", BuildReadme(options));
        yield return new AgentTemplateFile("welsato-agent.json", BuildManifest(options));
        yield return new AgentTemplateFile("package.json", BuildPackageJson(options));
        yield return new AgentTemplateFile("tsconfig.json", BuildTsConfig());
        yield return new AgentTemplateFile(Path.Combine("src", "index.ts"), BuildIndexTs(options));
        yield return new AgentTemplateFile(".gitignore", BuildGitIgnore());
        yield return new AgentTemplateFile("Dockerfile", BuildDockerfile());
        yield return new AgentTemplateFile(Path.Combine(".github", "workflows", "agent-ci.yml"), BuildWorkflowYaml(options));
    }

    private static string BuildReadme(ResolvedAgentInitOptions options)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"# {options.Name}");
        builder.AppendLine();
        builder.AppendLine(options.Description);
        builder.AppendLine();
        builder.AppendLine("## Getting started");
        builder.AppendLine();
        builder.AppendLine("```bash");
        builder.AppendLine("npm install");
        builder.AppendLine("npm run build");
        builder.AppendLine("npm test");
        builder.AppendLine("```");
        builder.AppendLine();
        builder.AppendLine("## Next steps");
        builder.AppendLine();
        builder.AppendLine("- Update `welsato-agent.json` with accurate capabilities and metadata.");
        builder.AppendLine("- Implement your agent logic in `src/index.ts`.");
        builder.AppendLine("- Register the agent with WelsaTo using the upcoming deployment tooling.");
        return builder.ToString();
    }

    /// <summary>
    /// Streams the manifest through Utf8JsonWriter. The inner using block disposes the writer
    /// before the buffer is read, so no output stays unflushed. Property order in the output
    /// follows the order of the write calls.
    /// </summary>
    private static string BuildManifest(ResolvedAgentInitOptions options)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("$schema", "https://agent-platform.example/schemas/agent-manifest.v1.json");
            writer.WriteString("schemaVersion", "1.0.0");
            writer.WriteString("name", options.Name);
            writer.WriteString("package", options.PackageName);
            writer.WriteString("version", "0.1.0");
            writer.WriteString("description", options.Description);
            writer.WriteString("language", AgentInitCliOptions.DefaultLanguage);
            writer.WriteString("entryPoint", "dist/index.js");
            writer.WritePropertyName("capabilities");
            writer.WriteStartArray();
            writer.WriteStringValue("work.refactor");
            writer.WriteEndArray();
            writer.WritePropertyName("requiredScopes");
            writer.WriteStartArray();
            writer.WriteStringValue("workspace.read");
            writer.WriteStringValue("tasks.write");
            writer.WriteEndArray();
            writer.WritePropertyName("runtime");
            writer.WriteStartObject();
            writer.WriteString("type", "node");
            writer.WriteString("version", "20");
            writer.WriteEndObject();
            writer.WritePropertyName("telemetry");
            writer.WriteStartObject();
            writer.WriteBoolean("enabled", true);
            writer.WriteEndObject();
            writer.WritePropertyName("metadata");
            writer.WriteStartObject();
            // An absent author or repository is written as an explicit null, so the metadata
            // object always has both keys.
            if (options.Author is not null)
            {
                writer.WriteString("author", options.Author);
            }
            else
            {
                writer.WriteNull("author");
            }

            if (options.RepositoryUrl is not null)
            {
                writer.WriteString("repository", options.RepositoryUrl);
            }
            else
            {
                writer.WriteNull("repository");
            }
            writer.WriteString("license", "MIT");
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.Flush();
        }

        stream.Position = 0;
        // The buffer is decoded as UTF-8 and a trailing newline is appended, like the other
        // generated JSON files.
        return Encoding.UTF8.GetString(stream.ToArray()) + Environment.NewLine;
    }

    /// <summary>
    /// Builds package.json as a JsonObject tree. Property order follows insertion order, and the
    /// SDK dependency key comes from AgentSdkPackageName so it matches the import in index.ts.
    /// </summary>
    private static string BuildPackageJson(ResolvedAgentInitOptions options)
    {
        var root = new JsonObject
        {
            ["name"] = options.PackageName,
            ["version"] = "0.1.0",
            ["description"] = options.Description,
            ["main"] = "dist/index.js",
            ["types"] = "dist/index.d.ts",
            ["type"] = "module"
        };

        root["scripts"] = new JsonObject
        {
            ["build"] = "tsc --build",
            ["lint"] = "eslint \"src/**/*.ts\"",
            ["test"] = "vitest",
            ["prepare"] = "npm run build"
        };

        var keywords = new JsonArray
        {
            "welsato",
            "agent"
        };
        root["keywords"] = keywords;
        // Unlike the manifest, missing values here are empty strings rather than null.
        root["author"] = options.Author ?? string.Empty;
        root["repository"] = options.RepositoryUrl ?? string.Empty;
        root["license"] = "MIT";

        root["dependencies"] = new JsonObject
        {
            [AgentSdkPackageName] = "^0.1.0"
        };

        root["devDependencies"] = new JsonObject
        {
            ["@types/node"] = "^20.14.0",
            ["eslint"] = "^9.5.0",
            ["typescript"] = "^5.5.0",
            ["vitest"] = "^2.0.0"
        };

        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + Environment.NewLine;
    }

    private static string BuildTsConfig()
    {
        var root = new JsonObject();
        var compilerOptions = new JsonObject
        {
            ["target"] = "ES2022",
            ["module"] = "ES2022",
            ["moduleResolution"] = "NodeNext",
            ["outDir"] = "dist",
            ["rootDir"] = "src",
            ["declaration"] = true,
            ["sourceMap"] = true,
            ["strict"] = true,
            ["esModuleInterop"] = true
        };

        root["compilerOptions"] = compilerOptions;
        // The params constructor of JsonArray creates a one-element include list.
        root["include"] = new JsonArray("src/**/*.ts");

        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + Environment.NewLine;
    }

    /// <summary>
    /// The name is written as a JSON string, which is also a valid TypeScript string literal, so
    /// a double quote or backslash in it is escaped.
    /// </summary>
    private static string BuildIndexTs(ResolvedAgentInitOptions options)
    {
        var builder = new StringBuilder();
        builder.AppendLine("import { defineAgent } from \"@welsatoai/agent-sdk\";");
        builder.AppendLine();
        builder.AppendLine("export default defineAgent({");
        builder.AppendLine($"    name: {JsonSerializer.Serialize(options.Name)},");
        builder.AppendLine("    async execute(context) {");
        // ClassName holds only letters and digits from ToPascalCase, so it sits inside the
        // double-quoted string without escaping.
        builder.AppendLine($"        context.logger.info(\"{options.ClassName} executed.\");");
        builder.AppendLine("        // TODO: implement agent logic using context inputs and WelsaTo APIs.");
        builder.AppendLine("    }");
        builder.AppendLine("});");
        return builder.ToString();
    }

    private static string BuildGitIgnore()
    {
        return "node_modules/\ncoverage/\ndist/\n.env\n.DS_Store\n*.log\n";
    }

    private static string BuildDockerfile()
    {
        // The Dockerfile text is fixed; only the final newline follows the host platform.
        return "# syntax=docker/dockerfile:1\nFROM mcr.microsoft.com/devcontainers/javascript-node:0-20\n\nWORKDIR /workspace\nCOPY package*.json ./\nRUN npm install --omit=optional\nCOPY . .\nRUN npm run build\n\nCMD [ \"node\", \"dist/index.js\" ]" + Environment.NewLine;
    }

    private static string BuildWorkflowYaml(ResolvedAgentInitOptions options)
    {
        // The workflow name goes through JSON serialization because a JSON string is also a valid
        // YAML double-quoted scalar. Colons or quotes in the agent name therefore stay inside the
        // value. For example, name 'Bot: v2' gives name: "Bot: v2 CI".
        var lines = new[]
        {
            $"name: {JsonSerializer.Serialize(options.Name + " CI")}",
            string.Empty,
            "on:",
            "  push:",
            "    branches: [ main ]",
            "  pull_request:",
            "    branches: [ main ]",
            string.Empty,
            "jobs:",
            "  build:",
            "    runs-on: ubuntu-latest",
            "    steps:",
            "      - uses: actions/checkout@v4",
            "      - uses: actions/setup-node@v4",
            "        with:",
            "          node-version: '20'",
            "      - name: Install dependencies",
            "        run: npm ci",
            "      - name: Lint",
            "        run: npm run lint",
            "      - name: Test",
            "        run: npm test",
            "      - name: Build",
            "        run: npm run build"
        };

        // Joined with the host's newline, so line endings differ between platforms, unlike the
        // fixed \n used by BuildGitIgnore.
        return string.Join(Environment.NewLine, lines) + Environment.NewLine;
    }

    /// <summary>
    /// Lowercases letters and digits and collapses each run of other characters into one hyphen. A
    /// leading run is dropped by the Length check and a trailing one by Trim. Example: '  My__Cool
    /// Agent!' gives 'my-cool-agent'. char.IsLetterOrDigit accepts non-ASCII letters, so those are
    /// kept too.
    /// </summary>
    private static string ToKebabCase(string value)
    {
        var builder = new StringBuilder();
        var lastWasSeparator = false;

        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(char.ToLowerInvariant(ch));
                lastWasSeparator = false;
            }
            else if (!lastWasSeparator && builder.Length > 0)
            {
                builder.Append('-');
                lastWasSeparator = true;
            }
        }

        return builder.ToString().Trim('-');
    }

    /// <summary>
    /// Splits on any character that is not a letter or digit, then capitalizes each segment's first
    /// character and lowercases the rest. So 'my cool-agent' becomes 'MyCoolAgent', and 'HTTP
    /// client' becomes 'HttpClient'.
    /// </summary>
    private static string ToPascalCase(string value)
    {
        var segments = new List<string>();
        var current = new StringBuilder();

        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
            {
                current.Append(ch);
            }
            else if (current.Length > 0)
            {
                segments.Add(current.ToString());
                current.Clear();
            }
        }

        if (current.Length > 0)
        {
            segments.Add(current.ToString());
        }

        var builder = new StringBuilder();
        foreach (var segment in segments.Where(segment => segment.Length > 0))
        {
            builder.Append(char.ToUpperInvariant(segment[0]));
            if (segment.Length > 1)
            {
                builder.Append(segment[1..].ToLowerInvariant());
            }
        }

        var pascal = builder.ToString();
        // An empty result, or one starting with a digit, gets the 'Agent' prefix. For example, '42
        // bots' gives 'Agent42Bots' and '!!!' gives 'Agent'.
        if (string.IsNullOrWhiteSpace(pascal) || !char.IsLetter(pascal[0]))
        {
            pascal = "Agent" + pascal;
        }

        return pascal;
    }
}
