/*
 * Tests that run an installed copy of the launcher as a separate mono process and judge it by exit
 * codes, standard error and the files it writes under the data root. xUnit builds a new instance
 * for each test, so the field initializers give every test its own LOCALAPPDATA and its own fresh
 * copy. StartSession starts a session that ends itself and returns its single run folder; later
 * launches in the same test then meet that running session. Standard error is read only where no
 * session was started, because a running session may keep the pipe open.
 */
using System.Text.Json;
using Xunit;

/// <summary>Jobs L1 to L5: the launcher of an installed copy, each test with its own copy and data root.</summary>
public class LauncherTests
{
    /// <summary>
    /// Initialized once per test instance, so no state leaks between tests.
    /// </summary>
    readonly string localAppData = Programs.NewFolder();
    readonly string launcher = Programs.InstallCopy();

    /// <summary>
    /// Derived from LOCALAPPDATA; the elevated stop test hashes this exact path to build the pipe
    /// name.
    /// </summary>
    string DataRoot => Path.Combine(localAppData, "ARAMHunter", "data");

    /// <summary>
    /// The app folder sits beside the launcher; tests overwrite files here to make startup or
    /// verification fail.
    /// </summary>
    string App => Path.Combine(Path.GetDirectoryName(launcher)!, "app");

    int Launch(params string[] args)
    {
        using var process = Programs.Run(localAppData, launcher, args);
        return process.ExitCode;
    }

    /// <summary>Runs the launcher where no session starts, so standard error can be read to its end.</summary>
    (int ExitCode, string Errors) LaunchWithoutSession(params string[] args)
    {
        using var process = Programs.Run(localAppData, launcher, args);
        return (process.ExitCode, process.StandardError.ReadToEnd());
    }

    /// <summary>Starts a session that ends by itself, and returns its run folder.</summary>
    string StartSession(params string[] args)
    {
        // The 30-second auto exit lets the session end without a stop command. Assert.Single fails
        // if there are zero run folders or more than one.
        Assert.Equal(0, Launch(["--auto-exit-seconds=30", .. args]));
        return Assert.Single(Directory.GetDirectories(Path.Combine(DataRoot, "reports")));
    }

    static JsonElement ReadJson(string file) => JsonDocument.Parse(File.ReadAllText(file)).RootElement;

    [Fact]
    public void CheckNotRunningTellsWhetherASessionServesThePipe()
    {
        Assert.Equal(0, Launch("--check-not-running"));
        StartSession();
        // 20 is the exit code for a running session, distinct from the 1 used for failures.
        Assert.Equal(20, Launch("--check-not-running"));
    }

    [Fact]
    public void StartWaitsForTheRuntimeAndActivatesTheRunningSession()
    {
        var run = StartSession("--source-exe=old.exe");
        var ready = ReadJson(Path.Combine(run, "launcher-ready.json"));
        Assert.Equal(Path.GetFileName(run), ready.GetProperty("runId").GetString());
        Assert.Equal(Path.GetFullPath("old.exe"), ready.GetProperty("sourceExe").GetString());

        // A second start finds the session: the skin editor leaves it alone, a plain start brings it forward.
        Assert.Equal(0, Launch("--skin-editor"));
        Assert.Equal(0, Launch());
        var requests = Path.Combine(run, "session-requests.txt");
        // The running session writes the request file after the launcher has exited, so this polls
        // up to 50 times 100 ms, about 5 seconds.
        for (var tries = 0; tries < 50 && !File.Exists(requests); tries++) Thread.Sleep(100);
        Assert.Equal(["activate"], File.ReadAllLines(requests));
        // Still one run folder: neither second launch started a new run.
        Assert.Single(Directory.GetDirectories(Path.Combine(DataRoot, "reports")));
    }

    [Fact]
    public void StartFailuresShowTheErrorDialog()
    {
        // A zero auto-exit value is rejected before anything is created, as the missing data root
        // below confirms.
        var badArgument = LaunchWithoutSession("--auto-exit-seconds=0");
        Assert.Equal(1, badArgument.ExitCode);
        Assert.Contains("MessageBox.Show", badArgument.Errors);
        Assert.False(Directory.Exists(DataRoot));

        // A runtime that fails before it is ready leaves no error file of its own, so the launcher writes one.
        File.WriteAllText(Path.Combine(App, "launcher", "launcher.cjs"), "process.exit(3);");
        var failed = LaunchWithoutSession();
        Assert.Equal(1, failed.ExitCode);
        Assert.Contains("MessageBox.Show", failed.Errors);
        var run = Assert.Single(Directory.GetDirectories(Path.Combine(DataRoot, "reports")));
        // The runtime's exit code 3 from the replaced script is carried into the error file the
        // launcher wrote.
        Assert.Equal(3, ReadJson(Path.Combine(run, "launcher-startup-error.json")).GetProperty("exitCode").GetInt32());
    }

    [Fact]
    public void ForceStopEndsTheSessionProcess()
    {
        var run = StartSession();
        var pid = ReadJson(Path.Combine(run, "launcher-ready.json")).GetProperty("pid").GetInt32();
        Assert.Equal(0, Launch("--force-stop-running"));
        // The process's /proc entry is gone once the stop returns, so the process has already
        // ended.
        Assert.False(Directory.Exists("/proc/" + pid));
        Assert.Equal(0, Launch("--check-not-running"));
    }

    [Fact]
    public void ElevatedStopAcceptsOnlyTheExactPipeName()
    {
        // The pipe name is "ARAMHunter-" plus the lowercase hex SHA-256 of the lowercased data
        // root; the uppercase form is refused with 1, so the name must match exactly.
        var hash = Programs.Sha256(DataRoot.ToLowerInvariant());
        Assert.Equal(1, Launch("--force-stop-running-elevated", "ARAMHunter-" + hash.ToUpperInvariant()));
        Assert.Equal(0, Launch("--force-stop-running-elevated", "ARAMHunter-" + hash));
    }

    [Fact]
    public void VerifyLaunchReturnsTheCheckResultWithoutADialog()
    {
        var output = Path.Combine(DataRoot, "work", "installed-check.json");
        // An empty standard error with exit 0 means no dialog was raised.
        Assert.Equal((0, ""), LaunchWithoutSession("--verify-launch"));
        Assert.True(ReadJson(output).GetProperty("packageJson").GetBoolean());

        // A lone "{" is not valid JSON, so the package check turns false and the exit code becomes
        // 1.
        File.WriteAllText(Path.Combine(App, "package.json"), "{");
        Assert.Equal((1, ""), LaunchWithoutSession("--verify-launch"));
        Assert.False(ReadJson(output).GetProperty("packageJson").GetBoolean());

        // An unknown extra argument and a missing distribution.json each fail with 1, still
        // without error output.
        Assert.Equal((1, ""), LaunchWithoutSession("--verify-launch", "--unknown"));
        File.Delete(Path.Combine(App, "distribution.json"));
        Assert.Equal((1, ""), LaunchWithoutSession("--verify-launch"));
    }
}
