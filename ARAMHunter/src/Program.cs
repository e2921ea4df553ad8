/*
 * Starts an installed desktop app by running its bundled Electron executable in Node mode against
 * a launcher script, and also answers installer checks that detect or end a running session. Main
 * first handles the installer switches, then parses flags, reads distribution.json to choose a
 * plain or ASAR layout, relaunches itself elevated when not an administrator, and starts the
 * runtime. A running session is detected through a named pipe whose name is derived from a hash of
 * the per-user data folder, so every entry point that builds that name must agree on it. During a
 * normal launch the code polls a per-run report folder for a ready file, and on an early exit or a
 * timeout it turns the child's error files into a message box.
 */
using System;
using System.Web.Script.Serialization;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

static class InstalledLauncher
{
    /// <summary>
    /// Win32 call that gives the process id of the server end of a connected pipe, used to find
    /// which process owns the session pipe.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetNamedPipeServerProcessId", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);

    /// <summary>
    /// Builds the text shown to the user. It starts from an exit-code or still-starting message,
    /// then checks three error files in order. The first one that exists, is at most 64 KiB and
    /// parses as a JSON object wins, and its "message" field replaces the text when present. If
    /// none qualifies, it writes its own record to launcher-startup-error.json and points to it; if
    /// that write fails too, the bare message is returned.
    /// </summary>
    internal static string FailureMessage(string runDir, int? exitCode)
    {
        string message = exitCode.HasValue ? "启动进程已退出，退出码：" + exitCode.Value + "。" : "启动尚未完成，请稍候再试。";
        foreach (var name in new[] { "launcher-failure.json", "startup-error.json", "error.json" })
        {
            var file = Path.Combine(runDir, name);
            // The size limit keeps a large file from being read whole; a file that fails to parse
            // is skipped silently and the next name is tried.
            if (File.Exists(file) && new FileInfo(file).Length <= 65536)
            {
                try
                {
                    var detail = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
                    if (detail.ContainsKey("message")) message = "启动失败：" + Convert.ToString(detail["message"]);
                    return message + "\n\n错误记录：\n" + file;
                }
                catch { }
            }
        }
        try
        {
            Directory.CreateDirectory(runDir);
            var file = Path.Combine(runDir, "launcher-startup-error.json");
            File.WriteAllText(
                file,
                new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    { "message", message },
                    { "exitCode", exitCode },
                    { "timestamp", DateTime.UtcNow.ToString("o") }
                }),
                new UTF8Encoding(false));
            return message + "\n\n错误记录：\n" + file;
        }
        catch { return message; }
    }
    /// <summary>
    /// Exit code 20 is also what CheckNotRunning returns when a session pipe answers; Main treats a
    /// child exiting with it as a second instance rather than a failure.
    /// </summary>
    internal static bool IsAlreadyRunningExit(int code) { return code == 20; }

    /// <summary>
    /// Removes the listed variables from the environment the runtime inherits, and sets
    /// ELECTRON_RUN_AS_NODE so electron.exe runs the launcher script as plain Node.
    /// </summary>
    internal static void CleanEnvironment(ProcessStartInfo start)
    {
        foreach (var name in new[] { "OVERWOLF_APP_UID", "ELECTRON_RENDERER_URL", "NODE_OPTIONS", "NODE_PATH", "ELECTRON_NO_ASAR" })
            start.EnvironmentVariables.Remove(name);
        start.EnvironmentVariables["ELECTRON_RUN_AS_NODE"] = "1";
    }

    /// <summary>
    /// LOCALAPPDATA wins when set; the shell folder is used only when it is missing or empty.
    /// </summary>
    private static string InstalledDataRoot()
    {
        var root = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        if (string.IsNullOrEmpty(root)) root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "ARAMHunter", "data");
    }

    /// <summary>
    /// The result is "ARAMHunter-" plus 64 lowercase hex characters of the SHA-256 of the
    /// lower-cased data path, which is exactly the shape the elevated switch's regex accepts.
    /// Lower-casing maps paths that differ only in case to one name.
    /// </summary>
    private static string SessionPipeName()
    {
        string hash;
        using (var sha = SHA256.Create())
            hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(InstalledDataRoot().ToLowerInvariant()))).Replace("-", "").ToLowerInvariant();
        return "ARAMHunter-" + hash;
    }

    /// <summary>
    /// Returns 0 when nothing is listening and 20 when a session exists. A timeout on the 500 ms
    /// connect means no server; a successful connect, access denied or another IO error all mean a
    /// pipe exists, so they count as running.
    /// </summary>
    private static int CheckNotRunning(string pipeName)
    {
        try
        {
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                pipe.Connect(500);
            }
            return 20;
        }
        catch (TimeoutException)
        {
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            return 20;
        }
        catch (IOException)
        {
            return 20;
        }
    }

    /// <summary>
    /// Connects to the session pipe, asks Windows for the server's process id, kills that process
    /// tree with taskkill, and then re-checks with CheckNotRunning, so the result is 0 only once
    /// the pipe is gone. A connect timeout means no server was listening and goes straight to the
    /// re-check. An unknown, zero or own process id, a failed or slow taskkill, or any other
    /// exception yields 1.
    /// </summary>
    private static int ForceStopRunning(string pipeName)
    {
        try
        {
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                pipe.Connect(1000);
                uint pid;
                if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out pid) || pid == 0 || pid == Process.GetCurrentProcess().Id)
                    return 1;
                // The checked cast throws on ids above int.MaxValue, which lands in the catch-all
                // and returns 1.
                var child = Process.GetProcessById(checked((int)pid));
                try
                {
                    // Reading Handle throws when the process cannot be opened, and that ends in
                    // the outer catch with a result of 1.
                    var handle = child.Handle;
                    if (!child.HasExited)
                    {
                        var stop = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "taskkill.exe"), "/PID " + pid + " /T /F");
                        stop.UseShellExecute = false;
                        stop.CreateNoWindow = true;
                        using (var stopper = Process.Start(stop))
                        {
                            // Both taskkill and the target process get 10 seconds each; running
                            // over either limit counts as failure.
                            if (!stopper.WaitForExit(10000) || stopper.ExitCode != 0) return 1;
                        }
                        if (!child.WaitForExit(10000)) return 1;
                    }
                }
                finally { child.Dispose(); }
            }
            return CheckNotRunning(pipeName);
        }
        catch (TimeoutException) { return CheckNotRunning(pipeName); }
        catch { return 1; }
    }

    /// <summary>
    /// Tries the stop as the current user first. If that fails and this copy is neither flagged
    /// elevated nor an administrator, it relaunches this executable with runas and the pipe name,
    /// then returns that child's exit code. The elevated flag keeps the relaunched copy from
    /// relaunching again.
    /// </summary>
    private static int StopForInstaller(string pipeName, bool elevated)
    {
        var code = ForceStopRunning(pipeName);
        if (code == 0 || elevated || new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) return code;
        try
        {
            var start = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "--force-stop-running-elevated " + Quote(pipeName));
            start.UseShellExecute = true;
            start.Verb = "runas";
            using (var child = Process.Start(start))
            {
                child.WaitForExit();
                return child.ExitCode;
            }
        }
        catch { return 1; }
    }

    /// <summary>
    /// Writes a single UTF-8 verb to the session pipe and reads no reply, so true means only that
    /// the bytes were written after the 1-second connect.
    /// </summary>
    internal static bool SendSessionRequest(string verb)
    {
        try
        {
            using (var pipe = new NamedPipeClientStream(".", SessionPipeName(), PipeDirection.InOut))
            {
                pipe.Connect(1000);
                var bytes = Encoding.UTF8.GetBytes(verb);
                pipe.Write(bytes, 0, bytes.Length);
                pipe.Flush();
                return true;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Asks the runtime to stop by writing a cancel file into the run folder and waits up to 15
    /// seconds, then force-kills the process tree and waits 10 more. A failed file write is ignored
    /// so the kill still happens.
    /// </summary>
    private static void CancelStartup(Process child, string runDir)
    {
        try { File.WriteAllText(Path.Combine(runDir, "launcher-cancel"), "cancel"); } catch { }
        if (child.WaitForExit(15000)) return;
        if (!child.HasExited)
        {
            var kill = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "taskkill.exe"), "/PID " + child.Id + " /T /F");
            kill.UseShellExecute = false;
            kill.CreateNoWindow = true;
            using (var killer = Process.Start(kill)) killer.WaitForExit(10000);
            child.WaitForExit(10000);
        }
    }

    /// <summary>
    /// Wraps a value in double quotes using the Windows command-line rule: backslashes are doubled
    /// only when a quote or the closing quote follows them. Example: a\"b gives "a\\\"b", because
    /// the one pending backslash before the quote becomes 2*1+1 = 3; C:\dir\ gives "C:\dir\\",
    /// because the trailing backslash is doubled before the closing quote.
    /// </summary>
    private static string Quote(string value)
    {
        var escaped = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in value)
        {
            if (c == '\\') { backslashes++; continue; }
            if (c == '"') escaped.Append('\\', backslashes * 2 + 1);
            else escaped.Append('\\', backslashes);
            backslashes = 0;
            escaped.Append(c);
        }
        escaped.Append('\\', backslashes * 2);
        return escaped.Append('"').ToString();
    }

    /// <summary>
    /// Exit codes: 0 for success or a hand-off to a running session, 1 for errors, 20 from
    /// --check-not-running when a session exists, or the elevated or verify child's own code.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--check-not-running") return CheckNotRunning(SessionPipeName());
        if (args.Length == 1 && args[0] == "--force-stop-running") return StopForInstaller(SessionPipeName(), false);
        if (args.Length == 2 && args[0] == "--force-stop-running-elevated")
        {
            // Only a pipe name of the form SessionPipeName builds is accepted, because this path
            // runs elevated with a name taken from the command line.
            if (!Regex.IsMatch(args[1], "\\AARAMHunter-[0-9a-f]{64}\\z")) return 1;
            return StopForInstaller(args[1], true);
        }

        var verify = false;
        var skinEditor = false;
        var autoExitSeconds = 0;
        string requestedSource = null;
        try
        {
            // Any unknown argument, or an auto-exit value outside 1 to 3600 seconds, throws and
            // ends in the message box. The substring offsets 13 and 20 are the lengths of the two
            // prefixes.
            foreach (var arg in args)
            {
                if (arg == "--verify-launch") verify = true;
                else if (arg == "--skin-editor") skinEditor = true;
                else if (arg.StartsWith("--source-exe=", StringComparison.Ordinal))
                    requestedSource = Path.GetFullPath(arg.Substring(13));
                else if (arg.StartsWith("--auto-exit-seconds=", StringComparison.Ordinal))
                {
                    if (!int.TryParse(arg.Substring(20), out autoExitSeconds) || autoExitSeconds < 1 || autoExitSeconds > 3600)
                        throw new ArgumentException("无效的自动退出时间。");
                }
                else throw new ArgumentException("不支持的启动参数。");
            }

            var exeDir = AppDomain.CurrentDomain.BaseDirectory;
            var installRoot = Path.Combine(exeDir, "app");
            var baseDir = installRoot;
            var asarLayout = false;
            var dataRoot = installRoot;
            var distributionPath = Path.Combine(installRoot, "distribution.json");
            // distribution.json must exist with kind "installer" and schema 1 or 2. Schema 2 also
            // requires layout "asar" and moves the script base into resources/app.asar. A missing
            // key throws KeyNotFoundException, which takes the generic error path; data then goes
            // under the per-user folder.
            if (File.Exists(distributionPath))
            {
                var distribution = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(distributionPath));
                var schema = Convert.ToInt32(distribution["schemaVersion"]);
                if (Convert.ToString(distribution["kind"]) != "installer" || (schema != 1 && schema != 2))
                    throw new InvalidDataException("无效的安装版标识。");
                if (schema == 2)
                {
                    if (!distribution.ContainsKey("layout") || Convert.ToString(distribution["layout"]) != "asar")
                        throw new InvalidDataException("无效的 ASAR 安装版标识。");
                    baseDir = Path.Combine(installRoot, "resources", "app.asar");
                    asarLayout = true;
                }
                dataRoot = InstalledDataRoot();
            }
            else
            {
                throw new InvalidDataException("缺少安装版标识，请重新安装 ARAMHunter。");
            }

            var electron = Path.Combine(installRoot, "node_modules", "@overwolf", "ow-electron", "dist", "electron.exe");
            var launcher = Path.Combine(baseDir, "launcher", verify ? "verify-installed-application.cjs" : "launcher.cjs");
            // In the ASAR layout only the archive file itself is checked here, because the
            // launcher path lies inside it. The plain layout checks the script and package.json
            // directly.
            if (!File.Exists(electron) || (asarLayout ? !File.Exists(baseDir) : (!File.Exists(launcher) || !File.Exists(Path.Combine(baseDir, "package.json")))))
                throw new FileNotFoundException("运行文件不完整。请保留 EXE 旁的整个 app 文件夹。");

            // Verification runs without elevation. Otherwise a non-administrator relaunches itself
            // with runas, re-quoting each argument, and passes the elevated copy's exit code
            // through.
            if (!verify && !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                var start = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location);
                start.UseShellExecute = true;
                start.Verb = "runas";
                start.WorkingDirectory = exeDir;
                var sb = new StringBuilder();
                foreach (var arg in args) sb.Append(Quote(arg)).Append(' ');
                start.Arguments = sb.ToString();
                using (var child = Process.Start(start))
                {
                    child.WaitForExit();
                    return child.ExitCode;
                }
            }

            // Local time plus six hex digits of a new GUID keeps two launches in the same second
            // from sharing a report folder.
            var runId = "exe-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var runDir = Path.Combine(dataRoot, "reports", runId);
            var verifyOutput = Path.Combine(dataRoot, "work", "installed-check.json");
            var runtimeStart = new ProcessStartInfo(electron);
            runtimeStart.UseShellExecute = false;
            runtimeStart.CreateNoWindow = true;
            runtimeStart.WorkingDirectory = installRoot;
            CleanEnvironment(runtimeStart);
            if (requestedSource != null) runtimeStart.EnvironmentVariables["ARAM_HUNTER_SOURCE_EXE"] = requestedSource;
            else runtimeStart.EnvironmentVariables.Remove("ARAM_HUNTER_SOURCE_EXE");
            // Verify mode passes an output file. A normal launch passes the run id that names
            // runDir, the folder the loop below polls, plus the auto-exit value, which stays 0
            // when the flag is not given.
            runtimeStart.Arguments = Quote(launcher) + (verify ? " --output=" + Quote(verifyOutput) : " --run-id=" + runId + " --auto-exit-seconds=" + autoExitSeconds);
            if (skinEditor && !verify) runtimeStart.Arguments += " --skin-editor";
            using (var child = Process.Start(runtimeStart))
            {
                if (verify)
                {
                    // Verification waits up to 180 seconds and returns the runtime's own exit
                    // code.
                    if (!child.WaitForExit(180000))
                    {
                        CancelStartup(child, runDir);
                        throw new TimeoutException("依赖校验超时，本次校验已停止。");
                    }
                    return child.ExitCode;
                }
                var ready = Path.Combine(runDir, "launcher-ready.json");
                var watch = Stopwatch.StartNew();
                // Polls every 100 ms for launcher-ready.json. Exit code 20 means another session
                // holds the pipe, so that session is told to activate (skipped for the skin
                // editor) and 0 is returned. Any other exit becomes a failure message, and after
                // 180 seconds the startup is cancelled.
                while (!File.Exists(ready))
                {
                    if (child.HasExited)
                    {
                        if (IsAlreadyRunningExit(child.ExitCode))
                        {
                            if (!skinEditor) SendSessionRequest("activate");
                            return 0;
                        }
                        throw new InvalidOperationException(FailureMessage(runDir, child.ExitCode));
                    }
                    if (watch.ElapsedMilliseconds > 180000)
                    {
                        CancelStartup(child, runDir);
                        throw new TimeoutException("启动超时，本次启动已停止。\n" + FailureMessage(runDir, child.HasExited ? (int?)child.ExitCode : null));
                    }
                    Thread.Sleep(100);
                }
            }
            // Once the ready file appears the launcher returns and leaves the runtime running;
            // disposing the Process object only releases its handle.
            return 0;
        }
        catch (Win32Exception ex)
        {
            // 1223 means the user declined the elevation prompt, so the code returns 1 without
            // showing a message.
            if (ex.NativeErrorCode == 1223) return 1;
            // Message boxes are suppressed in verify mode, so verification failures show only as
            // exit code 1.
            if (!verify) MessageBox.Show(ex.Message, "海斗猎手 · 启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        catch (Exception ex)
        {
            if (!verify) MessageBox.Show(ex.Message, "海斗猎手 · 启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
