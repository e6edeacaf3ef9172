/*
 * Checks how M1SchemaReader's five JSON readers answer when their inputs fall short: no game
 * process, a save with both UI pages closed, several schema folders to choose from, a schema that
 * cannot be parsed, and a game whose fingerprint differs. The loaded schema is shared state that
 * later tests read. Each test here that loads another schema therefore restores the default one in
 * a finally block.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// What the game-data jobs rest on: the game's state, the UI's state and the schema that is loaded.
/// </summary>
public class ReaderBranchTests {
    /// <summary>
    /// This is the shipped schema; the other tests write altered copies of it.
    /// </summary>
    private static readonly string Shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema", "1.0.0", "schema.json");

    /// <summary>
    /// Callers index into this array: 0 is the snapshot, 1 the tables, 2 the equip field, 3 the
    /// hero page tree and 4 the talent root tree. Both trees are read to depth 2.
    /// </summary>
    private static string[] ReadAll() {
        return new[] {
            M1SchemaReader.SnapshotJson(), M1SchemaReader.TablesJson(), M1SchemaReader.UiEquipFieldJson(),
            M1SchemaReader.UiTreeJson(2), M1SchemaReader.UiTreeJsonTalent(2, "root")
        };
    }

    [Fact]
    public void EveryReaderSaysWhenTheGameIsNotRunning() {
        M1SchemaReader.LoadDefaultSchema();
        var all = ReadAll();
        // The first three readers report a running flag, while the two tree readers answer with a
        // bare error object.
        foreach (var json in new[] { all[0], all[1], all[2] }) Assert.Contains("\"running\":false", json);
        Assert.Equal("{\"error\":\"game not running\"}", all[3]);
        Assert.Equal("{\"error\":\"game not running\"}", all[4]);
    }

    [Fact]
    public void UiReadersSayWhenThePagesAreClosed() {
        // With heroPage and talentPage removed, no HeroPageCell is laid out. The three UI readers
        // then report the UI as not open, while the snapshot still lists the heroes.
        var save = TestGame.Json(File.ReadAllText(TestGame.Save));
        save.Remove("heroPage");
        save.Remove("talentPage");
        var closed = Path.GetTempFileName();
        File.WriteAllText(closed, new JavaScriptSerializer().Serialize(save));
        using (new TestGame(closed)) {
            var all = ReadAll();
            Assert.Contains("\"heroPageCell\":\"null\"", all[2]);
            foreach (var json in new[] { all[2], all[3], all[4] }) Assert.Contains("UI 未打开", json);
            Assert.Contains("\"heroMgr.heroList.list\":[{", all[0]);
        }
    }

    [Fact]
    public void LoadDefaultSchemaTakesTheHighestVersion() {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        var text = File.ReadAllText(Shipped);
        // 1.10.0 must win over 1.9.0, which plain string order would not give. The assertion also
        // shows that v1.2 and 2.x are not chosen.
        foreach (var version in new[] { "1.9.0", "1.10.0", "v1.2", "2.x" }) {
            Directory.CreateDirectory(Path.Combine(root, "schema", version));
            File.WriteAllText(Path.Combine(root, "schema", version, "schema.json"), text.Replace("pathofidle-1.0.0", "test-" + version));
        }
        var cwd = Environment.CurrentDirectory;
        // LoadDefaultSchema is expected to look for the schema folder under the current directory,
        // so the test moves there.
        Environment.CurrentDirectory = root;
        try {
            M1SchemaReader.LoadDefaultSchema();
            Assert.Contains("\"schemaId\":\"test-1.10.0\"", M1SchemaReader.SnapshotJson());
        } finally {
            Environment.CurrentDirectory = cwd;
            M1SchemaReader.LoadDefaultSchema();
        }
    }

    [Fact]
    public void BrokenSchemaIsNotLoadedAndLogged() {
        var broken = Path.GetTempFileName();
        // Turning one quoted hex value into 0xZZ makes parsing fail with a FormatException. The
        // reader appends that failure to m1-schema-error.log.
        File.WriteAllText(broken, File.ReadAllText(Shipped).Replace("\"0x2A10\"", "\"0xZZ\""));
        var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "m1-schema-error.log");
        // The log's length before loading marks where this run's entry begins.
        var logged = File.Exists(log) ? File.ReadAllText(log).Length : 0;
        M1SchemaReader.Load(broken);
        try {
            foreach (var json in ReadAll()) Assert.Contains("\"error\":\"schema not loaded\"", json);
            var added = File.ReadAllText(log).Substring(logged);
            Assert.StartsWith("[", added);
            Assert.Contains("FormatException", added);
        } finally {
            M1SchemaReader.LoadDefaultSchema();
        }
    }

    [Fact]
    public void SnapshotFlagsAGameOfAnotherVersion() {
        using (new TestGame()) {
            var other = Path.GetTempFileName();
            // A fingerprint that differs from the shipped one makes the snapshot set
            // versionMismatch and an error, yet it still reads the hero data.
            File.WriteAllText(other, File.ReadAllText(Shipped).Replace("\"gameAssemblySha256\": \"\"", "\"gameAssemblySha256\": \"00FF\""));
            M1SchemaReader.Load(other);
            try {
                var snapshot = TestGame.Json(M1SchemaReader.SnapshotJson());
                Assert.Equal(true, snapshot["versionMismatch"]);
                Assert.Contains("fingerprint mismatch", (string)snapshot["error"]);
                Assert.Contains("\"name\":\"测试者\"", M1SchemaReader.SnapshotJson());
            } finally {
                M1SchemaReader.LoadDefaultSchema();
            }
        }
    }
}
