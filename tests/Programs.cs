using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Xunit;

/// <summary>
/// Runs the two built programs under mono as separate processes, the way their callers run them: each with its own
/// LOCALAPPDATA, the stand-ins for taskkill and kernel32 in reach, and no display, so that a dialog shows up as an
/// exception on standard error instead of waiting for a click.
/// </summary>
static class Programs
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public static readonly string Helper = Path.Combine(Root, "InstallerUpdateHelper", "bin", "Debug", "net48", "InstallerUpdateHelper.exe");

    static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "stubs", "install-copy")) ? folder : FindRoot(Path.GetDirectoryName(folder)!);

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "aramhunter-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    public static string Sha256(string text) => Sha256(Encoding.UTF8.GetBytes(text));

    /// <summary>Lays out an installed copy with the installer's stand-in and returns the launcher in it.</summary>
    public static string InstallCopy()
    {
        var copy = NewFolder();
        using (var installer = Process.Start("bash", [Path.Combine(Root, "stubs", "install-copy"), copy]))
        {
            installer.WaitForExit();
            Assert.Equal(0, installer.ExitCode);
        }
        return Path.Combine(copy, "ARAMHunter.exe");
    }

    /// <summary>
    /// Returns the exited process. Its standard streams are pipes of their own, which a session that the program
    /// leaves running may keep open: read standard error only where no session was started.
    /// </summary>
    public static Process Run(string localAppData, string exe, params string[] args)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(exe);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["LOCALAPPDATA"] = localAppData;
        start.Environment["LD_PRELOAD"] = Path.Combine(Root, "stubs", "kernel32.so");
        start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + start.Environment["PATH"];
        start.Environment.Remove("DISPLAY");
        var process = Process.Start(start)!;
        Assert.True(process.WaitForExit(60000), "the program did not exit");
        return process;
    }
}
