/*
 * Tests that run the update helper as a separate process against migration state and job files
 * built in each test's own LOCALAPPDATA. RecordPortableCopy lays out an old copy and records
 * hashes that match its files exactly, so a cleanup succeeds unless a test changes the files or
 * moves the state file afterwards. The cleanup tests check the exit code (0 cleaned, 2 kept, 1
 * refused) together with the state the helper rewrote. The install test writes jobs that cannot
 * pass the signature check and reads the reason from error.json.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

/// <summary>Jobs H1 and H2: the update helper, each test with its own LOCALAPPDATA and inputs made here.</summary>
public class UpdateHelperTests
{
    readonly string localAppData = Programs.NewFolder();

    string Base => Path.Combine(localAppData, "ARAMHunter");

    int Help(params string[] args)
    {
        using var process = Programs.Run(localAppData, Programs.Helper, args);
        return process.ExitCode;
    }

    /// <summary>
    /// Lays out a portable copy under the packages folder with one user-data file, and a migration state whose one
    /// entry records the copy's hashes, verified and approved for cleanup. Returns the copy's folder.
    /// </summary>
    string RecordPortableCopy()
    {
        // The copy lives under the packages folder inside the helper's base folder.
        var source = Path.Combine(Base, "packages", "current");
        var settings = Path.Combine(source, "app", "work", "user-data", "product-settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        File.WriteAllText(settings, "{\"theme\":\"dark\"}");
        File.WriteAllText(Path.Combine(source, "package-manifest.json"), "{\"kind\":\"portable-folder\"}");
        // fingerprint hashes the text "relative path:" followed by the settings file's lowercase
        // hex hash, and manifestHash is the hash of the manifest's bytes, so changing either file
        // breaks the match.
        var entry = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["source"] = source,
            ["sourceExe"] = "",
            ["stage"] = "verified",
            ["cleanupApproved"] = true,
            ["manifestHash"] = Programs.Sha256(File.ReadAllBytes(Path.Combine(source, "package-manifest.json"))),
            ["fingerprint"] = Programs.Sha256("app/work/user-data/product-settings.json:" + Programs.Sha256(File.ReadAllBytes(settings))),
            ["sourceHash"] = "",
            ["action"] = "import",
        };
        // The state holds only entries; pending and message are absent here, so the later asserts
        // show the helper wrote them.
        File.WriteAllText(Path.Combine(Base, "migration-state.json"), new JsonObject { ["entries"] = new JsonArray(entry) }.ToJsonString());
        return source;
    }

    JsonNode ReadState() => JsonNode.Parse(File.ReadAllText(Path.Combine(Base, "migration-state.json")))!;

    [Fact]
    public void CleanupRemovesAVerifiedPortableCopy()
    {
        var source = RecordPortableCopy();
        // The state file is passed by its full path after --cleanup.
        Assert.Equal(0, Help("--cleanup", Path.Combine(Base, "migration-state.json")));
        Assert.False(Directory.Exists(source));
        var state = ReadState();
        Assert.Equal("cleaned", (string?)state["entries"]![0]!["stage"]);
        // After a successful clean no work remains, so pending is false.
        Assert.False((bool)state["pending"]!);
        Assert.Equal("旧版战绩和设置已导入，旧程序已清理，迁移备份已保留。", (string?)state["message"]);
    }

    [Fact]
    public void CleanupKeepsACopyThatChangedAfterItWasRecorded()
    {
        var source = RecordPortableCopy();
        // Changing dark to light changes the file's hash and so the fingerprint, while the
        // manifest still matches.
        File.WriteAllText(Path.Combine(source, "app", "work", "user-data", "product-settings.json"), "{\"theme\":\"light\"}");
        // Exit 2 marks a kept copy: the stage stays verified, an error is recorded on the entry
        // and pending turns true.
        Assert.Equal(2, Help("--cleanup", Path.Combine(Base, "migration-state.json")));
        Assert.True(File.Exists(Path.Combine(source, "package-manifest.json")));
        var state = ReadState();
        Assert.Equal("verified", (string?)state["entries"]![0]!["stage"]);
        Assert.Equal("旧缓存已变更，已保留", (string?)state["entries"]![0]!["error"]);
        Assert.True((bool)state["pending"]!);
    }

    [Fact]
    public void CleanupRefusesAStateFileOutsideItsFolder()
    {
        RecordPortableCopy();
        // An identical state file, but directly under LOCALAPPDATA rather than the ARAMHunter
        // folder; the helper exits 1 and the original state keeps its verified stage.
        var elsewhere = Path.Combine(localAppData, "migration-state.json");
        File.Copy(Path.Combine(Base, "migration-state.json"), elsewhere);
        Assert.Equal(1, Help("--cleanup", elsewhere));
        Assert.Equal("verified", (string?)ReadState()["entries"]![0]!["stage"]);
    }

    [Fact]
    public void InstallRefusesAJobItCannotTrust()
    {
        // The signature is random bytes of the key's length: no job made here can pass the embedded key.
        var payload = Convert.ToBase64String("{\"product\":\"catch-intruder-owe\"}"u8.ToArray());
        var job = JsonSerializer.Serialize(new { envelope = new { payload, signature = Convert.ToBase64String(RandomNumberGenerator.GetBytes(256)) } });
        // The same job goes into two folders: under updates it is rejected for its signature,
        // under downloads for its path.
        foreach (var (folder, message) in new[] { (Path.Combine(Base, "updates", "installer-1"), "安装包签名无效"), (Path.Combine(Base, "downloads", "installer-2"), "安装任务路径无效") })
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "job.json"), job);
            // The job file's path is the only argument; the helper exits 1 and writes error.json
            // next to job.json.
            Assert.Equal(1, Help(Path.Combine(folder, "job.json")));
            Assert.Equal(message, JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "error.json")))!["message"]!.ToString());
        }
    }
}
