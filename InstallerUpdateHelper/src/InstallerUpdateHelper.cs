/*
 * Runs as a separate update process in one of two modes chosen by its arguments: installing a
 * signed application update, or removing old package folders and executables after their data has
 * been migrated. Installing walks a job folder through a file handshake with the running app
 * (ready, proceed or cancel, then application-ready), verifies the signed release and the setup
 * file, waits for old processes to exit, runs the setup silently, then relaunches and waits for
 * the new build to report readiness. Cleanup rechecks each approved migration entry against
 * recorded hashes before moving and deleting anything, and saves its progress after every entry.
 * Both modes share state files under Base, which are written atomically through Write, and every
 * path they touch is first checked by NoLinks for reparse points.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal class InstallerUpdateHelper {
  /// <summary>
  /// The 4194304-character limit (4 MiB) matches the byte cap that Read enforces before
  /// deserializing.
  /// </summary>
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4194304 };

  /// <summary>
  /// Recomputed on every access: a folder under LOCALAPPDATA, falling back to the special-folder
  /// lookup when the variable is unset.
  /// </summary>
  static string Base { get { return Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ARAMHunter"); } }

  /// <summary>
  /// Accepts only a folder named current, previous or exactly 64 lowercase hex digits that sits
  /// directly in a packages folder of one of the two listed namespaces next to Base, and returns
  /// that packages folder. For example, a path ending in packages\current returns the packages
  /// folder itself.
  /// </summary>
  static string PackageRoot(string source) {
    string full = Path.GetFullPath(source), parent = Path.GetDirectoryName(full), name = Path.GetFileName(full),
      local = Path.GetDirectoryName(Base);
    // local is the parent of Base, which is the local app data folder itself. The parent
    // comparison ignores case, but the name test does not, so uppercase hex names are rejected.
    if (!((name == "current" || name == "previous" || name.Length == 64 && name.All(c => "0123456789abcdef".Contains(c)))
        && new[] { "ARAMHunter", "CatchIntruderOWE" }.Any(ns => string.Equals(parent, Path.Combine(local, ns, "packages"), StringComparison.OrdinalIgnoreCase))))
      throw new IOException("旧缓存不在受管范围");
    NoLinks(full); return parent;
  }

  static Dictionary<string, object> Read(string file) {
    // The size is checked before reading, so an oversized record fails without being loaded into
    // memory.
    if (new FileInfo(file).Length > 4194304) throw new IOException("任务记录过大");
    return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
  }
  /// <summary>
  /// A missing key gives an empty string. Values go through Convert.ToString, so a JSON true
  /// becomes "True", which Cleanup relies on.
  /// </summary>
  static string Text(Dictionary<string, object> value, string key) { return value.ContainsKey(key) ? Convert.ToString(value[key]) : ""; }

  /// <summary>
  /// Checks the destination for links before creating its folder, so the write cannot be redirected
  /// through a reparse point.
  /// </summary>
  static void Write(string file, object value) {
    NoLinks(file); Directory.CreateDirectory(Path.GetDirectoryName(file));
    // Writing to a sibling .tmp file and then swapping it in means readers see either the old JSON
    // or the new JSON, never a partial file. The output is UTF-8 without a BOM.
    var tmp = file + ".tmp"; File.WriteAllText(tmp, Json.Serialize(value), new UTF8Encoding(false));
    if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file);
  }

  /// <summary>
  /// Gives lowercase hex without dashes, the same form as the sha256 fields it is compared against.
  /// </summary>
  static string Hash(string file) { using (var sha = SHA256.Create()) using (var stream = File.OpenRead(file)) return Hex(sha.ComputeHash(stream)); }
  static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

  /// <summary>
  /// Walks from the full path up to the root and throws if any existing component is a reparse
  /// point. Missing components are skipped, so paths that do not exist yet can be checked.
  /// </summary>
  static void NoLinks(string file) {
    string path = Path.GetFullPath(file);
    while (true) {
      if (File.Exists(path) || Directory.Exists(path))
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("路径包含目录链接");
      var parent = Path.GetDirectoryName(path);
      // GetDirectoryName returns null at a root, which ends the walk.
      if (string.IsNullOrEmpty(parent) || parent == path) return;
      path = parent;
    }
  }
  /// <summary>
  /// Checks each entry before recursing into it, so the walk never descends through a linked folder
  /// and throws at the first link it finds.
  /// </summary>
  static void Tree(string folder) {
    NoLinks(folder);
    foreach (var entry in Directory.GetFileSystemEntries(folder)) {
      NoLinks(entry);
      if (Directory.Exists(entry)) Tree(entry);
    }
  }

  static bool Identity(Dictionary<string, object> value) {
    // A pid on its own can be reused. The process only counts as the same one when its UTC start
    // time in "o" format and its executable path also match the recorded values. An unknown pid
    // raises ArgumentException, a process that exits during the reads InvalidOperationException,
    // and one this helper may not open, such as a reused pid of an elevated process,
    // Win32Exception; each counts as not running.
    try { using (var p = Process.GetProcessById(Convert.ToInt32(value["pid"])))
      return !p.HasExited && p.StartTime.ToUniversalTime().ToString("o") == Text(value, "startedAt") && string.Equals(p.MainModule.FileName, Text(value, "path"), StringComparison.OrdinalIgnoreCase); }
    catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is System.ComponentModel.Win32Exception) { return false; }
  }
  /// <summary>
  /// Matches three fixed process names after lowercasing. Each Process object is disposed as it is
  /// checked.
  /// </summary>
  static bool GameRunning() {
    foreach (var p in Process.GetProcesses()) using (p) { var name = p.ProcessName.ToLowerInvariant();
      if (name == "league of legends" || name == "league of legends64" || name == "leagueoflegends") return true; }
    return false;
  }
  /// <summary>
  /// Streams the file in 131072-byte chunks so large executables are never fully loaded into
  /// memory.
  /// </summary>
  static bool Contains(string file, byte[] needle) {
    using (var stream = File.OpenRead(file)) {
      // The extra needle.Length bytes leave room for the carried-over tail in front of each new
      // chunk.
      var buffer = new byte[131072 + needle.Length]; int offset = 0;
      for (int read; (read = stream.Read(buffer, offset, 131072)) > 0;) {
        int size = offset + read;
        for (int i = 0; i <= size - needle.Length; ++i) { int j = 0; while (j < needle.Length && buffer[i + j] == needle[j]) ++j; if (j == needle.Length) return true; }
        // Carries the last needle.Length-1 bytes to the front of the buffer so matches that
        // straddle chunks are found. With a 16-byte needle and a full first read, i runs from 0 to
        // 131056, then 15 bytes are kept and the next read lands at offset 15.
        offset = Math.Min(needle.Length - 1, size); Buffer.BlockCopy(buffer, size - offset, buffer, 0, offset);
      }
    }
    return false;
  }
  /// <summary>
  /// Builds a four-part version from the file version resource. Callers compare it with the release
  /// version plus ".0", so a release version of 1.2.3 must match 1.2.3.0.
  /// </summary>
  static Version VersionOf(string file) { var info = FileVersionInfo.GetVersionInfo(file); return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart); }
  /// <summary>
  /// Detects the setup build by a fixed byte signature in its contents.
  /// </summary>
  static bool IsInstaller(string file) { return Contains(file, new byte[] { 0xEF, 0xBE, 0xAD, 0xDE, 78, 117, 108, 108, 115, 111, 102, 116, 73, 110, 115, 116 }); }
  /// <summary>
  /// Requires both an ASCII marker and a UTF-16 marker and excludes setup builds, which costs up to
  /// three full passes over the file.
  /// </summary>
  static bool IsSingle(string file) { return Contains(file, Encoding.ASCII.GetBytes("OWE.Payload.zip")) && Contains(file, Encoding.Unicode.GetBytes("抓内鬼 · 单文件版")) && !IsInstaller(file); }

  /// <summary>
  /// Checks the RSA signature over the raw payload bytes with the embedded public key before any of
  /// them are parsed. PersistKeyInCsp is false, so the imported key is not kept in a key container.
  /// </summary>
  static Dictionary<string, object> Release(Dictionary<string, object> envelope) {
    var bytes = Convert.FromBase64String(Text(envelope, "payload"));
    using (var key = new RSACryptoServiceProvider()) {
      key.PersistKeyInCsp = false;
      key.ImportParameters(new RSAParameters {
        Modulus = Convert.FromBase64String("xQKaLcGrH2lL7pYM5NA8ApRAkP6mGwCTgnuJrn89sL4x/sf0S6t/naneGDnFtc+mhwrYAacwzdhZkVGSTggMHY96ia/0KskuNKh/IiqxDUidgca2t5X+7u8yp4pu/gXmRUSzvlWtWk+0W4JNlp325W/fMCRLjAqzQuR+XD3LZoQ5qy1tIKuZFDSNEn9qzMPWEFIMKnjuymkIXWoUBmXD1VeYyyS43WOU4W6pm2m3M1Zjg4jJJsHOql8GuIxcKCW3rhvhX7Uzf7trSBmvMIbPWFn3t50ddJGyeVa0aY1pXiXmf2fTF1SN6ZMjCrq7dBew07aSgXhEzdG3Kt93qWYIOQ=="),
        Exponent = Convert.FromBase64String("AQAB")
      });
      if (!key.VerifyData(bytes, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(Text(envelope, "signature"))))
        throw new IOException("安装包签名无效");
    }
    var release = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes));
    // Besides the fixed product, channel, distribution and schema values, the size must lie
    // between 1024 bytes and 512 MiB, and the download path must embed the same sha256 as the
    // release.
    if (Text(release, "product") != "catch-intruder-owe" || Text(release, "channel") != "stable" || Text(release, "distribution") != "installer"
        || Convert.ToInt32(release["schemaVersion"]) != 2 || Convert.ToInt64(release["bytes"]) < 1024 || Convert.ToInt64(release["bytes"]) > 1024L * 1024 * 512
        || Text(release, "path") != "/download/" + Text(release, "sha256") + "/ARAMHunter-Setup.exe")
      throw new IOException("安装更新描述无效");
    return release;
  }

  /// <summary>
  /// Any failure, whether a missing file, bad JSON or a link in the path, gives false instead of an
  /// exception.
  /// </summary>
  static bool Installed(string folder) {
    try {
      NoLinks(folder);
      var manifest = Read(Path.Combine(folder, "package-manifest.json"));
      var distribution = Read(Path.Combine(folder, "app", "distribution.json"));
      return Text(manifest, "kind") == "installed-folder" && Text(distribution, "kind") == "installer" && Text(manifest, "entry") == "ARAMHunter.exe" && File.Exists(Path.Combine(folder, "ARAMHunter.exe"));
    } catch { return false; }
  }

  /// <summary>
  /// Returns quietly unless the active session's process is this folder's executable and is still
  /// the same process. Otherwise it asks that session to stop and waits for it.
  /// </summary>
  static void StopInstalled(string folder) {
    var active = Path.Combine(Base, "data", "work", "active-session.json");
    if (!File.Exists(active)) return;
    var session = Read(active);
    var electron = Path.Combine(folder, "app", "node_modules", "@overwolf", "ow-electron", "dist", "electron.exe");
    var expected = new Dictionary<string, object> { { "pid", session["electronPid"] }, { "path", session["electronPath"] }, { "startedAt", session["electronStartedAt"] } };
    if (!string.Equals(Text(expected, "path"), electron, StringComparison.OrdinalIgnoreCase) || !Identity(expected)) return;
    var run = Path.GetFullPath(Text(session, "runDir"));
    // The run folder must sit directly in data\reports under Base before the stop request is
    // written into it.
    if (Path.GetDirectoryName(run) != Path.Combine(Base, "data", "reports")) throw new IOException("现有程序会话路径无效");
    Write(Path.Combine(run, "launcher-stop"), new { action = "installer-update" });
    var clock = Stopwatch.StartNew();
    // The supervisor's start time comes from the serverStartedAt field.
    var supervisor = new Dictionary<string, object> { { "pid", session["supervisorPid"] }, { "path", session["supervisorPath"] }, { "startedAt", session["serverStartedAt"] } };
    // Polls every 100 ms until both processes are gone, and gives up after 30 seconds.
    while (Identity(expected) || Identity(supervisor)) {
      if (clock.ElapsedMilliseconds > 30000) throw new IOException("现有安装版尚未退出，请关闭后重试");
      Thread.Sleep(100);
    }
  }

  /// <summary>
  /// The first per-user uninstall entry with the matching display name whose location passes
  /// Installed wins. Otherwise it falls back to the default per-user Programs folder, which may not
  /// be installed yet.
  /// </summary>
  static string Locate() {
    using (var uninstall = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall")) {
      if (uninstall != null) foreach (var name in uninstall.GetSubKeyNames()) {
        using (var item = uninstall.OpenSubKey(name)) {
          if (Convert.ToString(item.GetValue("DisplayName")) != "ARAMHunter") continue;
          var location = Convert.ToString(item.GetValue("InstallLocation"));
          if (!String.IsNullOrWhiteSpace(location) && Installed(location)) return Path.GetFullPath(location);
        }
      }
    }
    return Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ARAMHunter");
  }

  static void Start(string exe) { NoLinks(exe); Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) }); }

  /// <summary>
  /// True only for a session file written at or after the launch time, whose process is this
  /// folder's executable and still alive, and whose run folder holds window-ready.json.
  /// </summary>
  static bool FreshReady(string folder, DateTime after) {
    var active = Path.Combine(Base, "data", "work", "active-session.json");
    if (!File.Exists(active) || File.GetLastWriteTimeUtc(active) < after) return false;
    var session = Read(active);
    var expected = new Dictionary<string, object> { { "pid", session["electronPid"] }, { "path", session["electronPath"] }, { "startedAt", session["electronStartedAt"] } };
    var electron = Path.Combine(folder, "app", "node_modules", "@overwolf", "ow-electron", "dist", "electron.exe");
    return string.Equals(Text(expected, "path"), electron, StringComparison.OrdinalIgnoreCase) && Identity(expected) && File.Exists(Path.Combine(Text(session, "runDir"), "window-ready.json"));
  }

  /// <summary>
  /// Returns 0 on success or cancel and 1 on failure. resume and started are declared before try so
  /// the catch block can use them.
  /// </summary>
  static int Install(string jobFile) {
    var job = Path.GetDirectoryName(Path.GetFullPath(jobFile));
    string resume = null;
    bool started = false;
    try {
      NoLinks(job);
      var updates = Path.Combine(Base, "updates");
      // The job must be an installer-* folder directly in updates and the file must be its
      // job.json. Main passes a full path, so the exact string comparison holds.
      if (Path.GetDirectoryName(job) != updates || !Path.GetFileName(job).StartsWith("installer-") || jobFile != Path.Combine(job, "job.json")) throw new IOException("安装任务路径无效");
      var state = Read(jobFile);
      var release = Release((Dictionary<string, object>)state["envelope"]);
      var setup = Path.Combine(job, "ARAMHunter-Setup.exe");
      // The setup must match the signed hash, size and version and carry the setup signature
      // before anything else happens.
      if (Hash(setup) != Text(release, "sha256") || new FileInfo(setup).Length != Convert.ToInt64(release["bytes"]) || !IsInstaller(setup) || VersionOf(setup) != new Version(Text(release, "version") + ".0")) throw new IOException("安装包校验失败");
      resume = Text(state, "resume"); NoLinks(resume);
      var owner = Process.GetCurrentProcess();
      // Marks this process as the active installer by pid and start time. The finally block
      // removes the marker only while it still names this pid.
      Write(Path.Combine(updates, "installer-active.json"), new { pid = owner.Id, startedAt = owner.StartTime.ToUniversalTime().ToString("o") });
      Write(Path.Combine(job, "ready.json"), new { value = true });
      var wait = Stopwatch.StartNew();
      // Handshake: after ready.json the app has 12 seconds to write proceed.json. cancel.json ends
      // the job with 0 and no error.
      while (!File.Exists(Path.Combine(job, "proceed.json"))) {
        if (File.Exists(Path.Combine(job, "cancel.json"))) return 0;
        if (wait.ElapsedMilliseconds > 12000) throw new IOException("应用未确认安装，已取消");
        Thread.Sleep(50);
      }
      wait.Restart();
      // Every process listed in the job's wait list must exit within 30 seconds.
      while (true) {
        bool running = false;
        foreach (Dictionary<string, object> expected in (IEnumerable)state["wait"]) if (Identity(expected)) running = true;
        if (!running) break;
        if (wait.ElapsedMilliseconds > 30000) throw new IOException("旧程序尚未退出，已停止安装");
        Thread.Sleep(100);
      }
      // From here a failure also shows a message box and relaunches resume. Before this point it
      // only writes error.json.
      started = true;
      if (GameRunning()) throw new IOException("游戏运行中，请结束后重试");
      var target = Text(state, "installedRoot");
      // An explicit installedRoot must already be an installed folder. An empty one falls back to
      // Locate.
      if (String.IsNullOrEmpty(target)) target = Locate(); else if (!Installed(target)) throw new IOException("现有安装位置无效");
      NoLinks(target);
      // Locate may return a default folder with nothing in it, so the session is stopped only for
      // a real installation.
      if (Installed(target)) StopInstalled(target);
      var request = (Dictionary<string, object>)state["request"];
      // The migration source is optional. When one is given, its folder must pass PackageRoot and
      // its exe must be the single-file build with the recorded hash.
      if (!String.IsNullOrEmpty(Text(request, "source"))) {
        var source = Text(request, "source"); var sourceExe = Text(request, "sourceExe");
        PackageRoot(source); NoLinks(sourceExe);
        if (!IsSingle(sourceExe) || Hash(sourceExe) != Text(request, "sourceHash")) throw new IOException("旧版迁移来源校验失败");
      }
      Write(Path.Combine(Base, "migration-request.json"), request);
      var expectedVersion = new Version(Text(release, "version") + ".0");
      // An installation already at or above the release version skips setup and goes straight to
      // verification and launch.
      var upToDate = Installed(target) && VersionOf(Path.Combine(target, "ARAMHunter.exe")) >= expectedVersion;
      if (!upToDate) {
        Write(Path.Combine(job, "status.json"), new { stage = "install", at = DateTime.UtcNow.ToString("o") });
        // The target folder is appended unquoted after /D=. Setup gets 600000 ms (10 minutes), and
        // a non-zero exit code fails the job.
        using (var installer = Process.Start(new ProcessStartInfo(setup, "/S /currentuser /D=" + target) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = job })) {
          if (!installer.WaitForExit(600000)) throw new IOException("安装程序尚未完成，旧数据已保留，请勿重复安装");
          if (installer.ExitCode != 0) throw new IOException("安装未完成（退出码 " + installer.ExitCode + "），旧数据已保留");
        }
      }
      if (!Installed(target) || VersionOf(Path.Combine(target, "ARAMHunter.exe")) < expectedVersion)
        throw new IOException("安装结果版本校验失败");
      // The time is captured before launch, so only a session file written by the new process can
      // satisfy FreshReady.
      var launchAfter = DateTime.UtcNow;
      Start(Path.Combine(target, "ARAMHunter.exe"));
      wait.Restart();
      // Needs both the new session's window-ready file and the app's application-ready.json,
      // polled every 200 ms for up to 3 minutes.
      while (!FreshReady(target, launchAfter) || !File.Exists(Path.Combine(job, "application-ready.json"))) {
        if (wait.ElapsedMilliseconds > 180000) throw new IOException("新版启动未确认成功，旧程序和备份已保留");
        Thread.Sleep(200);
      }
      var readyObject = Read(Path.Combine(job, "application-ready.json"));
      // The acknowledgement must carry this job's folder name as id and ok set to true.
      if (Text(readyObject, "id") != Path.GetFileName(job) || !Convert.ToBoolean(readyObject["ok"])) throw new IOException("数据迁移验收未通过");
      Write(Path.Combine(updates, "installer-last-result.json"), new { ok = true, version = release["version"], checkedAt = DateTime.UtcNow.ToString("o") });
      try {
        var migrationRequest = Path.Combine(Base, "migration-request.json");
        // Removes the migration request only when there was no source and it still belongs to this
        // job. Errors are ignored because the result is already recorded.
        if (String.IsNullOrEmpty(Text(request, "source")) && File.Exists(migrationRequest) && Text(Read(migrationRequest), "id") == Path.GetFileName(job)) File.Delete(migrationRequest);
      } catch { }
      // The setup file is deleted only on success, so it stays available after a failure.
      File.Delete(setup);
      return 0;
    } catch (Exception caught) {
      // Recording the error is best-effort, so a failing write cannot hide the original failure.
      try { Write(Path.Combine(job, "error.json"), new { message = caught.Message, at = DateTime.UtcNow.ToString("o") }); } catch { }
      if (started) {
        MessageBox.Show(caught.Message, "海斗猎手 · 安装更新未完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        if (resume != null && File.Exists(resume)) try { Start(resume); } catch { }
      }
      return 1;
    } finally {
      try {
        var marker = Path.Combine(Base, "updates", "installer-active.json");
        if (File.Exists(marker) && Convert.ToInt32(Read(marker)["pid"]) == Process.GetCurrentProcess().Id) File.Delete(marker);
      } catch { }
    }
  }

  /// <summary>
  /// Joins "relative:hash" for each listed file that exists, in fixed order, and hashes the result.
  /// An empty WAL file is treated as absent, so both the set of present files and their contents
  /// must match the recorded fingerprint.
  /// </summary>
  static string Fingerprint(string folder) {
    var value = new StringBuilder();
    foreach (var relative in new[] { "app/work/user-data/product-settings.json", "app/work/user-data/automation-settings.json", "app/work/user-data/room-session.json", "app/work/user-data/analysis/analysis.sqlite", "app/work/user-data/analysis/analysis.sqlite-wal" }) {
      var file = Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar));
      NoLinks(file);
      if (File.Exists(file) && (!relative.EndsWith("-wal") || new FileInfo(file).Length > 0)) value.Append(relative).Append(':').Append(Hash(file));
    }
    using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(value.ToString())));
  }
  /// <summary>
  /// Lowercasing the full path gives the same guard name for the same folder regardless of letter
  /// case.
  /// </summary>
  static string GuardName(string root, string prefix) { using (var sha = SHA256.Create()) return prefix + "-" + Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToLowerInvariant()))); }
  /// <summary>
  /// Uses late-bound WScript.Shell COM to read each .lnk target on the desktop and in the Start
  /// Menu, and deletes links whose target equals exe, ignoring case. It returns silently if the
  /// ProgID is unavailable, and the COM objects are released in finally blocks.
  /// </summary>
  static void Shortcuts(string exe) {
    var shellType = Type.GetTypeFromProgID("WScript.Shell"); if (shellType == null) return; object shell = Activator.CreateInstance(shellType);
    try { foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) })
      if (Directory.Exists(root)) foreach (var file in SafeLinks(root)) { object link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { file }); try { if (string.Equals(Convert.ToString(link.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null)), exe, StringComparison.OrdinalIgnoreCase)) File.Delete(file); } finally { Marshal.FinalReleaseComObject(link); } } }
    finally { Marshal.FinalReleaseComObject(shell); }
  }
  /// <summary>
  /// Lazily yields .lnk files. Linked subfolders are skipped, but a link on the root or on a file
  /// throws.
  /// </summary>
  static IEnumerable<string> SafeLinks(string root) {
    NoLinks(root);
    foreach (var file in Directory.GetFiles(root, "*.lnk")) { NoLinks(file); yield return file; }
    foreach (var folder in Directory.GetDirectories(root)) if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) == 0)
      foreach (var file in SafeLinks(folder)) yield return file;
  }

  /// <summary>
  /// Accepts only the migration-state.json path under Base. It returns 1 for any other path, 2 when
  /// entries remain pending, and 0 when all are done.
  /// </summary>
  static int Cleanup(string stateFile) {
    NoLinks(stateFile);
    if (Path.GetFullPath(stateFile) != Path.Combine(Base, "migration-state.json")) return 1;
    var state = Read(stateFile); bool pending = false;
    foreach (Dictionary<string, object> entry in (IEnumerable)state["entries"]) {
      // Only verified entries with cleanup approved are processed. Unprocessed entries count as
      // pending unless they are already cleaned or superseded.
      if (Text(entry, "stage") != "verified" || Text(entry, "cleanupApproved") != "True") { if (Text(entry, "stage") != "cleaned" && Text(entry, "stage") != "superseded") pending = true; continue; }
      try {
        var source = Path.GetFullPath(Text(entry, "source")); var root = PackageRoot(source);
        // The exclusive lock file and both one-instance guard pipes for the folder's app path are
        // held until this entry finishes.
        using (var migrationLock = new FileStream(Path.Combine(root, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        using (var appGuard = new NamedPipeServerStream(GuardName(Path.Combine(source, "app"), "ARAMHunter"), PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
        using (var legacyGuard = new NamedPipeServerStream(GuardName(Path.Combine(source, "app"), "CatchIntruderOWE"), PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous)) {
          // The id must parse as a Guid before it is used in the staging folder name.
          Guid migrationId; if (!Guid.TryParse(Text(entry, "id"), out migrationId)) throw new IOException("迁移任务标识无效");
          var sourceExe = Text(entry, "sourceExe"); var staged = Path.Combine(root, ".migrated-" + Text(entry, "id"));
          // When the source is gone but its staging folder remains, the staged copy is verified
          // again and then deleted.
          if (!Directory.Exists(source) && Directory.Exists(staged)) { Tree(staged); if (Hash(Path.Combine(staged, "package-manifest.json")) != Text(entry, "manifestHash") || Fingerprint(staged) != Text(entry, "fingerprint")) throw new IOException("暂存旧缓存已变更，已保留"); Directory.Delete(staged, true); }
          if (Directory.Exists(source)) {
            Tree(source);
            if (Hash(Path.Combine(source, "package-manifest.json")) != Text(entry, "manifestHash") || Fingerprint(source) != Text(entry, "fingerprint")) throw new IOException("旧缓存已变更，已保留");
            var manifest = Read(Path.Combine(source, "package-manifest.json")); if (Text(manifest, "kind") != "portable-folder") throw new IOException("旧缓存身份无效");
            if (Directory.Exists(staged)) throw new IOException("存在待处理的迁移缓存");
            // The folder is moved aside first and rechecked under its new name. If the check or
            // delete fails while the source name is still free, the folder is moved back and the
            // error is rethrown.
            Directory.Move(source, staged);
            try { Tree(staged); if (Hash(Path.Combine(staged, "package-manifest.json")) != Text(entry, "manifestHash") || Fingerprint(staged) != Text(entry, "fingerprint")) throw new IOException("清理前身份复核失败"); Directory.Delete(staged, true); }
            catch { if (Directory.Exists(staged) && !Directory.Exists(source)) Directory.Move(staged, source); throw; }
          }
          // Shortcuts to the old exe are removed before the exe itself, and only after its
          // extension, hash and single-file markers all check out.
          if (!String.IsNullOrEmpty(sourceExe) && File.Exists(sourceExe)) {
            NoLinks(sourceExe); if (!String.Equals(Path.GetExtension(sourceExe), ".exe", StringComparison.OrdinalIgnoreCase) || Hash(sourceExe) != Text(entry, "sourceHash") || !IsSingle(sourceExe)) throw new IOException("旧 EXE 已变更，已保留");
            Shortcuts(sourceExe); File.Delete(sourceExe);
          }
          // A success also clears any error left by an earlier attempt.
          entry["stage"] = "cleaned"; entry.Remove("error");
        }
      } catch (Exception caught) { entry["error"] = caught.Message; pending = true; }
      // Saving after every entry keeps finished work recorded even if a later entry stops the
      // process.
      Write(stateFile, state);
    }
    // Any delete-only entry switches the completed message to the delete-only wording.
    bool deleteOnly = false; foreach (Dictionary<string, object> entry in (IEnumerable)state["entries"]) if (Text(entry, "action") == "delete-only") deleteOnly = true;
    state["pending"] = pending;
    state["message"] = pending ? "部分旧文件暂未清理，下次启动时可重新选择处理方式。"
      : deleteOnly ? "旧单文件版已删除；仅删除的旧版数据未导入，已有迁移备份已保留。" : "旧版战绩和设置已导入，旧程序已清理，迁移备份已保留。";
    Write(stateFile, state);
    return pending ? 2 : 0;
  }

  /// <summary>
  /// COM shortcut handling and MessageBox run on this single-threaded apartment thread.
  /// </summary>
  [STAThread]
  static int Main(string[] args) {
    try {
      // "--cleanup" with a state file selects Cleanup, and a single argument is treated as a job
      // file. Any other argument count returns 1.
      if (args.Length == 2 && args[0] == "--cleanup") return Cleanup(args[1]);
      if (args.Length == 1) return Install(Path.GetFullPath(args[0]));
      return 1;
    } catch (Exception error) {
      // Errors that escape a mode, such as an invalid path argument or an unreadable state file in
      // Cleanup, are written best-effort to cleanup-error.json.
      try { Write(Path.Combine(Base, "updates", "cleanup-error.json"), new { message = error.Message }); } catch { }
      return 1;
    }
  }
}
