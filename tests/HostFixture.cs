/*
 * Starts two helper server processes and an in-process web host wired to them, for one collection
 * of tests run one after another, and shuts all of them down afterwards. InitializeAsync picks
 * loopback ports and launches the built EConomicApi and LicenseServer assemblies with dotnet. It
 * then passes their URLs to NopHostApp.Build as configuration, starts the host and polls the two
 * processes until they answer. Tests reach the host through Http, which keeps cookies across
 * requests, and through service scopes from Scope and Get. HostCollection makes every class marked
 * with the "host" collection share one fixture instance.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using NopHost;

namespace EConomicIntegration.Tests;

/// <summary>
/// One host for the tests: the stand-in e-conomic and licence servers as processes on free loopback ports,
/// and the host site built in a fresh content root, loading the plug-in from stubs/NopHost/Plugins.
/// </summary>
public sealed class HostFixture : IAsyncLifetime
{
    /// <summary>
    /// Every process StartStandIn launches is kept here so DisposeAsync can kill each one together
    /// with its child processes.
    /// </summary>
    private readonly List<Process> _processes = new();

    /// <summary>
    /// Computed once by the static initializer, by walking up from the folder of the test binaries.
    /// </summary>
    public static string RepoRoot { get; } = FindRepoRoot();

    public WebApplication App { get; private set; }
    public string BaseUrl { get; private set; }
    public string EConomicUrl { get; private set; }
    /// <summary>
    /// A new temporary directory per fixture, so the host starts with its own App_Data;
    /// InstallTests opens the SQLite file App_Data/nop.db under it directly.
    /// </summary>
    public string ContentRoot { get; } = Directory.CreateTempSubdirectory("nophost-").FullName;
    public HttpClient Http { get; private set; }
    /// <summary>
    /// The same tokens go to the EConomicApi process on its command line and into the plug-in's
    /// settings, so the plug-in's connection test against that process can pass.
    /// </summary>
    public const string Secret = "test-secret";
    public const string Grant = "test-grant";

    public async Task InitializeAsync()
    {
        // The two server URLs must exist before Build, because they are handed to the host as
        // configuration.
        EConomicUrl = StartStandIn("EConomicApi", $"--AppSecretToken={Secret}", $"--AgreementGrantToken={Grant}");
        var licenceUrl = StartStandIn("LicenseServer");
        BaseUrl = $"http://127.0.0.1:{FreePort()}";
        App = NopHostApp.Build(new[]
        {
            $"--urls={BaseUrl}", "--Nop:RunTasks=false", $"--EConomic:RestBase={EConomicUrl}/", $"--EConomic:LicenseServer={licenceUrl}"
        }, ContentRoot, Path.Combine(RepoRoot, "stubs", "NopHost", "Plugins"));
        await App.StartAsync();
        // The cookie container carries the session's cookies from one request to the next, which
        // the admin form posts and their anti-forgery tokens depend on; redirects are followed so
        // a post yields the page it ends on.
        Http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = true }) { BaseAddress = new Uri(BaseUrl) };
        // Only the two external processes are polled; the in-process host is already listening
        // once StartAsync has returned.
        foreach (var url in new[] { EConomicUrl, licenceUrl })
            await WaitForAsync(url);
    }

    public async Task DisposeAsync()
    {
        // The null checks cover an InitializeAsync that failed before Http or App was set.
        Http?.Dispose();
        if (App != null)
            await App.DisposeAsync();
        foreach (var process in _processes)
        {
            // Kill(true) ends the whole process tree; an InvalidOperationException is swallowed so
            // the remaining processes are still killed and disposed.
            try { process.Kill(true); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }

    /// <summary>
    /// Callers dispose the returned scope; scoped services such as repositories resolved through
    /// Get live only as long as it.
    /// </summary>
    public IServiceScope Scope() => App.Services.CreateScope();

    public T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    private string StartStandIn(string project, params string[] args)
    {
        var url = $"http://127.0.0.1:{FreePort()}";
        // Takes the folder two levels above the test binaries: ".../bin/Debug/net10.0/" is trimmed
        // to ".../bin/Debug/net10.0", its parent is ".../bin/Debug", and the name is "Debug". The
        // helper servers are therefore loaded from the same build configuration as the tests.
        var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))); // bin/<configuration>/net10.0
        var dll = Path.Combine(RepoRoot, "stubs", project, "bin", configuration, "net10.0", project + ".dll");
        // Output and error are redirected and drained asynchronously into empty handlers, so the
        // child process cannot block on full output pipes.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        info.ArgumentList.Add(dll);
        info.ArgumentList.Add($"--urls={url}");
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        var process = Process.Start(info)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
        return url;
    }

    private static async Task WaitForAsync(string url)
    {
        using var client = new HttpClient();
        // Up to 100 tries 100 ms apart, about ten seconds. Any HTTP response, even an error
        // status, counts as ready, because only connection failures are caught.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                await client.GetAsync(url);
                return;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(100);
            }
        }
        throw new TimeoutException(url);
    }

    /// <summary>
    /// Binding port 0 lets the operating system pick a free loopback port, which is read back and
    /// released so a server can bind it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up until a folder holding EConomicIntegration.slnx is found; reaching the root
        // without one throws DirectoryNotFoundException.
        while (directory != null && !File.Exists(Path.Combine(directory.FullName, "EConomicIntegration.slnx")))
            directory = directory.Parent;
        return directory?.FullName ?? throw new DirectoryNotFoundException("repository root");
    }
}

/// <summary>
/// Classes marked [Collection("host")] share one HostFixture and never run in parallel, because
/// they share one database, one set of settings and one set of server processes.
/// </summary>
[CollectionDefinition("host", DisableParallelization = true)]
public class HostCollection : ICollectionFixture<HostFixture>
{
}
