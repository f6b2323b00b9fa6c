/*
 * Starts one API stub process for the whole test run and runs the CLI against it. The first read
 * of Instance builds it through Lazy: it picks a free loopback port, starts the stub DLL with
 * dotnet from the matching build-output folder, and polls until the stub answers HTTP. Run then
 * supplies the base URL, an access token and a fresh profile file, and the caller's entries take
 * precedence over these.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace WelsaTo.Cli.Tests;

/// <summary>
/// The stand-in API server, started once for the whole test run on a free loopback port.
/// </summary>
public sealed class StubServer
{
    public const string AcmeWorkspace = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";
    public const string AcmeToken = "tok-acme-admin";
    public const string SigningKey = "test-signing-key-0123456789abcdef";

    private static readonly Lazy<StubServer> Shared = new(() => new StubServer());

    private readonly Process _process;

    public static StubServer Instance => Shared.Value;

    public string BaseUrl { get; }

    private StubServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";

        // Relies on the stub's build output mirroring the test project's path, so swapping that
        // path segment finds it.
        var stubDirectory = AppContext.BaseDirectory.Replace(
            Path.Combine("tests", "WelsaTo.Cli.Tests"), Path.Combine("stubs", "WelsaTo.Api.Stub"));
        var start = new ProcessStartInfo("dotnet")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = stubDirectory
        };
        start.ArgumentList.Add(Path.Combine(stubDirectory, "WelsaTo.Api.Stub.dll"));
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add(BaseUrl);
        start.Environment["Rbac__SigningKey"] = SigningKey;
        start.Environment["Logging__LogLevel__Default"] = "Warning";
        _process = Process.Start(start)!;
        // Empty handlers with asynchronous reading drain the redirected pipes, so the stub cannot
        // block on a full output buffer.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Kill(true) ends the whole process tree when the test host exits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => _process.Kill(true);

        using var client = new HttpClient();
        // Up to 100 tries 200 ms apart, about 20 seconds; any HTTP response counts as ready, since
        // only connection failures are caught.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                client.GetAsync(BaseUrl + "api/auth/context").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException)
            {
                Thread.Sleep(200);
            }
        }

        throw new InvalidOperationException("The stand-in API server did not start.");
    }

    /// <summary>
    /// Runs welsato against the stand-in with a fresh profile file, as the Acme admin.
    /// </summary>
    public CliRun Run(params string[] args) => Run(new Dictionary<string, string?>(), args);

    public CliRun Run(Dictionary<string, string?> environment, params string[] args)
    {
        var env = new Dictionary<string, string?>
        {
            ["WELSATO__API__BASE_URL"] = BaseUrl,
            ["WELSATO__ACCESS__TOKEN"] = AcmeToken,
            ["WELSATO__PROFILE__FILE"] = Path.Combine(CliRunner.TempPath("welsato-"), "config.json")
        };
        // Caller entries replace defaults with the same key, such as a different
        // WELSATO__API__BASE_URL.
        foreach (var (key, value) in environment)
        {
            env[key] = value;
        }

        return CliRunner.Run(env, null, args);
    }
}
