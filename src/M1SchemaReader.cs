/*
 * Reads a running game's memory through read-only Win32 process calls and builds JSON strings by
 * hand, guided by a schema file of type-info addresses, field offsets and named pointer paths.
 * LoadDefaultSchema or Load must run first, because they fill the shared static Schema, Paths,
 * ObjectOffsets and anchor state; every public reader returns an error object while Schema is
 * null. SnapshotJson walks each schema path from the Game class static fields down to hero objects
 * and expands them into attributes, equipment and talents, and TablesJson lists config
 * dictionaries held in TableData's static fields. The UiEquipFieldJson, UiTreeJson and
 * UiTreeJsonTalent methods follow a fixed UI pointer chain from the same static fields and probe
 * native transform layouts. Each public call opens its own process handle and closes it in a
 * finally block, and the low-level helpers return 0, int.MinValue, NaN or empty strings instead of
 * throwing when a read fails.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

// Schema-driven reader. Loads data schema JSON, reads Il2Cpp static fields and
// traverses pointer chains defined by the schema.
public static class M1SchemaReader
{
    /// <summary>
    /// Access rights for OpenProcess; every call site ORs these two together, so the handle can
    /// query the process and read its memory but carries no write or operation rights.
    /// </summary>
    private const uint PROCESS_QUERY_INFORMATION = 0x0400;
    private const uint PROCESS_VM_READ = 0x0010;
    /// <summary>
    /// Returns IntPtr.Zero on failure; each public reader checks for that and returns a
    /// "connected":false or "OpenProcess failed" object rather than reading through an invalid
    /// handle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

    /// <summary>
    /// Most read helpers treat a call as successful only when it returns true and
    /// lpNumberOfBytesRead equals the requested size, so a partial read counts as failure;
    /// ReadString and ReadCString use however many bytes came back.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(
        IntPtr hProcess, IntPtr lpBaseAddress, byte[] lpBuffer, int nSize, out IntPtr lpNumberOfBytesRead);

    /// <summary>
    /// Called from the finally block of each public reader once OpenProcess has succeeded, so the
    /// handle is released even when a read path throws or returns early.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr hObject);

    // Il2Cpp layout offsets derived from Il2CppDumper graph analysis (dump.cs / script.json).
    private const long GameSceneMgrOff = 0x20;          // GameScene.<sceneMgr> within static fields
    /// <summary>
    /// The UI-chain offsets in this block are fixed in code and not taken from the schema, so a
    /// game build with a different layout needs them changed here even after a schema rebuild; the
    /// chain runs static fields +0x20 to sceneMgr, +0x10 to nowScene, then +0x78 to heroPageCell.
    /// </summary>
    private const long SceneMgrNowSceneOff = 0x10;      // SceneMgr.<nowScene>
    private const long GameSceneHeroPageCellOff = 0x78; // GameScene.<heroPageCell> within static fields
    /// <summary>
    /// heroPageCell + 0x40 gives heroInfoMod, and heroInfoMod + 0x40 gives the equip field root;
    /// the same 0x40 also appears as the third entry of the fixed panel-offset tables in
    /// UiEquipFieldJson and UiTreeJson.
    /// </summary>
    private const long HeroPageCellHeroInfoModOff = 0x40;
    private const long HeroInfoModEquipFieldRootOff = 0x40;
    /// <summary>
    /// Used only by UiTreeJsonTalent: heroPageCell + 0x68 gives the HeroTalentMod object whose
    /// panel slots follow.
    /// </summary>
    private const long HeroPageCellHeroTalentModOff = 0x68;
    // HeroTalentMod RectTransform roots (dump.cs)
    private const long HeroTalentModAttackRootOff = 0x38;
    /// <summary>
    /// The four panel slots are consecutive 8-byte pointers from 0x38 to 0x50; UiTreeJsonTalent
    /// walks them in this order next to a parallel array of panel labels, so the two arrays must
    /// stay index-aligned.
    /// </summary>
    private const long HeroTalentModTalentRootOff = 0x40;
    private const long HeroTalentModFloorRootOff = 0x48;
    private const long HeroTalentModExtraRootOff = 0x50;
    /// <summary>
    /// Parsed schema root; null before any load or after a failed Load, and every public reader
    /// checks it first.
    /// </summary>
    private static Dictionary<string, object> Schema;
    /// <summary>
    /// Copied into every JSON response after escaping; stays empty when the schema has no schemaId.
    /// </summary>
    private static string SchemaId = "";
    /// <summary>
    /// Module-relative address of the slot that holds the Game class pointer: module base + this,
    /// dereferenced, gives the class, and class + StaticFieldsOffsetInClass, dereferenced, gives
    /// the static-fields block every path starts from.
    /// </summary>
    private static long GameTypeInfoRva;

    /// <summary>
    /// Type name to field name to offset, filled from the schema "objects" section and read only
    /// through Off; Load clears and rebuilds it on each run.
    /// </summary>
    private static Dictionary<string, Dictionary<string, long>> ObjectOffsets = new Dictionary<string, Dictionary<string, long>>();
    /// <summary>
    /// Starts at 0xB8 and is replaced by the game.staticFields root entry when the schema has one;
    /// both static-field resolvers use this one value for every class.
    /// </summary>
    private static long StaticFieldsOffsetInClass = 0xB8;
    /// <summary>
    /// Zero when the schema has no TableData entry; ReadStaticFieldsOf then returns 0 and
    /// TablesJson reports that the table statics are not readable.
    /// </summary>
    private static long TableDataTypeInfoRva;

    /// <summary>
    /// A named pointer path from the Game static fields to one or more hero objects.
    /// </summary>
    private sealed class PathDef
    {
        /// <summary>
        /// The schema "paths" key; it also becomes the JSON key for this path in SnapshotJson
        /// output.
        /// </summary>
        public string Name;
        /// <summary>
        /// True when the key contains ".list" or starts with "frontHeroes"; ResolvePath then always
        /// returns a JSON array, even for zero or one result.
        /// </summary>
        public bool AsArray;
        /// <summary>
        /// Applied in order by Walk, one step per recursion level.
        /// </summary>
        public List<StepDef> Steps;
    }

    /// <summary>
    /// One hop of a path: Offset is added to the current address, and Kind "list" expands a list
    /// there while any other kind dereferences a single pointer.
    /// </summary>
    private sealed class StepDef
    {
        public long Offset;
        public string Name;
        public string Kind;
    }

    /// <summary>
    /// A type-info address from the schema, other than Game, whose slot SnapshotJson reports in
    /// anchorChecks.
    /// </summary>
    private sealed class AnchorProbe
    {
        public string Name;
        public long Rva;
    }

    /// <summary>
    /// Pairs an output table name with the TableData field that holds its dictionary and with a
    /// formatter that turns one entry object into JSON, or returns null to skip it.
    /// </summary>
    private sealed class TableDef
    {
        public string Name;
        public string DictField;
        public Func<IntPtr, long, string> ItemJson;

        public TableDef(string name, string dictField, Func<IntPtr, long, string> itemJson)
        {
            Name = name;
            DictField = dictField;
            ItemJson = itemJson;
        }
    }
    /// <summary>
    /// Filled in schema key order by Load and walked in the same order by SnapshotJson, so output
    /// key order follows the schema file.
    /// </summary>
    private static List<PathDef> Paths = new List<PathDef>();
    /// <summary>
    /// Rebuilt by Load from typeInfoRvas; includes TableData and every other entry except Game.
    /// </summary>
    private static List<AnchorProbe> BackupAnchors = new List<AnchorProbe>();
    /// <summary>
    /// The three fingerprint fields cache the last assembly hash: it is recomputed only when the
    /// process id or module path changes; -1 never equals a real process id, so the first call
    /// always hashes.
    /// </summary>
    private static int FingerprintPidCache = -1;
    private static string FingerprintPathCache;
    private static string FingerprintShaCache;

    /// <summary>
    /// Looks in the current directory, the app base directory and its parent, in that order; an
    /// equal version found under a later root does not replace an earlier one because only a
    /// strictly greater version wins; for folders "1.2" and "v1.10", 1.10 wins since segments
    /// compare as numbers.
    /// </summary>
    public static void LoadDefaultSchema()
    {
        // Search "schema/<version>/schema.json" relative to the process cwd. With multiple
        // versions present, pick the highest semantic version (not just the first folder).
        var roots = new[]
        {
            Environment.CurrentDirectory,
            AppDomain.CurrentDomain.BaseDirectory,
            Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."))
        };

        // best and bestPath change together; the null check on bestPath lets the first valid
        // candidate in without comparing against a null Version.
        Version best = null;
        string bestPath = null;

        foreach (var root in roots)
        {
            var schemaDir = Path.Combine(root, "schema");
            // Roots without a schema folder are skipped silently; no roots found means no load.
            if (!Directory.Exists(schemaDir)) continue;

            foreach (var versionDir in Directory.GetDirectories(schemaDir))
            {
                Version v;
                // Folder names that are not dotted numbers, such as "latest", are ignored.
                if (!TryParseVersion(Path.GetFileName(versionDir), out v)) continue;
                var candidate = Path.Combine(versionDir, "schema.json");
                // A version folder without schema.json is skipped, so an empty higher-numbered
                // folder cannot win.
                if (!File.Exists(candidate)) continue;
                if (bestPath == null || CompareVersions(v, best) > 0)
                {
                    best = v;
                    bestPath = candidate;
                }
            }
        }

        // When nothing was found, Schema keeps its previous value, which is null at startup.
        if (bestPath != null)
        {
            Load(bestPath);
        }
    }

    /// <summary>
    /// Accepts an optional leading v or V, then dot-separated all-digit segments: "v1.2.3" passes,
    /// "1..2" fails on the empty segment, "1.2-beta" fails on the hyphen.
    /// </summary>
    private static bool TryParseVersion(string name, out Version version)
    {
        version = null;
        var trimmed = name;
        if (trimmed.StartsWith("v", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed.Substring(1);
        if (string.IsNullOrEmpty(trimmed)) return false;
        foreach (var seg in trimmed.Split('.'))
        {
            if (seg.Length == 0) return false;
            foreach (var ch in seg) { if (!char.IsDigit(ch)) return false; }
        }
        // The Version constructor needs two to four parts and throws on "3" alone, on five parts
        // or on an overflowing segment; each of those is caught and reported as not a version.
        try { version = new Version(trimmed); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Build and Revision are -1 when a Version was parsed with fewer parts; mapping them to 0
    /// makes "1.2" and "1.2.0" compare equal, as [1,2,0,0] against [1,2,0,0], where
    /// Version.CompareTo would rank 1.2 lower.
    /// </summary>
    private static int CompareVersions(Version a, Version b)
    {
        var pa = new int[] { a.Major, a.Minor, a.Build < 0 ? 0 : a.Build, a.Revision < 0 ? 0 : a.Revision };
        var pb = new int[] { b.Major, b.Minor, b.Build < 0 ? 0 : b.Build, b.Revision < 0 ? 0 : b.Revision };
        for (int i = 0; i < 4; i++)
        {
            // Stops at the first differing component; e.g. 1.10 vs 1.9 compares 10 with 9 at index
            // 1 and returns 1.
            if (pa[i] != pb[i]) return pa[i] < pb[i] ? -1 : 1;
        }
        return 0;
    }

    /// <summary>
    /// Parses the file and rebuilds every derived table. Any exception, from bad JSON, an invalid
    /// hex string or a missing id on a root, sets Schema to null and appends the exception to
    /// m1-schema-error.log; collections already refilled during that attempt keep their contents,
    /// but readers stop at the null Schema check.
    /// </summary>
    public static void Load(string path)
    {
        try
        {
            string json = File.ReadAllText(path);
            var ser = new JavaScriptSerializer();
            // A top-level array or scalar makes the cast yield null, and the method returns with
            // the previously derived state untouched.
            Schema = ser.DeserializeObject(json) as Dictionary<string, object>;
            if (Schema == null) return;

            SchemaId = Schema.ContainsKey("schemaId") ? Convert.ToString(Schema["schemaId"]) : "";

            // Class type info RVAs (for static-field resolution).
            var rvas = GetDict(Schema, "typeInfoRvas");
            // Missing keys come back from GetString as "", which ParseHex turns into 0, so a
            // schema without a Game entry gives a zero RVA instead of an exception.
            GameTypeInfoRva = ParseHex(GetString(rvas, "Game"));
            TableDataTypeInfoRva = ParseHex(GetString(rvas, "TableData"));

            // Cleared first so anchors from a previous schema never linger.
            BackupAnchors.Clear();
            foreach (var kvp in rvas)
            {
                if (kvp.Key == "Game") continue;
                // Each value goes through the same hex parsing as Game, so values must be hex text
                // with or without 0x.
                var probe = new AnchorProbe { Name = kvp.Key, Rva = ParseHex(Convert.ToString(kvp.Value)) };
                BackupAnchors.Add(probe);
            }

            // staticFieldsOffsetInClass is published by schemaToCollector on the game.staticFields root.
            var roots = GetArray(Schema.ContainsKey("roots") ? Schema["roots"] : null);
            // Only the first root whose id is game.staticFields is used; when none matches,
            // StaticFieldsOffsetInClass keeps its current value, 0xB8 on first load.
            if (roots != null)
            {
                foreach (var r in roots)
                {
                    var root = r as Dictionary<string, object>;
                    // Each root needs an "id" entry; the cast reads it before any other field.
                    if (root == null || (string)root["id"] != "game.staticFields") continue;
                    // A matching root that lacks staticFieldsOffsetInClass sets the offset to 0,
                    // since GetString returns "" and ParseHex("") is 0.
                    StaticFieldsOffsetInClass = ParseHex(GetString(root, "staticFieldsOffsetInClass"));
                    break;
                }
            }

            // Cleared before rebuilding so a reload never keeps paths that were removed from the
            // schema.
            Paths.Clear();
            var paths = GetDict(Schema, "paths");
            foreach (var kvp in paths)
            {
                var p = kvp.Value as Dictionary<string, object>;
                if (p == null) continue;
                var stepsRaw = GetArray(p.ContainsKey("steps") ? p["steps"] : null);
                // Paths with no steps or a non-array steps value are dropped and never appear in
                // the snapshot.
                if (stepsRaw == null || stepsRaw.Length == 0) continue;

                // Example: a key "party.list" or "frontHeroes" makes an array path, while
                // "mainHero" yields a single object or null.
                var def = new PathDef { Name = kvp.Key, AsArray = kvp.Key.Contains(".list") || kvp.Key.StartsWith("frontHeroes") };
                def.Steps = new List<StepDef>();
                foreach (var sObj in stepsRaw)
                {
                    // A step that is not a JSON object leaves s null; GetString then returns "",
                    // giving offset 0 and an empty kind, so the step becomes a plain pointer
                    // dereference at offset 0.
                    var s = sObj as Dictionary<string, object>;
                    var step = new StepDef();
                    step.Offset = ParseHex(GetString(s, "offset"));
                    step.Name = GetString(s, "name");
                    step.Kind = GetString(s, "kind");
                    def.Steps.Add(step);
                }
                Paths.Add(def);
            }

            // Load class field offsets (used by TablesJson / UI readers).
            ObjectOffsets.Clear();
            // Each entry maps a type name to its field list; Off later looks up type and field
            // names taken from here.
            var objects = GetDict(Schema, "objects");
            foreach (var kvp in objects)
            {
                var obj = kvp.Value as Dictionary<string, object>;
                if (obj == null) continue;
                var fieldsRaw = GetArray(obj.ContainsKey("fields") ? obj["fields"] : null);
                // Types without a fields array get no entry, so every Off lookup on them returns
                // 0.
                if (fieldsRaw == null) continue;
                var offsets = new Dictionary<string, long>();
                foreach (var f in fieldsRaw)
                {
                    var fd = f as Dictionary<string, object>;
                    if (fd == null) continue;
                    var name = GetString(fd, "name");
                    var offset = ParseHex(GetString(fd, "offset"));
                    // Unnamed fields are skipped; when a name repeats, the later offset overwrites
                    // the earlier one.
                    if (string.IsNullOrEmpty(name)) continue;
                    offsets[name] = offset;
                }
                ObjectOffsets[kvp.Key] = offsets;
            }
        }
        catch (Exception ex)
        {
            // Marks the schema unusable so every public reader returns its not-loaded response.
            Schema = null;
            // Logging failures are swallowed so a read-only directory cannot turn a bad schema
            // into an unhandled exception.
            try { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "m1-schema-error.log"),
                "[" + DateTime.Now.ToString("o") + "] " + ex + Environment.NewLine); } catch { }
        }
    }

    /// <summary>
    /// Output is one of four shapes: schema not loaded, game not running, handle refused, or the
    /// full snapshot with game metadata and one entry per path. A fingerprint mismatch does not
    /// stop reading; the paths are still resolved and versionMismatch plus an error message are
    /// added at the end.
    /// </summary>
    public static string SnapshotJson()
    {
        if (Schema == null) return "{\"enabled\":false,\"schemaId\":null,\"error\":\"schema not loaded\"}";

        // When several processes share the name, only the first one returned is read.
        var procs = Process.GetProcessesByName("PathOfIdle");
        if (procs.Length == 0)
        {
            return "{\"enabled\":true,\"schemaId\":\"" + JsonEscape(SchemaId) +
                   "\",\"game\":{\"running\":false},\"paths\":{}}";
        }
        var proc = procs[0];
        var handle = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, (uint)proc.Id);
        if (handle == IntPtr.Zero)
        {
            return "{\"enabled\":true,\"schemaId\":\"" + JsonEscape(SchemaId) +
                   "\",\"game\":{\"running\":true,\"connected\":false},\"paths\":{},\"error\":\"OpenProcess failed\"}";
        }

        try
        {
            // Returns 0 when the module is absent or module listing throws; the RVA reads below
            // then hit low absolute addresses, fail, and surface as zero pointers.
            long gameBase = FindModuleBase(proc, "GameAssembly.dll");
            string expectedSha = GetString(GetDict(Schema, "source"), "gameAssemblySha256");
            string actualSha = GetGameAssemblySha256(proc);
            // A match needs both hashes present and equal ignoring case. Mismatch is flagged
            // whenever the schema carries a hash that does not match, including when the actual
            // hash could not be computed; with no expected hash both flags stay false and no error
            // is appended.
            bool versionMatch = !string.IsNullOrEmpty(expectedSha) && !string.IsNullOrEmpty(actualSha) &&
                string.Equals(expectedSha, actualSha, StringComparison.OrdinalIgnoreCase);
            bool versionMismatch = !string.IsNullOrEmpty(expectedSha) && !versionMatch;
            var fingerprintJson = "{\"expectedSha\":\"" + JsonEscape(expectedSha) + "\",\"actualSha\":\"" + JsonEscape(actualSha ?? "") +
                                  "\",\"match\":" + (versionMatch ? "true" : "false") + "}";
            // Begins with a comma because it is spliced into the root object after the paths
            // object.
            string error = versionMismatch
                ? ",\"versionMismatch\":true,\"error\":\"game assembly fingerprint mismatch (schema built for different version). Run: node tools/rebuild-schema.mjs\""
                : "";

            long classPtr;
            // classPtr is set even when static fields come back 0, so the snapshot shows which of
            // the two hops failed; a zero staticFields makes every path resolve to null or [].
            long staticFields = ReadStaticFields(handle, gameBase, out classPtr);
            // The raw 8 bytes at the Game type-info slot are reported in hex next to the decoded
            // pointer.
            string raw8 = ReadRaw8Hex(handle, gameBase + GameTypeInfoRva);
            string anchorChecks = ReadAnchorChecks(handle, gameBase);
            var sb = new StringBuilder();
            sb.Append("{\"enabled\":true,\"schemaId\":\"" + JsonEscape(SchemaId) + "\",");
            sb.Append("\"game\":{\"running\":true,\"pid\":" + proc.Id + ",");
            // Base address, classPtr and staticFields are written as bare hex, while the RVA and
            // offset fields carry a 0x prefix.
            sb.Append("\"baseAddress\":\"" + gameBase.ToString("X") + "\",");
            sb.Append("\"gameTypeInfoRva\":\"0x" + GameTypeInfoRva.ToString("X") + "\",");
            sb.Append("\"gameTypeInfoRawBytes\":\"" + (raw8 ?? "") + "\",");
            sb.Append("\"classPtr\":\"" + classPtr.ToString("X") + "\",");
            sb.Append("\"staticFieldsOffset\":\"0x" + StaticFieldsOffsetInClass.ToString("X") + "\",");
            sb.Append("\"staticFields\":\"" + staticFields.ToString("X") + "\",");
            sb.Append("\"anchorChecks\":" + anchorChecks + ",");
            sb.Append("\"fingerprint\":" + fingerprintJson + "},\"paths\":{");

            // Comma before every path but the first; each value is a hero object, null, or an
            // array from ResolvePath.
            for (int i = 0; i < Paths.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append("\"" + JsonEscape(Paths[i].Name) + "\":");
                sb.Append(ResolvePath(handle, staticFields, Paths[i]));
            }
            // Closes the paths object, appends the optional mismatch fields, then closes the root.
            sb.Append("}" + error + "}");
            return sb.ToString();
        }
        catch (Exception ex)
        {
            // Any exception while reading collapses the output to an error object; the finally
            // block still closes the handle.
            return "{\"enabled\":true,\"schemaId\":\"" + JsonEscape(SchemaId) + "\",\"error\":\"" + JsonEscape(ex.Message) + "\"}";
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Shapes the results from Walk: no results gives [] for array paths or null otherwise; one
    /// result on a non-array path is returned bare; anything else is wrapped in an array, so a
    /// non-array path that reaches three heroes through a list step still returns an array of
    /// three.
    /// </summary>
    private static string ResolvePath(IntPtr handle, long startAddress, PathDef path)
    {
        var results = new List<string>();
        Walk(handle, startAddress, path, 0, results);
        if (results.Count == 0) return path.AsArray ? "[]" : "null";
        if (!path.AsArray && results.Count == 1) return results[0];
        return "[" + string.Join(",", results.ToArray()) + "]";
    }

    /// <summary>
    /// Depth-first, one step per call. Address 0, from a null field or a failed read, ends the
    /// branch without output; after the last step the address is treated as a hero object and added
    /// if HeroJson accepts it.
    /// </summary>
    private static void Walk(IntPtr handle, long address, PathDef path, int stepIndex, List<string> results)
    {
        if (address == 0) return;
        if (stepIndex >= path.Steps.Count)
        {
            // Terminal object: assume a hero-like game object.
            var heroJson = HeroJson(handle, address);
            if (heroJson != null) results.Add(heroJson);
            return;
        }

        var step = path.Steps[stepIndex];
        // A list step reads the list pointer at the offset and recurses into each element with the
        // next step, so one path can fan out to many results.
        if (step.Kind == "list")
        {
            long listPtr = ReadPtr(handle, address + step.Offset);
            int size = ReadListSize(handle, listPtr);
            // At most 500 elements per list step; nested list steps multiply, so two list steps
            // can reach 250,000 walks.
            for (int i = 0; i < size && i < 500; i++)
            {
                long element = ReadListElement(handle, listPtr, i);
                Walk(handle, element, path, stepIndex + 1, results);
            }
            return;
        }

        // Any non-list kind, including an empty one, is a single pointer hop.
        long next = ReadPtr(handle, address + step.Offset);
        Walk(handle, next, path, stepIndex + 1, results);
    }

    /// <summary>
    /// Requires a non-null saveHeroData pointer and returns null otherwise, which is how Walk drops
    /// end objects that are not heroes. Fields missing from the schema make Off return 0, so those
    /// reads land at the object's start instead of failing; a failed int read appears in the JSON
    /// as -2147483648.
    /// </summary>
    private static string HeroJson(IntPtr handle, long heroData)
    {
        long saveHero = ReadPtr(handle, heroData + Off("HeroData", "saveHeroData"));
        if (saveHero == 0) return null;

        // All integer fields are read from SaveHeroData, while the three object pointers further
        // down come from HeroData itself.
        int uniqueId = ReadInt32(handle, saveHero + Off("SaveHeroData", "uniqueId"));
        int id = ReadInt32(handle, saveHero + Off("SaveHeroData", "id"));
        int quality = ReadInt32(handle, saveHero + Off("SaveHeroData", "quality"));
        int level = ReadInt32(handle, saveHero + Off("SaveHeroData", "level"));
        int jobId = ReadInt32(handle, saveHero + Off("SaveHeroData", "jobId"));
        int exp = ReadInt32(handle, saveHero + Off("SaveHeroData", "exp"));
        int raceId = ReadInt32(handle, saveHero + Off("SaveHeroData", "raceId"));
        int hairId = ReadInt32(handle, saveHero + Off("SaveHeroData", "hairId"));
        int faceId = ReadInt32(handle, saveHero + Off("SaveHeroData", "faceId"));
        int nameId = ReadInt32(handle, saveHero + Off("SaveHeroData", "nameId"));
        int blessLevel = ReadInt32(handle, saveHero + Off("SaveHeroData", "blessLevel"));
        // Bool fields read one byte; any non-zero byte is true and a failed read is false.
        bool isRecruit = ReadBool(handle, saveHero + Off("SaveHeroData", "isRecruit"));
        int addExp = ReadInt32(handle, saveHero + Off("SaveHeroData", "addExp"));
        bool isLevelUp = ReadBool(handle, saveHero + Off("SaveHeroData", "isLevelUp"));
        int talentRemainPoint = ReadInt32(handle, saveHero + Off("SaveHeroData", "talentRemainPoint"));
        int talentStickPoint = ReadInt32(handle, saveHero + Off("SaveHeroData", "talentStickPoint"));
        int baseSkillId = ReadInt32(handle, saveHero + Off("SaveHeroData", "baseSkillId"));
        int recruitLevel = ReadInt32(handle, saveHero + Off("SaveHeroData", "recruitLevel"));
        int tortureCount = ReadInt32(handle, saveHero + Off("SaveHeroData", "tortureCount"));
        int blessTalentPoint = ReadInt32(handle, saveHero + Off("SaveHeroData", "blessTalentPoint"));
        int sanityPoint = ReadInt32(handle, saveHero + Off("SaveHeroData", "sanityPoint"));
        int costBlood = ReadInt32(handle, saveHero + Off("SaveHeroData", "costBlood"));
        // These pointers are printed as hex for diagnostics; the attribute, equipment and talent
        // helpers below read the same pointers again on their own.
        long heroEquipData = ReadPtr(handle, heroData + Off("HeroData", "heroEquipData"));
        long heroTalentData = ReadPtr(handle, heroData + Off("HeroData", "heroTalentData"));
        long attrData = ReadPtr(handle, heroData + Off("HeroData", "attrData"));
        // The name is a managed string object reached through one more pointer; ReadString returns
        // "" when it is null or its length is out of range.
        long namePtr = ReadPtr(handle, saveHero + Off("SaveHeroData", "name"));
        string name = ReadString(handle, namePtr);

        return "{\"heroData\":\"0x" + heroData.ToString("X") + "\"" +
            ",\"uniqueId\":" + uniqueId + ",\"id\":" + id + ",\"quality\":" + quality +
            ",\"level\":" + level + ",\"jobId\":" + jobId +
            ",\"name\":\"" + JsonEscape(name) + "\",\"exp\":" + exp +
            ",\"raceId\":" + raceId + ",\"hairId\":" + hairId + ",\"faceId\":" + faceId + ",\"nameId\":" + nameId +
            ",\"blessLevel\":" + blessLevel + ",\"isRecruit\":" + (isRecruit ? "true" : "false") +
            ",\"addExp\":" + addExp + ",\"isLevelUp\":" + (isLevelUp ? "true" : "false") +
            ",\"talentRemainPoint\":" + talentRemainPoint + ",\"talentStickPoint\":" + talentStickPoint +
            ",\"baseSkillId\":" + baseSkillId + ",\"recruitLevel\":" + recruitLevel + ",\"tortureCount\":" + tortureCount +
            ",\"blessTalentPoint\":" + blessTalentPoint + ",\"sanityPoint\":" + sanityPoint + ",\"costBlood\":" + costBlood +
            ",\"heroEquipData\":\"0x" + heroEquipData.ToString("X") + "\"" +
            ",\"heroTalentData\":\"0x" + heroTalentData.ToString("X") + "\"" +
            ",\"attrData\":\"0x" + attrData.ToString("X") + "\"" +
            ",\"attributes\":" + ReadAttrJson(handle, heroData) +
            ",\"mainAttributes\":" + ReadMainAttrJson(handle, heroData) +
            ",\"equipment\":" + ReadEquipmentJson(handle, heroData) +
            ",\"talents\":" + ReadTalentsJson(handle, heroData) + "}";
    }

    /// <summary>
    /// Returns 0 both for an unknown type or field and for a real field at offset 0, and callers
    /// cannot tell these apart; e.g. without a SaveHeroData "level" entry, HeroJson reads level at
    /// saveHero + 0.
    /// </summary>
    private static long Off(string typeName, string fieldName)
    {
        Dictionary<string, long> fields;
        if (ObjectOffsets.TryGetValue(typeName, out fields) && fields.ContainsKey(fieldName))
        {
            return fields[fieldName];
        }
        return 0;
    }

    /// <summary>
    /// heroData, then attrData, then attrDic, rendered as a key-to-float object; any zero pointer
    /// along the way yields "{}".
    /// </summary>
    private static string ReadAttrJson(IntPtr handle, long heroData)
    {
        long attrData = ReadPtr(handle, heroData + Off("HeroData", "attrData"));
        long attrDic = attrData != 0 ? ReadPtr(handle, attrData + Off("AttrData", "attrDic")) : 0L;
        return ReadIntFloatDictionaryJson(handle, attrDic);
    }

    /// <summary>
    /// Same dictionary format as ReadAttrJson, but reached through saveHeroData's mainAttrDic.
    /// </summary>
    private static string ReadMainAttrJson(IntPtr handle, long heroData)
    {
        long saveHero = ReadPtr(handle, heroData + Off("HeroData", "saveHeroData"));
        long mainAttrDic = saveHero != 0 ? ReadPtr(handle, saveHero + Off("SaveHeroData", "mainAttrDic")) : 0L;
        return ReadIntFloatDictionaryJson(handle, mainAttrDic);
    }

    /// <summary>
    /// Walks the hero's equipment field list, capped at 200 slots. Slots without a field or item
    /// pointer are skipped, yet "position" keeps the list index, so items in slots 0 and 2 come out
    /// as positions 0 and 2 with the gap visible. Save data, table rows, affixes, runes and gear
    /// attributes are each read through their own pointer, and a zero pointer falls back to
    /// defaults.
    /// </summary>
    private static string ReadEquipmentJson(IntPtr handle, long heroData)
    {
        long heroEquip = ReadPtr(handle, heroData + Off("HeroData", "heroEquipData"));
        long list = heroEquip != 0 ? ReadPtr(handle, heroEquip + Off("HeroEquipData", "fieldList")) : 0L;
        int size = ReadListSize(handle, list);
        if (size > 200) size = 200;
        var sb = new StringBuilder();
        sb.Append('[');
        int written = 0;
        for (int i = 0; i < size; i++)
        {
            long field = ReadListElement(handle, list, i);
            long itemData = field != 0 ? ReadPtr(handle, field + Off("ItemFieldData", "itemData")) : 0L;
            if (itemData == 0) continue;

            long saveItem = ReadPtr(handle, itemData + Off("ItemData", "saveItemData"));
            long equipData = ReadPtr(handle, itemData + Off("ItemData", "itemEquipData"));
            long tItemData = ReadPtr(handle, itemData + Off("ItemData", "tItemData"));

            // With no save data, type and id default to -1 so a client can tell "unknown" from a
            // real 0; the other counters default to 0.
            int itemType = saveItem != 0 ? ReadInt32(handle, saveItem + Off("SaveItemData", "type")) : -1;
            int itemId = saveItem != 0 ? ReadInt32(handle, saveItem + Off("SaveItemData", "id")) : -1;
            int count = saveItem != 0 ? ReadInt32(handle, saveItem + Off("SaveItemData", "count")) : 0;
            int quality = saveItem != 0 ? ReadInt32(handle, saveItem + Off("SaveItemData", "quality")) : 0;
            int level = saveItem != 0 ? ReadInt32(handle, saveItem + Off("SaveItemData", "level")) : 0;
            int mainAttrValue = saveItem != 0 ? ReadInt32(handle, saveItem + Off("SaveItemData", "mainAttrValue")) : 0;
            int forgeLevel = saveItem != 0 ? ReadInt32(handle, saveItem + Off("SaveItemData", "forgeLevel")) : 0;

            // Display names come from the linked table rows, TItem and TEquip and TEquipPart, not
            // from the save data.
            string itemName = tItemData != 0 ? ReadString(handle, ReadPtr(handle, tItemData + Off("TItem", "name"))) : "";

            // Both table pointers hang off ItemEquipData; a non-equipment item has no equip data,
            // so its names stay empty and partId stays 0.
            long tEquipData = equipData != 0 ? ReadPtr(handle, equipData + Off("ItemEquipData", "tEquipData")) : 0L;
            long tEquipPartData = equipData != 0 ? ReadPtr(handle, equipData + Off("ItemEquipData", "tEquipPartData")) : 0L;
            string equipName = tEquipData != 0 ? ReadString(handle, ReadPtr(handle, tEquipData + Off("TEquip", "_name"))) : "";
            int partId = tEquipPartData != 0 ? ReadInt32(handle, tEquipPartData + Off("TEquipPart", "id")) : 0;
            string partName = tEquipPartData != 0 ? ReadString(handle, ReadPtr(handle, tEquipPartData + Off("TEquipPart", "_name"))) : "";

            long affixList = equipData != 0 ? ReadPtr(handle, equipData + Off("ItemEquipData", "affixList")) : 0L;
            long runeList = equipData != 0 ? ReadPtr(handle, equipData + Off("ItemEquipData", "slotRuneList")) : 0L;
            string affixesJson = ReadAffixListJson(handle, affixList);
            string runesJson = ReadRuneListJson(handle, runeList);
            // Gear attributes use the same int-to-float dictionary format as hero attributes; "{}"
            // when there is no equip data.
            string gearAttrJson = equipData != 0 ? ReadEquipAttrJson(handle, equipData) : "{}";

            // The post-increment puts a comma before every written entry except the first;
            // counting written items instead of the index keeps skipped slots from leaving stray
            // commas.
            if (written++ > 0) sb.Append(',');
            sb.Append(
                "{\"itemType\":" + itemType +
                ",\"itemId\":" + itemId +
                ",\"position\":" + i +
                ",\"count\":" + count +
                ",\"quality\":" + quality +
                ",\"level\":" + level +
                ",\"mainAttrValue\":" + mainAttrValue +
                ",\"forgeLevel\":" + forgeLevel +
                ",\"itemName\":\"" + JsonEscape(itemName) + "\"" +
                ",\"equipName\":\"" + JsonEscape(equipName) + "\"" +
                ",\"partId\":" + partId +
                ",\"partName\":\"" + JsonEscape(partName) + "\"" +
                ",\"affixes\":" + affixesJson +
                ",\"runes\":" + runesJson +
                ",\"attributes\":" + gearAttrJson + "}");
        }
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// Reads a list of AffixData wrappers, capped at 200, each pointing to save data and to a
    /// TAffix row for the description.
    /// </summary>
    private static string ReadAffixListJson(IntPtr handle, long listPtr)
    {
        int size = ReadListSize(handle, listPtr);
        if (size > 200) size = 200;
        var sb = new StringBuilder();
        sb.Append('[');
        int written = 0;
        for (int i = 0; i < size; i++)
        {
            long affix = ReadListElement(handle, listPtr, i);
            if (affix == 0) continue;

            long saveAffix = ReadPtr(handle, affix + Off("AffixData", "saveData"));
            long tAffix = ReadPtr(handle, affix + Off("AffixData", "tAffixData"));
            int affixId = saveAffix != 0 ? ReadInt32(handle, saveAffix + Off("SaveAffixData", "id")) : -1;
            int quality = saveAffix != 0 ? ReadInt32(handle, saveAffix + Off("SaveAffixData", "quality")) : 0;
            int level = saveAffix != 0 ? ReadInt32(handle, saveAffix + Off("SaveAffixData", "level")) : 0;
            int value = saveAffix != 0 ? ReadInt32(handle, saveAffix + Off("SaveAffixData", "value")) : 0;
            int talentId = saveAffix != 0 ? ReadInt32(handle, saveAffix + Off("SaveAffixData", "talentId")) : 0;
            int abilityId = saveAffix != 0 ? ReadInt32(handle, saveAffix + Off("SaveAffixData", "abilityId")) : 0;
            string des = tAffix != 0 ? ReadString(handle, ReadPtr(handle, tAffix + Off("TAffix", "_des"))) : "";
            // Drops affixes without save data, where id defaulted to -1, and those whose id read
            // failed to int.MinValue; this check comes after all reads, so skipped entries still
            // cost their reads.
            if (affixId < 0) continue;
            if (written++ > 0) sb.Append(',');
            sb.Append("{\"id\":" + affixId + ",\"quality\":" + quality + ",\"level\":" + level + ",\"value\":" + value +
                ",\"talentId\":" + talentId + ",\"abilityId\":" + abilityId + ",\"des\":\"" + JsonEscape(des) + "\"}");
        }
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// Capped at 100 slots. A slot with no save data is still written, with -1 for index, type and
    /// rune id, so empty rune sockets stay visible; each rune's affixes come from its save data's
    /// affix list.
    /// </summary>
    private static string ReadRuneListJson(IntPtr handle, long listPtr)
    {
        int size = ReadListSize(handle, listPtr);
        if (size > 100) size = 100;
        var sb = new StringBuilder();
        sb.Append('[');
        int written = 0;
        for (int i = 0; i < size; i++)
        {
            long slot = ReadListElement(handle, listPtr, i);
            if (slot == 0) continue;

            long save = ReadPtr(handle, slot + Off("SlotRuneData", "saveData"));
            long tRune = ReadPtr(handle, slot + Off("SlotRuneData", "tRuneData"));
            int slotIndex = save != 0 ? ReadInt32(handle, save + Off("SaveSlotRuneData", "slotIndex")) : -1;
            int slotType = save != 0 ? ReadInt32(handle, save + Off("SaveSlotRuneData", "slotType")) : -1;
            int runeId = save != 0 ? ReadInt32(handle, save + Off("SaveSlotRuneData", "runeId")) : -1;
            int quality = save != 0 ? ReadInt32(handle, save + Off("SaveSlotRuneData", "quality")) : 0;
            string name = tRune != 0 ? ReadString(handle, ReadPtr(handle, tRune + Off("TRune", "_name"))) : "";
            long affList = save != 0 ? ReadPtr(handle, save + Off("SaveSlotRuneData", "affixList")) : 0L;
            if (written++ > 0) sb.Append(',');
            sb.Append("{\"slotIndex\":" + slotIndex + ",\"slotType\":" + slotType + ",\"runeId\":" + runeId +
                ",\"quality\":" + quality + ",\"name\":\"" + JsonEscape(name) + "\",\"affixes\":" + ReadSaveAffixListJson(handle, affList) + "}");
        }
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// Elements here are SaveAffixData objects themselves, not AffixData wrappers, so fields are
    /// read directly off each element; unlike ReadAffixListJson there is no id filter, so every
    /// non-null element is written.
    /// </summary>
    private static string ReadSaveAffixListJson(IntPtr handle, long listPtr)
    {
        int size = ReadListSize(handle, listPtr);
        if (size > 200) size = 200;
        var sb = new StringBuilder();
        sb.Append('[');
        int written = 0;
        for (int i = 0; i < size; i++)
        {
            long element = ReadListElement(handle, listPtr, i);
            if (element == 0) continue;
            int id = ReadInt32(handle, element + Off("SaveAffixData", "id"));
            int quality = ReadInt32(handle, element + Off("SaveAffixData", "quality"));
            int level = ReadInt32(handle, element + Off("SaveAffixData", "level"));
            int value = ReadInt32(handle, element + Off("SaveAffixData", "value"));
            if (written++ > 0) sb.Append(',');
            sb.Append("{\"id\":" + id + ",\"quality\":" + quality + ",\"level\":" + level + ",\"value\":" + value + "}");
        }
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// ItemEquipData, then equipAttrData, then attrDic; "{}" when any pointer is zero.
    /// </summary>
    private static string ReadEquipAttrJson(IntPtr handle, long itemEquipData)
    {
        long attrData = ReadPtr(handle, itemEquipData + Off("ItemEquipData", "equipAttrData"));
        long attrDic = attrData != 0 ? ReadPtr(handle, attrData + Off("EquipAttrData", "attrDic")) : 0L;
        return ReadIntFloatDictionaryJson(handle, attrDic);
    }

    /// <summary>
    /// Merges talents from two sources, the talentDic dictionary values first and then
    /// extraTalentList. The visited set holds TalentData addresses, so a talent reachable from both
    /// is written once; e.g. a dictionary of 5 talents plus an extra list of 3 where one is shared
    /// gives 7 entries.
    /// </summary>
    private static string ReadTalentsJson(IntPtr handle, long heroData)
    {
        long heroTalent = ReadPtr(handle, heroData + Off("HeroData", "heroTalentData"));
        long talentDic = heroTalent != 0 ? ReadPtr(handle, heroTalent + Off("HeroTalentData", "talentDic")) : 0L;
        long extraList = heroTalent != 0 ? ReadPtr(handle, heroTalent + Off("HeroTalentData", "extraTalentList")) : 0L;
        var visited = new HashSet<long>();
        var items = new List<string>();

        // 24 bytes per entry matches an int-key, object-value dictionary entry: hash and next
        // ints, the int key padded to 8 bytes, then the 8-byte value pointer at +0x10.
        var pairs = ReadIntPointerDictionary(handle, talentDic, entrySize: 24);
        foreach (var pair in pairs)
        {
            if (pair.Value == 0 || visited.Contains(pair.Value)) continue;
            visited.Add(pair.Value);
            items.Add(TalentJson(handle, pair.Value));
        }

        int size = ReadListSize(handle, extraList);
        // At most 500 extra-list entries are read.
        if (size > 500) size = 500;
        for (int i = 0; i < size; i++)
        {
            long element = ReadListElement(handle, extraList, i);
            if (element == 0 || visited.Contains(element)) continue;
            visited.Add(element);
            items.Add(TalentJson(handle, element));
        }
        return "[" + string.Join(",", items.ToArray()) + "]";
    }

    /// <summary>
    /// Save fields (id, level, position, flags) come from SaveTalentData and static fields from the
    /// TTalent row. The &amp;&amp; on the bool reads skips the read when save is 0, giving false;
    /// baseLevel and isRuneWords sit on TalentData itself and are read whatever the other pointers
    /// hold.
    /// </summary>
    private static string TalentJson(IntPtr handle, long talentData)
    {
        long save = ReadPtr(handle, talentData + Off("TalentData", "saveTalentData"));
        long table = ReadPtr(handle, talentData + Off("TalentData", "tTalentData"));
        int id = save != 0 ? ReadInt32(handle, save + Off("SaveTalentData", "id")) : -1;
        int level = save != 0 ? ReadInt32(handle, save + Off("SaveTalentData", "level")) : 0;
        int posId = save != 0 ? ReadInt32(handle, save + Off("SaveTalentData", "posId")) : 0;
        bool isFixed = save != 0 && ReadBool(handle, save + Off("SaveTalentData", "isFixed"));
        bool isInspired = save != 0 && ReadBool(handle, save + Off("SaveTalentData", "isInspired"));
        bool isAlien = save != 0 && ReadBool(handle, save + Off("SaveTalentData", "isAlien"));

        int tableId = table != 0 ? ReadInt32(handle, table + Off("TTalent", "id")) : 0;
        int jobId = table != 0 ? ReadInt32(handle, table + Off("TTalent", "jobId")) : 0;
        int type = table != 0 ? ReadInt32(handle, table + Off("TTalent", "type")) : 0;
        int floor = table != 0 ? ReadInt32(handle, table + Off("TTalent", "floor")) : 0;
        int skillId = table != 0 ? ReadInt32(handle, table + Off("TTalent", "skillId")) : 0;
        int masteryId = table != 0 ? ReadInt32(handle, table + Off("TTalent", "masteryId")) : 0;
        string name = table != 0 ? ReadString(handle, ReadPtr(handle, table + Off("TTalent", "name"))) : "";

        int baseLevel = ReadInt32(handle, talentData + Off("TalentData", "baseLevel"));
        bool isRuneWords = ReadBool(handle, talentData + Off("TalentData", "isRuneWords"));

        return "{\"id\":" + id + ",\"level\":" + level + ",\"posId\":" + posId +
            ",\"isFixed\":" + (isFixed ? "true" : "false") + ",\"isInspired\":" + (isInspired ? "true" : "false") +
            ",\"isAlien\":" + (isAlien ? "true" : "false") +
            ",\"baseLevel\":" + baseLevel + ",\"isRuneWords\":" + (isRuneWords ? "true" : "false") +
            ",\"tableId\":" + tableId + ",\"jobId\":" + jobId + ",\"type\":" + type +
            ",\"floor\":" + floor + ",\"skillId\":" + skillId + ",\"masteryId\":" + masteryId +
            ",\"name\":\"" + JsonEscape(name) + "\"}";
    }
    /// <summary>
    /// Keys become quoted strings because JSON object keys must be strings; values use up to three
    /// decimals in invariant culture, e.g. key 7 with value 12.34567 gives "7":12.346 and 5.0 gives
    /// 5.
    /// </summary>
    private static string ReadIntFloatDictionaryJson(IntPtr handle, long dictPtr)
    {
        var pairs = ReadIntFloatDictionary(handle, dictPtr);
        var sb = new StringBuilder();
        sb.Append('{');
        for (int i = 0; i < pairs.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append("\"" + pairs[i].Key.ToString(CultureInfo.InvariantCulture) + "\":");
            sb.Append(pairs[i].Value.ToString("0.###", CultureInfo.InvariantCulture));
        }
        sb.Append('}');
        return sb.ToString();
    }

    // Mono Dictionary<TKey, TValue> scan (count/entries 32-bit fields; handles wide Il2Cpp struct sizes).
    private static List<KeyValuePair<int, float>> ReadIntFloatDictionary(IntPtr handle, long dictPtr)
    {
        // Reads a dictionary object with the entries array at +0x18 and the count at +0x20; the
        // array's length sits at entries + 0x18 and its elements start at +0x20, 16 bytes each:
        // hash, next, int key, float value.
        var result = new List<KeyValuePair<int, float>>();
        if (dictPtr == 0) return result;
        long entriesPtr = ReadPtr(handle, dictPtr + 0x18);
        if (entriesPtr == 0) return result;
        int count = ReadInt32(handle, dictPtr + 0x20);
        // The array length is read as 8 bytes and cut to int; together with the count it must fall
        // inside fixed bounds or the dictionary is treated as empty, which keeps a garbage pointer
        // from driving a huge loop.
        int bound = (int)ReadPtr(handle, entriesPtr + 0x18);
        if (count <= 0 || count > 10000 || bound <= 0 || bound > 100000) return result;

        // Stops after count entries are collected or the array bound is reached, whichever comes
        // first.
        for (int i = 0; i < bound && result.Count < count; i++)
        {
            // Example: entry 3 starts at entries + 0x20 + 3 * 0x10 = entries + 0x50, with its key
            // at +0x58 and its value bits at +0x5C.
            long entryBase = entriesPtr + 0x20 + i * 0x10;
            // Entries whose hash int is -1 are skipped as free slots.
            if (ReadInt32(handle, entryBase) == -1) continue;
            int key = ReadInt32(handle, entryBase + 0x8);
            int valueBits = ReadInt32(handle, entryBase + 0xC);
            // The value's raw 32 bits are reinterpreted as an IEEE float, so bits 0x3F800000
            // become 1.0.
            float value = BitConverter.ToSingle(BitConverter.GetBytes(valueBits), 0);
            result.Add(new KeyValuePair<int, float>(key, value));
        }
        return result;
    }

    /// <summary>
    /// Same dictionary layout as ReadIntFloatDictionary, but the entry stride comes from the caller
    /// and the value is an 8-byte pointer at entry + 0x10; both callers pass 24.
    /// </summary>
    private static List<KeyValuePair<int, long>> ReadIntPointerDictionary(IntPtr handle, long dictPtr, int entrySize)
    {
        var result = new List<KeyValuePair<int, long>>();
        if (dictPtr == 0) return result;
        long entriesPtr = ReadPtr(handle, dictPtr + 0x18);
        if (entriesPtr == 0) return result;
        int count = ReadInt32(handle, dictPtr + 0x20);
        int bound = (int)ReadPtr(handle, entriesPtr + 0x18);
        if (count <= 0 || count > 10000 || bound <= 0 || bound > 100000) return result;

        for (int i = 0; i < bound && result.Count < count; i++)
        {
            // Example with stride 24: entry 2 starts at entries + 0x20 + 0x30 = entries + 0x50 and
            // its pointer is at +0x60.
            long entryBase = entriesPtr + 0x20 + (long)i * entrySize;
            if (ReadInt32(handle, entryBase) == -1) continue;
            int key = ReadInt32(handle, entryBase + 0x8);
            long ptr = ReadPtr(handle, entryBase + 0x10);
            // Zero-valued pointers are not added and do not count toward count, so the scan may go
            // further into the array to find count non-null values.
            if (ptr != 0)
            {
                result.Add(new KeyValuePair<int, long>(key, ptr));
            }
        }
        return result;
    }

    /// <summary>
    /// One byte is read, as a bool field takes; a failed read yields false.
    /// </summary>
    private static bool ReadBool(IntPtr handle, long address)
    {
        // A one-byte buffer matches a one-byte bool field, so a neighbouring field never affects
        // the result.
        byte[] buf = new byte[1];
        IntPtr read;
        return ReadProcessMemory(handle, (IntPtr)address, buf, 1, out read) && read.ToInt32() == 1 && buf[0] != 0;
    }

    /// <summary>
    /// Two dereferences from the module: type-info slot to class, then class +
    /// StaticFieldsOffsetInClass to the static block; returns 0 at the first failure and hands the
    /// class pointer back for reporting.
    /// </summary>
    private static long ReadStaticFields(IntPtr handle, long moduleBase, out long classPtr)
    {
        classPtr = ReadPtr(handle, moduleBase + GameTypeInfoRva);
        if (classPtr == 0) return 0;
        return ReadPtr(handle, classPtr + StaticFieldsOffsetInClass);
    }

    /// <summary>
    /// Same two hops for any class; a zero RVA returns at once, so an absent schema entry never
    /// reads the module base as if it were a class slot.
    /// </summary>
    private static long ReadStaticFieldsOf(IntPtr handle, long moduleBase, long typeInfoRva)
    {
        if (typeInfoRva == 0) return 0;
        long classPtr = ReadPtr(handle, moduleBase + typeInfoRva);
        if (classPtr == 0) return 0;
        return ReadPtr(handle, classPtr + StaticFieldsOffsetInClass);
    }

    /// <summary>
    /// Lists config tables from TableData's static dictionaries, returning tables, counts and a
    /// fixed notes array. Field offsets on TableData come from the schema, and each entry object is
    /// formatted by the matching TableDef formatter.
    /// </summary>
    public static string TablesJson()
    {
        if (Schema == null)
            return "{\"enabled\":false,\"schemaId\":null,\"error\":\"schema not loaded\"}";

        var procs = Process.GetProcessesByName("PathOfIdle");
        if (procs.Length == 0)
        {
            return "{\"enabled\":true,\"schemaId\":\"" + JsonEscape(SchemaId) +
                   "\",\"game\":{\"running\":false},\"tables\":{},\"counts\":{},\"notes\":[]}";
        }
        var proc = procs[0];
        var handle = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, (uint)proc.Id);
        if (handle == IntPtr.Zero)
        {
            return "{\"enabled\":true,\"schemaId\":\"" + JsonEscape(SchemaId) +
                   "\",\"game\":{\"running\":true,\"connected\":false},\"tables\":{},\"counts\":{},\"notes\":[]}";
        }

        try
        {
            long gameBase = FindModuleBase(proc, "GameAssembly.dll");
            long tablesStatic = ReadStaticFieldsOf(handle, gameBase, TableDataTypeInfoRva);

            // Both the static block and the TableData field list are needed: without offsets every
            // dictionary lookup would be 0 and each table would come out empty.
            if (tablesStatic == 0 || !ObjectOffsets.ContainsKey("TableData"))
            {
                return "{\"enabled\":true,\"schemaId\":\"" + JsonEscape(SchemaId) +
                       "\",\"game\":{\"running\":true,\"pid\":" + proc.Id + ",\"tableStaticFields\":\"0x" + tablesStatic.ToString("X") + "\"},\"tables\":{},\"counts\":{},\"notes\":[\"TableData static fields not readable (TableData_TypeInfo RVA missing in schema or class not initialized)\"]}";
            }

            // Output order follows this list; each DictField is looked up by name in the schema's
            // TableData fields.
            var tableDefs = new List<TableDef>();
            tableDefs.Add(new TableDef("TSkill", "TSkillDict", TSkillTableJson));
            tableDefs.Add(new TableDef("TSkillLevel", "TSkillLevelDict", TSkillLevelTableJson));
            tableDefs.Add(new TableDef("TEquip", "TEquipDict", TEquipTableJson));
            tableDefs.Add(new TableDef("TEquipPart", "TEquipPartDict", TEquipPartTableJson));
            tableDefs.Add(new TableDef("TEquipLevel", "TEquipLevelDict", TEquipLevelTableJson));
            tableDefs.Add(new TableDef("TEquipQuality", "TEquipQualityDict", TEquipQualityTableJson));
            tableDefs.Add(new TableDef("TAffix", "TAffixDict", TAffixTableJson));
            tableDefs.Add(new TableDef("TAffixQuality", "TAffixQualityDict", TAffixQualityTableJson));
            tableDefs.Add(new TableDef("THeroJob", "THeroJobDict", THeroJobTableJson));
            tableDefs.Add(new TableDef("TRune", "TRuneDict", TRuneTableJson));
            tableDefs.Add(new TableDef("TRunewords", "TRunewordsDict", TRunewordsTableJson));
            tableDefs.Add(new TableDef("TTalent", "TTalentDict", TTalentTableJson));

            var dataJson = new StringBuilder();
            dataJson.Append("{\"enabled\":true,\"schemaId\":\"" + JsonEscape(SchemaId) + "\",");
            dataJson.Append("\"game\":{\"running\":true,\"pid\":" + proc.Id + ",\"tableStaticFields\":\"0x" + tablesStatic.ToString("X") + "\"},");
            dataJson.Append("\"tables\":{");

            var countsJson = new StringBuilder("\"counts\":{");
            for (int t = 0; t < tableDefs.Count; t++)
            {
                var def = tableDefs[t];
                // Here a 0 offset is treated as "field absent" and gives an empty table, so the
                // static block's first word is never read as a dictionary.
                long offset = Off("TableData", def.DictField);
                int count = 0;
                string arrayJson;
                if (offset == 0)
                {
                    arrayJson = "[]";
                }
                else
                {
                    long dictPtr = ReadPtr(handle, tablesStatic + offset);
                    // At most 10,000 items per table; count receives the number of entries
                    // actually written.
                    arrayJson = BuildTableArrayJson(handle, dictPtr, def.ItemJson, 10000, out count);
                }
                // Both builders get their comma together so tables and counts stay aligned key for
                // key.
                if (t > 0) { dataJson.Append(','); countsJson.Append(','); }
                // Table names are fixed identifiers, so they are written without escaping.
                dataJson.Append("\"" + def.Name + "\":" + arrayJson);
                countsJson.Append("\"" + def.Name + "\":" + count);
            }

            dataJson.Append("},");
            countsJson.Append('}');
            // Counts are appended as a sibling of tables after the tables object is closed.
            dataJson.Append(countsJson.ToString());
            // The notes are constant Chinese-language text written as-is; nothing in them comes
            // from game memory.
            dataJson.Append(",\"notes\":[\"TRuneAffix 在 dump.cs 中无全局 Dictionary 字段（未挂 TableData），无法枚举；其内容通过 TRune.affixArr(id) 引用，暂不实现\"");
            dataJson.Append(",\"二维数组字段未展开（TSkillLevel.attrArr / THeroJob.mainScopeArr.baseScopeArr.constAttrArr / TAffix.equipPartParam 等），待 2D 数组布局实测后补\"");
            dataJson.Append("]}");
            return dataJson.ToString();
        }
        catch (Exception ex)
        {
            // On any exception the output keeps the tables, counts and notes keys, though empty,
            // so clients can read them without special cases.
            return "{\"enabled\":true,\"schemaId\":\"" + JsonEscape(SchemaId) + "\",\"error\":\"" + JsonEscape(ex.Message) + "\",\"tables\":{},\"counts\":{},\"notes\":[]}";
        }
        finally
        {
            CloseHandle(handle);
        }
    }
    /// <summary>
    /// Reads the int-to-pointer dictionary with a 24-byte stride, writes each distinct object once,
    /// skips entries whose formatter returns null, and stops at maxItems. count reports items
    /// written, not dictionary size: three entries where two share one object and one has id 0 give
    /// count 1.
    /// </summary>
    private static string BuildTableArrayJson(IntPtr handle, long dictPtr, Func<IntPtr, long, string> itemJson, int maxItems, out int count)
    {
        count = 0;
        if (dictPtr == 0) return "[]";
        var pairs = ReadIntPointerDictionary(handle, dictPtr, entrySize: 0x18);
        var seen = new HashSet<long>();
        var sb = new StringBuilder();
        sb.Append('[');
        int written = 0;
        foreach (var pair in pairs)
        {
            if (pair.Value == 0 || seen.Contains(pair.Value)) continue;
            seen.Add(pair.Value);
            string item = itemJson(handle, pair.Value);
            if (item == null) continue;
            if (written++ > 0) sb.Append(',');
            sb.Append(item);
            if (written >= maxItems) break;
        }
        sb.Append(']');
        count = written;
        return sb.ToString();
    }

    /// <summary>
    /// Rejects rows whose id is 0 or negative, which also covers a failed read returning
    /// int.MinValue; castDis is a float and goes through FloatJson, so an unreadable value becomes
    /// null.
    /// </summary>
    private static string TSkillTableJson(IntPtr handle, long obj)
    {
        int id = ReadInt32(handle, obj + Off("TSkill", "id"));
        if (id <= 0) return null;
        string name = ReadString(handle, ReadPtr(handle, obj + Off("TSkill", "_name")));
        int type = ReadInt32(handle, obj + Off("TSkill", "type"));
        int job = ReadInt32(handle, obj + Off("TSkill", "job"));
        int index = ReadInt32(handle, obj + Off("TSkill", "index"));
        float castDis = ReadSingle(handle, obj + Off("TSkill", "castDis"));
        string weaponArr = ReadIntArrayJson(handle, ReadPtr(handle, obj + Off("TSkill", "weaponArr")));
        int infoId = ReadInt32(handle, obj + Off("TSkill", "infoId"));
        int variantlInfoId = ReadInt32(handle, obj + Off("TSkill", "variantlInfoId"));
        return "{\"id\":" + id + ",\"name\":\"" + JsonEscape(name) + "\",\"type\":" + type + ",\"job\":" + job +
            ",\"index\":" + index + ",\"castDis\":" + FloatJson(castDis) + ",\"weaponArr\":" + weaponArr +
            ",\"infoId\":" + infoId + ",\"variantlInfoId\":" + variantlInfoId + "}";
    }

    /// <summary>
    /// Only id and level are emitted for skill level rows.
    /// </summary>
    private static string TSkillLevelTableJson(IntPtr handle, long obj)
    {
        int id = ReadInt32(handle, obj + Off("TSkillLevel", "id"));
        if (id <= 0) return null;
        int level = ReadInt32(handle, obj + Off("TSkillLevel", "level"));
        return "{\"id\":" + id + ",\"level\":" + level + "}";
    }

    /// <summary>
    /// Strings are read through their string object pointers and the base affix list through an int
    /// array pointer; each unreadable string becomes "" and an unreadable array becomes [].
    /// </summary>
    private static string TEquipTableJson(IntPtr handle, long obj)
    {
        int id = ReadInt32(handle, obj + Off("TEquip", "id"));
        if (id <= 0) return null;
        string name = ReadString(handle, ReadPtr(handle, obj + Off("TEquip", "_name")));
        int part = ReadInt32(handle, obj + Off("TEquip", "part"));
        int minType = ReadInt32(handle, obj + Off("TEquip", "minType"));
        int baseQuality = ReadInt32(handle, obj + Off("TEquip", "baseQuality"));
        int index = ReadInt32(handle, obj + Off("TEquip", "index"));
        int skinId = ReadInt32(handle, obj + Off("TEquip", "skinId"));
        int boxLevel = ReadInt32(handle, obj + Off("TEquip", "boxLevel"));
        int specialGet = ReadInt32(handle, obj + Off("TEquip", "specialGet"));
        string baseAffix = ReadIntArrayJson(handle, ReadPtr(handle, obj + Off("TEquip", "baseAffix")));
        int jobId = ReadInt32(handle, obj + Off("TEquip", "jobId"));
        int chapId = ReadInt32(handle, obj + Off("TEquip", "chapId"));
        int setsId = ReadInt32(handle, obj + Off("TEquip", "setsId"));
        int uniqueSkillAffix = ReadInt32(handle, obj + Off("TEquip", "uniqueSkillAffix"));
        string icon = ReadString(handle, ReadPtr(handle, obj + Off("TEquip", "icon")));
        string des = ReadString(handle, ReadPtr(handle, obj + Off("TEquip", "_des")));
        return "{\"id\":" + id + ",\"name\":\"" + JsonEscape(name) + "\",\"part\":" + part + ",\"minType\":" + minType +
            ",\"baseQuality\":" + baseQuality + ",\"index\":" + index + ",\"skinId\":" + skinId + ",\"boxLevel\":" + boxLevel +
            ",\"specialGet\":" + specialGet + ",\"baseAffix\":" + baseAffix + ",\"jobId\":" + jobId + ",\"chapId\":" + chapId +
            ",\"setsId\":" + setsId + ",\"uniqueSkillAffix\":" + uniqueSkillAffix + ",\"icon\":\"" + JsonEscape(icon) +
            "\",\"des\":\"" + JsonEscape(des) + "\"}";
    }

    /// <summary>
    /// Equipment part rows: ints plus two strings, with the same id filter as the other formatters.
    /// </summary>
    private static string TEquipPartTableJson(IntPtr handle, long obj)
    {
        int id = ReadInt32(handle, obj + Off("TEquipPart", "id"));
        if (id <= 0) return null;
        string name = ReadString(handle, ReadPtr(handle, obj + Off("TEquipPart", "_name")));
        int mainMinValue = ReadInt32(handle, obj + Off("TEquipPart", "mainMinValue"));
        int mainMaxValue = ReadInt32(handle, obj + Off("TEquipPart", "mainMaxValue"));
        int price = ReadInt32(handle, obj + Off("TEquipPart", "price"));
        int weight = ReadInt32(handle, obj + Off("TEquipPart", "weight"));
        int skinId = ReadInt32(handle, obj + Off("TEquipPart", "skinId"));
        string icon = ReadString(handle, ReadPtr(handle, obj + Off("TEquipPart", "icon")));
        return "{\"id\":" + id + ",\"name\":\"" + JsonEscape(name) + "\",\"mainMinValue\":" + mainMinValue + ",\"mainMaxValue\":" + mainMaxValue +
            ",\"price\":" + price + ",\"weight\":" + weight + ",\"skinId\":" + skinId + ",\"icon\":\"" + JsonEscape(icon) + "\"}";
    }

    /// <summary>
    /// The two rate fields are floats and go through FloatJson; the rest are 32-bit ints.
    /// </summary>
    private static string TEquipLevelTableJson(IntPtr handle, long obj)
    {
        int id = ReadInt32(handle, obj + Off("TEquipLevel", "id"));
        if (id <= 0) return null;
        float powerUp = ReadSingle(handle, obj + Off("TEquipLevel", "powerUp"));
        int affixMaxLevel = ReadInt32(handle, obj + Off("TEquipLevel", "affixMaxLevel"));
        int wearLevel = ReadInt32(handle, obj + Off("TEquipLevel", "wearLevel"));
        float priceRate = ReadSingle(handle, obj + Off("TEquipLevel", "priceRate"));
        int forgePrice = ReadInt32(handle, obj + Off("TEquipLevel", "forgePrice"));
        int inlayPrice = ReadInt32(handle, obj + Off("TEquipLevel", "inlayPrice"));
        int refinePrice = ReadInt32(handle, obj + Off("TEquipLevel", "refinePrice"));
        int corruptPrice = ReadInt32(handle, obj + Off("TEquipLevel", "corruptPrice"));
        int inlayRuneQuality = ReadInt32(handle, obj + Off("TEquipLevel", "inlayRuneQuality"));
        int refineRuneQuality = ReadInt32(handle, obj + Off("TEquipLevel", "refineRuneQuality"));
        int refineRuneCount = ReadInt32(handle, obj + Off("TEquipLevel", "refineRuneCount"));
        return "{\"id\":" + id + ",\"powerUp\":" + FloatJson(powerUp) + ",\"affixMaxLevel\":" + affixMaxLevel +
            ",\"wearLevel\":" + wearLevel + ",\"priceRate\":" + FloatJson(priceRate) + ",\"forgePrice\":" + forgePrice +
            ",\"inlayPrice\":" + inlayPrice + ",\"refinePrice\":" + refinePrice + ",\"corruptPrice\":" + corruptPrice +
            ",\"inlayRuneQuality\":" + inlayRuneQuality + ",\"refineRuneQuality\":" + refineRuneQuality +
            ",\"refineRuneCount\":" + refineRuneCount + "}";
    }

    /// <summary>
    /// Mixes ints, floats and one-byte bools; bools read false when unreadable, so a failed read
    /// cannot be told from a real false.
    /// </summary>
    private static string TEquipQualityTableJson(IntPtr handle, long obj)
    {
        int id = ReadInt32(handle, obj + Off("TEquipQuality", "id"));
        if (id <= 0) return null;
        string name = ReadString(handle, ReadPtr(handle, obj + Off("TEquipQuality", "_name")));
        int fineAffixCount = ReadInt32(handle, obj + Off("TEquipQuality", "fineAffixCount"));
        int rareAffixCount = ReadInt32(handle, obj + Off("TEquipQuality", "rareAffixCount"));
        float buyPriceRate = ReadSingle(handle, obj + Off("TEquipQuality", "buyPriceRate"));
        float sellPriceRate = ReadSingle(handle, obj + Off("TEquipQuality", "sellPriceRate"));
        int corruptPriceRate = ReadInt32(handle, obj + Off("TEquipQuality", "corruptPriceRate"));
        bool isCodex = ReadBool(handle, obj + Off("TEquipQuality", "isCodex"));
        int codexOrder = ReadInt32(handle, obj + Off("TEquipQuality", "codexOrder"));
        bool codexOpen = ReadBool(handle, obj + Off("TEquipQuality", "codexOpen"));
        int awarValue = ReadInt32(handle, obj + Off("TEquipQuality", "awarValue"));
        bool isStore = ReadBool(handle, obj + Off("TEquipQuality", "isStore"));
        string des = ReadString(handle, ReadPtr(handle, obj + Off("TEquipQuality", "des")));
        return "{\"id\":" + id + ",\"name\":\"" + JsonEscape(name) + "\",\"fineAffixCount\":" + fineAffixCount +
            ",\"rareAffixCount\":" + rareAffixCount + ",\"buyPriceRate\":" + FloatJson(buyPriceRate) +
            ",\"sellPriceRate\":" + FloatJson(sellPriceRate) + ",\"corruptPriceRate\":" + corruptPriceRate +
            ",\"isCodex\":" + (isCodex ? "true" : "false") + ",\"codexOrder\":" + codexOrder +
            ",\"codexOpen\":" + (codexOpen ? "true" : "false") + ",\"awarValue\":" + awarValue +
            ",\"isStore\":" + (isStore ? "true" : "false") + ",\"des\":\"" + JsonEscape(des) + "\"}";
    }

    /// <summary>
    /// effectParam is an int array and is emitted as a JSON array, with null for any element that
    /// could not be read.
    /// </summary>
    private static string TAffixTableJson(IntPtr handle, long obj)
    {
        int id = ReadInt32(handle, obj + Off("TAffix", "id"));
        if (id <= 0) return null;
        int type = ReadInt32(handle, obj + Off("TAffix", "type"));
        int minType = ReadInt32(handle, obj + Off("TAffix", "minType"));
        int index = ReadInt32(handle, obj + Off("TAffix", "index"));
        int equipLevel = ReadInt32(handle, obj + Off("TAffix", "equipLevel"));
        int weight = ReadInt32(handle, obj + Off("TAffix", "weight"));
        int quality = ReadInt32(handle, obj + Off("TAffix", "quality"));
        int effectType = ReadInt32(handle, obj + Off("TAffix", "effectType"));
        string effectParam = ReadIntArrayJson(handle, ReadPtr(handle, obj + Off("TAffix", "effectParam")));
        int specialType = ReadInt32(handle, obj + Off("TAffix", "specialType"));
        int signType = ReadInt32(handle, obj + Off("TAffix", "signType"));
        bool reverseSign = ReadBool(handle, obj + Off("TAffix", "reverseSign"));
        int desType = ReadInt32(handle, obj + Off("TAffix", "desType"));
        string des = ReadString(handle, ReadPtr(handle, obj + Off("TAffix", "_des")));
        return "{\"id\":" + id + ",\"type\":" + type + ",\"minType\":" + minType + ",\"index\":" + index +
            ",\"equipLevel\":" + equipLevel + ",\"weight\":" + weight + ",\"quality\":" + quality +
            ",\"effectType\":" + effectType + ",\"effectParam\":" + effectParam + ",\"specialType\":" + specialType +
            ",\"signType\":" + signType + ",\"reverseSign\":" + (reverseSign ? "true" : "false") + ",\"desType\":" + desType +
            ",\"des\":\"" + JsonEscape(des) + "\"}";
    }

    /// <summary>
    /// minRate and maxRate are floats; a failed read becomes null through FloatJson.
    /// </summary>
    private static string TAffixQualityTableJson(IntPtr handle, long obj)
    {
        int id = ReadInt32(handle, obj + Off("TAffixQuality", "id"));
        if (id <= 0) return null;
        string name = ReadString(handle, ReadPtr(handle, obj + Off("TAffixQuality", "name")));
        float minRate = ReadSingle(handle, obj + Off("TAffixQuality", "minRate"));
        float maxRate = ReadSingle(handle, obj + Off("TAffixQuality", "maxRate"));
        bool showLevel = ReadBool(handle, obj + Off("TAffixQuality", "showLevel"));
        return "{\"id\":" + id + ",\"name\":\"" + JsonEscape(name) + "\",\"minRate\":" + FloatJson(minRate) +
            ",\"maxRate\":" + FloatJson(maxRate) + ",\"showLevel\":" + (showLevel ? "true" : "false") + "}";
    }

    /// <summary>
    /// baseWeaponTypeArr is an int array; names and descriptions are managed strings.
    /// </summary>
    private static string THeroJobTableJson(IntPtr handle, long obj)
    {
        int id = ReadInt32(handle, obj + Off("THeroJob", "id"));
        if (id <= 0) return null;
        string name = ReadString(handle, ReadPtr(handle, obj + Off("THeroJob", "_name")));
        string icon = ReadString(handle, ReadPtr(handle, obj + Off("THeroJob", "icon")));
        string baseWeaponTypeArr = ReadIntArrayJson(handle, ReadPtr(handle, obj + Off("THeroJob", "baseWeaponTypeArr")));
        int baseArmorType = ReadInt32(handle, obj + Off("THeroJob", "baseArmorType"));
        string des = ReadString(handle, ReadPtr(handle, obj + Off("THeroJob", "des")));
        return "{\"id\":" + id + ",\"name\":\"" + JsonEscape(name) + "\",\"icon\":\"" + JsonEscape(icon) +
            "\",\"baseWeaponTypeArr\":" + baseWeaponTypeArr + ",\"baseArmorType\":" + baseArmorType +
            ",\"des\":\"" + JsonEscape(des) + "\"}";
    }

    /// <summary>
    /// Reads both name fields, _name and name_en, plus the affix id array.
    /// </summary>
    private static string TRuneTableJson(IntPtr handle, long obj)
    {
        int id = ReadInt32(handle, obj + Off("TRune", "id"));
        if (id <= 0) return null;
        string name = ReadString(handle, ReadPtr(handle, obj + Off("TRune", "_name")));
        string nameEn = ReadString(handle, ReadPtr(handle, obj + Off("TRune", "name_en")));
        int type = ReadInt32(handle, obj + Off("TRune", "type"));
        int baseQuality = ReadInt32(handle, obj + Off("TRune", "baseQuality"));
        int index = ReadInt32(handle, obj + Off("TRune", "index"));
        int dropLevel = ReadInt32(handle, obj + Off("TRune", "dropLevel"));
        string icon = ReadString(handle, ReadPtr(handle, obj + Off("TRune", "icon")));
        string affixArr = ReadIntArrayJson(handle, ReadPtr(handle, obj + Off("TRune", "affixArr")));
        return "{\"id\":" + id + ",\"name\":\"" + JsonEscape(name) + "\",\"name_en\":\"" + JsonEscape(nameEn) +
            "\",\"type\":" + type + ",\"baseQuality\":" + baseQuality + ",\"index\":" + index +
            ",\"dropLevel\":" + dropLevel + ",\"icon\":\"" + JsonEscape(icon) + "\",\"affixArr\":" + affixArr + "}";
    }

    /// <summary>
    /// runeArr is an int array of rune ids.
    /// </summary>
    private static string TRunewordsTableJson(IntPtr handle, long obj)
    {
        int id = ReadInt32(handle, obj + Off("TRunewords", "id"));
        if (id <= 0) return null;
        string name = ReadString(handle, ReadPtr(handle, obj + Off("TRunewords", "_name")));
        int talentId = ReadInt32(handle, obj + Off("TRunewords", "talentId"));
        string runeArr = ReadIntArrayJson(handle, ReadPtr(handle, obj + Off("TRunewords", "runeArr")));
        return "{\"id\":" + id + ",\"name\":\"" + JsonEscape(name) + "\",\"talentId\":" + talentId + ",\"runeArr\":" + runeArr + "}";
    }

    /// <summary>
    /// Talent rows carry the same id, job and floor fields that TalentJson reads from TTalent for
    /// live talents.
    /// </summary>
    private static string TTalentTableJson(IntPtr handle, long obj)
    {
        int id = ReadInt32(handle, obj + Off("TTalent", "id"));
        if (id <= 0) return null;
        int jobId = ReadInt32(handle, obj + Off("TTalent", "jobId"));
        int advancedId = ReadInt32(handle, obj + Off("TTalent", "advancedId"));
        int type = ReadInt32(handle, obj + Off("TTalent", "type"));
        int miniType = ReadInt32(handle, obj + Off("TTalent", "miniType"));
        int index = ReadInt32(handle, obj + Off("TTalent", "index"));
        int floor = ReadInt32(handle, obj + Off("TTalent", "floor"));
        string name = ReadString(handle, ReadPtr(handle, obj + Off("TTalent", "name")));
        int skillId = ReadInt32(handle, obj + Off("TTalent", "skillId"));
        int masteryId = ReadInt32(handle, obj + Off("TTalent", "masteryId"));
        string icon = ReadString(handle, ReadPtr(handle, obj + Off("TTalent", "icon")));
        return "{\"id\":" + id + ",\"jobId\":" + jobId + ",\"advancedId\":" + advancedId + ",\"type\":" + type +
            ",\"miniType\":" + miniType + ",\"index\":" + index + ",\"floor\":" + floor +
            ",\"name\":\"" + JsonEscape(name) + "\",\"skillId\":" + skillId + ",\"masteryId\":" + masteryId +
            ",\"icon\":\"" + JsonEscape(icon) + "\"}";
    }
    /// <summary>
    /// Returns NaN on a failed or short read so FloatJson can turn it into null.
    /// </summary>
    private static float ReadSingle(IntPtr handle, long address)
    {
        byte[] buf = new byte[4];
        IntPtr read;
        if (!ReadProcessMemory(handle, (IntPtr)address, buf, 4, out read) || read.ToInt32() != 4)
        {
            return float.NaN;
        }
        return BitConverter.ToSingle(buf, 0);
    }

    /// <summary>
    /// JSON has no NaN or Infinity tokens, so those become null; other values keep at most three
    /// decimals, e.g. 1.23456 gives "1.235" and 2.0 gives "2".
    /// </summary>
    private static string FloatJson(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value)) return "null";
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    // Il2Cpp INT1d array: [TypeInfo? 8][monitor 8][bounds 8][length 8][int32...]
    private static string ReadIntArrayJson(IntPtr handle, long arrayPtr)
    {
        // The length is read as 32 bits at +0x18 and must be 1 to 2000, else []; element i is at
        // +0x20 + 4*i, so element 5 is at +0x34.
        if (arrayPtr == 0) return "[]";
        int length = ReadInt32(handle, arrayPtr + 0x18);
        if (length <= 0 || length > 2000) return "[]";
        var sb = new StringBuilder();
        sb.Append('[');
        for (int i = 0; i < length; i++)
        {
            if (i > 0) sb.Append(',');
            int value = ReadInt32(handle, arrayPtr + 0x20 + i * 4L);
            // A failed element read returns int.MinValue and is written as null, so a real
            // int.MinValue element also appears as null.
            sb.Append(value == int.MinValue ? "null" : value.ToString(CultureInfo.InvariantCulture));
        }
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// Returns the 8 bytes in memory order as uppercase hex without separators; on this
    /// little-endian target a pointer 0x1122 shows as "2211000000000000"; null when the read fails.
    /// </summary>
    private static string ReadRaw8Hex(IntPtr handle, long address)
    {
        byte[] buf = new byte[8];
        IntPtr read;
        if (!ReadProcessMemory(handle, (IntPtr)address, buf, 8, out read) || read.ToInt32() != 8)
        {
            return null;
        }
        return BitConverter.ToString(buf).Replace("-", "");
    }

    /// <summary>
    /// For each backup anchor, reports the raw slot bytes and the same bytes read as a pointer, so
    /// a client can see which type-info slots still hold a class pointer under the current build.
    /// </summary>
    private static string ReadAnchorChecks(IntPtr handle, long moduleBase)
    {
        var sb = new StringBuilder();
        sb.Append('{');
        bool first = true;
        foreach (var probe in BackupAnchors)
        {
            if (!first) sb.Append(',');
            first = false;
            string raw = ReadRaw8Hex(handle, moduleBase + probe.Rva);
            long ptr = ReadPtr(handle, moduleBase + probe.Rva);
            sb.Append("\"" + JsonEscape(probe.Name) + "\":{\"rva\":\"0x" + probe.Rva.ToString("X") +
                      "\",\"rawBytes\":\"" + (raw ?? "") + "\",\"classPtr\":\"" + ptr.ToString("X") + "\"}");
        }
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Case-insensitive name match; any exception while listing modules, or no match, returns 0,
    /// which callers treat as "module not found".
    /// </summary>
    private static long FindModuleBase(Process proc, string moduleName)
    {
        try
        {
            foreach (ProcessModule m in proc.Modules)
            {
                if (string.Equals(m.ModuleName, moduleName, StringComparison.OrdinalIgnoreCase))
                {
                    return m.BaseAddress.ToInt64();
                }
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Finds the module's file path, hashes that file on disk with SHA-256 and returns uppercase
    /// hex. FileShare.ReadWrite lets the open succeed while the running process holds the file; the
    /// result is cached for the same process id and path, and every failure returns null.
    /// </summary>
    private static string GetGameAssemblySha256(Process proc)
    {
        string path = null;
        try
        {
            foreach (ProcessModule m in proc.Modules)
            {
                if (string.Equals(m.ModuleName, "GameAssembly.dll", StringComparison.OrdinalIgnoreCase))
                {
                    path = m.FileName;
                    break;
                }
            }
        }
        catch { return null; }
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        if (FingerprintPidCache == proc.Id && FingerprintPathCache == path && FingerprintShaCache != null)
        {
            return FingerprintShaCache;
        }
        try
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(stream);
                FingerprintShaCache = BitConverter.ToString(hash).Replace("-", "");
                FingerprintPidCache = proc.Id;
                FingerprintPathCache = path;
                return FingerprintShaCache;
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// The list object keeps its size as an int at +0x18; a negative size or a failed read, which
    /// gives int.MinValue, becomes 0, so callers loop zero times.
    /// </summary>
    private static int ReadListSize(IntPtr handle, long listPtr)
    {
        if (listPtr == 0) return 0;
        int size = ReadInt32(handle, listPtr + 0x18);
        return size > 0 ? size : 0;
    }

    /// <summary>
    /// The items array pointer is at +0x10 and element i sits at items + 0x20 + 8*i, so index 3 is
    /// at items + 0x38; the array pointer is read again on every call.
    /// </summary>
    private static long ReadListElement(IntPtr handle, long listPtr, int index)
    {
        if (listPtr == 0) return 0;
        long items = ReadPtr(handle, listPtr + 0x10);
        if (items == 0) return 0;
        return ReadPtr(handle, items + 0x20 + index * 0x8L);
    }

    /// <summary>
    /// A failed read returns 0, the same as a stored null pointer; callers treat 0 as "stop here"
    /// in both cases.
    /// </summary>
    private static long ReadPtr(IntPtr handle, long address)
    {
        byte[] buf = new byte[8];
        IntPtr read;
        if (!ReadProcessMemory(handle, (IntPtr)address, buf, 8, out read) || read.ToInt32() != 8)
        {
            return 0;
        }
        return BitConverter.ToInt64(buf, 0);
    }

    /// <summary>
    /// int.MinValue marks a failed read; callers that filter on id &lt;= 0 or id &lt; 0 drop such
    /// rows.
    /// </summary>
    private static int ReadInt32(IntPtr handle, long address)
    {
        byte[] buf = new byte[4];
        IntPtr read;
        if (!ReadProcessMemory(handle, (IntPtr)address, buf, 4, out read) || read.ToInt32() != 4)
        {
            return int.MinValue;
        }
        return BitConverter.ToInt32(buf, 0);
    }

    /// <summary>
    /// Returns 0 on failure; used for the 64-bit native child counts, where 0 fails the range
    /// checks.
    /// </summary>
    private static long ReadInt64(IntPtr handle, long address)
    {
        byte[] buf = new byte[8];
        IntPtr read;
        if (!ReadProcessMemory(handle, (IntPtr)address, buf, 8, out read) || read.ToInt32() != 8)
        {
            return 0;
        }
        return BitConverter.ToInt64(buf, 0);
    }

    /// <summary>
    /// NaN on failure; the position scan in UiEquipFieldJson rejects any offset that yields NaN.
    /// </summary>
    private static float ReadFloat(IntPtr handle, long address)
    {
        byte[] buf = new byte[4];
        IntPtr read;
        if (!ReadProcessMemory(handle, (IntPtr)address, buf, 4, out read) || read.ToInt32() != 4)
        {
            return float.NaN;
        }
        return BitConverter.ToSingle(buf, 0);
    }

    /// <summary>
    /// Addresses below 0x10000 are rejected without a read, since small values are not treated as
    /// valid pointers; otherwise 8 readable bytes are required.
    /// </summary>
    private static bool IsReadable(IntPtr handle, long address)
    {
        if (address < 0x10000) return false;
        byte[] probe = new byte[8];
        IntPtr read;
        return ReadProcessMemory(handle, (IntPtr)address, probe, 8, out read) && read.ToInt32() == 8;
    }

    /// <summary>
    /// Reads up to maxLen bytes, or fewer if the read returned fewer, and stops at the first zero
    /// byte; the bytes are decoded as ASCII.
    /// </summary>
    private static string ReadCString(IntPtr handle, long address, int maxLen)
    {
        if (address == 0) return "";
        byte[] buf = new byte[maxLen];
        IntPtr read;
        if (!ReadProcessMemory(handle, (IntPtr)address, buf, maxLen, out read))
        {
            return "";
        }
        int len = Math.Min(read.ToInt32(), maxLen);
        int zero = 0;
        while (zero < len && buf[zero] != 0) zero++;
        return Encoding.ASCII.GetString(buf, 0, zero);
    }

    /// <summary>
    /// The object's first word is its class pointer and the class's name pointer is at +0x10;
    /// "null" and "no-klass" are markers that never equal the transform class names callers compare
    /// against.
    /// </summary>
    private static string ReadClassName(IntPtr handle, long objPtr)
    {
        if (objPtr == 0) return "null";
        long klass = ReadPtr(handle, objPtr);
        if (klass == 0) return "no-klass";
        long namePtr = ReadPtr(handle, klass + 0x10);
        return ReadCString(handle, namePtr, 96);
    }

    /// <summary>
    /// Greedy one-pass clustering on one axis: a value joins the first earlier distinct value
    /// within tol, otherwise it starts a new one; x values 10, 10.3 and 200 with tol 0.5 count as
    /// 2.
    /// </summary>
    private static int DistinctCount(List<double[]> cells, int axis, double tol)
    {
        var distinct = new List<double>();
        foreach (var c in cells)
        {
            double v = c[axis];
            bool found = false;
            foreach (double existing in distinct)
            {
                if (Math.Abs(existing - v) <= tol) { found = true; break; }
            }
            if (!found) distinct.Add(v);
        }
        return distinct.Count;
    }

    // UI reverse: equip grid container vector layout
    public static string UiEquipFieldJson()
    {
        // Follows the fixed chain to the equip field root, then tries three ways to find the grid
        // cells in order: a begin/end pointer-vector scan, a sibling linked-list scan (retried
        // once from the pointer at root + 0x10), and the native child vector at +0x70. If all fail
        // it returns a diagnostic dump; otherwise it searches child offsets for an x,y,z float
        // triple that forms a 2 by 4 grid.
        if (Schema == null)
        {
            return "{\"enabled\":false,\"error\":\"schema not loaded\"}";
        }

        var procs = Process.GetProcessesByName("PathOfIdle");
        if (procs.Length == 0)
        {
            return "{\"enabled\":true,\"game\":{\"running\":false},\"error\":null}";
        }
        var proc = procs[0];
        var handle = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, (uint)proc.Id);
        if (handle == IntPtr.Zero)
        {
            return "{\"enabled\":true,\"game\":{\"running\":true,\"connected\":false},\"error\":\"OpenProcess failed\"}";
        }

        try
        {
            long gameBase = FindModuleBase(proc, "GameAssembly.dll");
            // A zero module base is reported at once, because every later address depends on it.
            if (gameBase == 0)
            {
                return "{\"enabled\":true,\"game\":{\"running\":true},\"error\":\"GameAssembly.dll not found\"}";
            }

            long staticFields = ReadStaticFields(handle, gameBase, out _);
            // Each hop runs only when the previous one is non-zero, so a closed page gives zeros
            // from the first missing link onward.
            long sceneMgr = staticFields == 0 ? 0 : ReadPtr(handle, staticFields + GameSceneMgrOff);
            long nowScene = sceneMgr == 0 ? 0 : ReadPtr(handle, sceneMgr + SceneMgrNowSceneOff);
            long heroPageCell = nowScene == 0 ? 0 : ReadPtr(handle, nowScene + GameSceneHeroPageCellOff);
            long heroInfoMod = heroPageCell == 0 ? 0 : ReadPtr(handle, heroPageCell + HeroPageCellHeroInfoModOff);
            long equipFieldRoot = heroInfoMod == 0 ? 0 : ReadPtr(handle, heroInfoMod + HeroInfoModEquipFieldRootOff);

            // When the chain breaks, the class names of the links that were read are returned so a
            // client can see where it stopped.
            if (equipFieldRoot == 0)
            {
                return "{\"enabled\":true,\"game\":{\"running\":true},\"error\":\"UI 未打开：请进入领主界面并打开英雄页\"" +
                    ",\"classNames\":{\"sceneMgr\":\"" + JsonEscape(ReadClassName(handle, sceneMgr)) +
                    "\",\"nowScene\":\"" + JsonEscape(ReadClassName(handle, nowScene)) +
                    "\",\"heroPageCell\":\"" + JsonEscape(ReadClassName(handle, heroPageCell)) +
                    "\",\"heroInfoMod\":\"" + JsonEscape(ReadClassName(handle, heroInfoMod)) + "\"}}";
            }

            // gridSource and gridCount describe a vector hit, transformComps holds a linked-list
            // or native-child hit, and childFieldOff, mSiblingOff and mFirstChildOff record the
            // offsets that worked, for the layout output.
            long gridSource = 0;
            int gridCount = 0;
            long childFieldOff = 0;
            var transformComps = new List<long>();
            long mSiblingOff = 0;
            long mFirstChildOff = 0;
            var rowMeta = new List<string>();
            string gridLayoutSource = "";
            // Attempt 0 scans equipFieldRoot itself; attempt 1 may move to the transform found at
            // its +0x10 slot.
            long scanBase = equipFieldRoot;

            // At most two attempts, and the loop also ends as soon as either scan succeeds.
            for (int attempt = 0; attempt < 2 && gridSource == 0 && transformComps.Count < 4; attempt++)
            {
                // All results are reset per attempt so the second attempt never mixes with partial
                // results of the first.
                rowMeta.Clear();
                gridSource = 0;
                gridCount = 0;
                childFieldOff = 0;
                transformComps.Clear();
                mSiblingOff = 0;
                mFirstChildOff = 0;

                // Treats each pair of adjacent words from +0x18 to +0x180 as a possible begin/end
                // pointer pair of a vector.
                for (long rowOff = 0x18; rowOff <= 0x180 && gridSource == 0; rowOff += 0x8)
                {
                    long p0 = ReadPtr(handle, scanBase + rowOff);
                    long p1 = ReadPtr(handle, scanBase + rowOff + 0x8);
                    // Example: p0 = 0x20000000 and p1 = 0x20000040 give (0x40)/8 = 8 entries; p1
                    // below p0 or p0 at a low address gives -1.
                    long entries = (p0 > 0x10000 && p1 >= p0) ? (p1 - p0) / 8 : -1;
                    // Every pair with a pointer-like word is recorded for the diagnostic "scan"
                    // output, whether or not it qualifies.
                    bool looksPtr = (p0 > 0x10000 || p1 > 0x10000);
                    if (looksPtr)
                    {
                        rowMeta.Add("{\"off\":" + rowOff + ",\"first\":" + p0 + ",\"last\":" + p1 + ",\"n\":" + entries + "}");
                    }
                    // Only 4 to 64 entries count as a grid; the ends of the range also keep the
                    // per-element checks bounded.
                    if (entries < 4 || entries > 64) continue;
                    if (!IsReadable(handle, p0)) continue;
                    bool allOk = true;
                    // Every element must point to readable memory, or this offset is rejected.
                    for (int k = 0; k < entries; k++)
                    {
                        if (!IsReadable(handle, ReadPtr(handle, p0 + k * 8)))
                        {
                            allOk = false;
                            break;
                        }
                    }
                    // The first qualifying offset wins; the loop condition stops scanning once
                    // gridSource is set.
                    if (allOk)
                    {
                        gridSource = p0;
                        gridCount = (int)entries;
                        childFieldOff = rowOff;
                    }
                }

                // Linked-list fallback: collect transform objects among the scan base's fields,
                // then look for a sibling pointer that chains them.
                if (gridSource == 0)
                {
                    var candidates = new List<long>();
                    // Up to 8 transform pointers from +0x10 to +0x280, skipping self-references;
                    // mFirstChildOff keeps the offset of the first one found.
                    for (long off = 0x10; off <= 0x280 && candidates.Count < 8; off += 0x8)
                    {
                        long cand = ReadPtr(handle, scanBase + off);
                        if (cand == 0 || cand == scanBase) continue;
                        string cls = ReadClassName(handle, cand);
                        if (cls == "RectTransform" || cls == "Transform")
                        {
                            candidates.Add(cand);
                            if (mFirstChildOff == 0) mFirstChildOff = off;
                        }
                    }

                    foreach (long startComp in candidates)
                    {
                        if (transformComps.Count >= 4) break;
                        // For each candidate, every offset is tried as a "next sibling" field; the
                        // loop stops as soon as a chain is accepted.
                        for (long siblingProbeOff = 0x10; siblingProbeOff <= 0x280 && transformComps.Count == 0; siblingProbeOff += 0x8)
                        {
                            long firstSibling = ReadPtr(handle, startComp + siblingProbeOff);
                            if (firstSibling == 0 || firstSibling == startComp)
                            {
                                continue;
                            }
                            string firstClass = ReadClassName(handle, firstSibling);
                            if (firstClass != "RectTransform" && firstClass != "Transform") continue;

                            // explicit validation: walk the sibling chain and verify all are Transform/RectTransform
                            var chain = new List<long>();
                            chain.Add(startComp);
                            chain.Add(firstSibling);
                            long scan = firstSibling;
                            bool badChain = false;
                            // Follows the sibling pointer at most 40 times; a null or already-seen
                            // pointer ends the chain normally, while a non-transform object
                            // discards it.
                            for (int step = 0; step < 40; step++)
                            {
                                long nxt = ReadPtr(handle, scan + siblingProbeOff);
                                if (nxt == 0 || chain.Contains(nxt))
                                {
                                    break;
                                }
                                string nxtClass = ReadClassName(handle, nxt);
                                if (nxtClass != "RectTransform" && nxtClass != "Transform")
                                {
                                    badChain = true;
                                    break;
                                }
                                chain.Add(nxt);
                                scan = nxt;
                            }

                            // At least 4 transforms are needed, the start included; e.g. a start
                            // plus 3 siblings is accepted.
                            if (!badChain && chain.Count >= 4)
                            {
                                transformComps = chain;
                                mSiblingOff = siblingProbeOff;
                            }
                        }
                    }

                    if (transformComps.Count >= 4)
                    {
                        gridCount = transformComps.Count;
                    }
                }

                // Labels the source "vector" or "linked-list", with "[cached]" when the hit came
                // on the second attempt from the +0x10 transform.
                if (gridSource != 0 || transformComps.Count >= 4)
                {
                    gridLayoutSource = (gridSource != 0 ? "vector" : "linked-list") + (attempt == 1 ? "[cached]" : "");
                    break;
                }

                // Only switches base when the +0x10 pointer is a transform; otherwise attempt 1
                // repeats the same scan on the same base.
                if (attempt == 0)
                {
                    long firstChild = ReadPtr(handle, equipFieldRoot + 0x10);
                    string className = firstChild == 0 ? "" : ReadClassName(handle, firstChild);
                    if (className == "Transform" || className == "RectTransform")
                    {
                        scanBase = firstChild;
                    }
                }
            }

            // Last fallback: the native transform at root + 0x10 is read as a child vector at
            // +0x70 with a 64-bit count at +0x80.
            string nativeLayoutPath = "";
            if (gridSource == 0 && transformComps.Count < 4)
            {
                long nativeTf = ReadPtr(handle, equipFieldRoot + 0x10);
                long nativeVec = ReadPtr(handle, nativeTf + 0x70);
                long nativeCount = ReadInt64(handle, nativeTf + 0x80);
                if (nativeVec > 0x10000 && nativeCount >= 4 && nativeCount <= 64)
                {
                    var childList = new List<long>();
                    for (int k = 0; k < nativeCount; k++)
                    {
                        long childTf = ReadPtr(handle, nativeVec + k * 8);
                        // Stops at the first low pointer, so only a contiguous run of at least 4
                        // valid children is accepted.
                        if (childTf < 0x10000)
                        {
                            break;
                        }
                        childList.Add(childTf);
                    }
                    if (childList.Count >= 4)
                    {
                        transformComps = childList;
                        gridCount = childList.Count;
                        nativeLayoutPath = "native-mChildren@0x70";
                    }
                }
                // The layout source is set only on success; otherwise the diagnostic branch below
                // runs.
                if (transformComps.Count >= 4)
                {
                    gridLayoutSource = nativeLayoutPath;
                }
            }

            // Diagnostic dump when every method failed: chain addresses in decimal, class names at
            // the fixed offsets, the recorded scan rows, the four HeroInfoMod panel slots with 64
            // bytes each, two native vector candidates, and raw hex of the root and its +0x10
            // object.
            if (gridSource == 0 && transformComps.Count < 4)
            {
                var nProbeSb = new StringBuilder();
                nProbeSb.Append("{\"enabled\":true,\"game\":{\"running\":true},\"chain\":{");
                nProbeSb.Append("\"statics\":").Append(staticFields).Append(",");
                nProbeSb.Append("\"sceneMgr\":").Append(sceneMgr).Append(",");
                nProbeSb.Append("\"nowScene\":").Append(nowScene).Append(",");
                nProbeSb.Append("\"heroPageCell\":").Append(heroPageCell).Append(",");
                nProbeSb.Append("\"heroInfoMod\":").Append(heroInfoMod).Append(",");
                nProbeSb.Append("\"equipFieldRoot\":").Append(equipFieldRoot).Append(",");
                nProbeSb.Append("\"cachedPtr\":").Append(ReadPtr(handle, equipFieldRoot + 0x10)).Append("},");
                nProbeSb.Append("\"error\":\"未发现装备格子节点（vector 与链表扫描均失败）\",\"classNames\":{");
                nProbeSb.Append("\"sceneMgr\":\"").Append(JsonEscape(ReadClassName(handle, sceneMgr))).Append("\",");
                nProbeSb.Append("\"nowScene\":\"").Append(JsonEscape(ReadClassName(handle, nowScene))).Append("\",");
                nProbeSb.Append("\"heroPageCell\":\"").Append(JsonEscape(ReadClassName(handle, heroPageCell))).Append("\",");
                nProbeSb.Append("\"heroInfoMod\":\"").Append(JsonEscape(ReadClassName(handle, heroInfoMod))).Append("\",");
                nProbeSb.Append("\"equipFieldRoot\":\"").Append(JsonEscape(ReadClassName(handle, equipFieldRoot))).Append("\"");
                nProbeSb.Append("},\"wordClasses\":{");
                bool firstWord = true;
                // Fixed offsets inside equipFieldRoot whose pointers are resolved to class names
                // for the dump.
                long[] interesting = new long[] { 0x10, 0x20, 0x30, 0x50, 0x60, 0xa0, 0xb0, 0xd0, 0xf0 };
                foreach (long off in interesting)
                {
                    long v = ReadPtr(handle, equipFieldRoot + off);
                    if (!firstWord) nProbeSb.Append(',');
                    firstWord = false;
                    nProbeSb.Append("\"0x").Append(off.ToString("x2")).Append("\":\"")
                        .Append(JsonEscape(v == 0 ? "null" : ReadClassName(handle, v))).Append("\"");
                }
                nProbeSb.Append("},\"scan\":[").Append(string.Join(",", rowMeta.ToArray())).Append("],\"fieldsHex\":{");
                // The same four HeroInfoMod panel slots as UiTreeJson, labelled in the same order.
                long[] fieldOffs = new long[] { 0x30, 0x38, HeroInfoModEquipFieldRootOff, 0x48 };
                string[] fieldLabels = new[] { "mainAttrRoot", "baseAttrRoot", "equipFieldRoot", "bodyRoot" };
                bool firstField = true;
                for (int fi = 0; fi < fieldOffs.Length; fi++)
                {
                    long p = ReadPtr(handle, heroInfoMod + fieldOffs[fi]);
                    if (!firstField) nProbeSb.Append(',');
                    firstField = false;
                    nProbeSb.Append("\"").Append(fieldLabels[fi]).Append("\":{")
                        .Append("\"ptr\":").Append(p).Append(",")
                        .Append("\"class\":\"").Append(JsonEscape(ReadClassName(handle, p))).Append("\"");
                    byte[] dump = new byte[64];
                    // Hex is added only when all 64 bytes were read; otherwise the entry has just
                    // ptr and class.
                    if (p != 0 && ReadProcessMemory(handle, (IntPtr)p, dump, dump.Length, out IntPtr dumpRead) && dumpRead.ToInt32() == dump.Length)
                    {
                        nProbeSb.Append(",\"hex\":\"");
                        foreach (byte b in dump) { nProbeSb.Append(b.ToString("x2")); }
                        nProbeSb.Append("\"");
                    }
                    nProbeSb.Append('}');
                }
                // Reads the first 10 words at native +0x70 and +0x90 with class names, to show
                // which one holds the child array.
                nProbeSb.Append("},\"arrProbe\":{");
                long nativeTfPtr = ReadPtr(handle, equipFieldRoot + 0x10);
                nProbeSb.Append("\"nativeTransform\":").Append(nativeTfPtr).Append(",");
                nProbeSb.Append("\"childCountField\":").Append(ReadInt64(handle, nativeTfPtr + 0x80)).Append(",\"cands\":[");
                long[] arrCands = new[] { ReadPtr(handle, nativeTfPtr + 0x70), ReadPtr(handle, nativeTfPtr + 0x90) };
                string[] arrLabels = new[] { "0x70", "0x90" };
                bool arrFirst = true;
                for (int ai = 0; ai < arrCands.Length; ai++)
                {
                    if (!arrFirst) nProbeSb.Append(',');
                    arrFirst = false;
                    nProbeSb.Append("{\"off\":\"").Append(arrLabels[ai]).Append("\",\"ptr\":").Append(arrCands[ai]).Append(",\"qwords\":[");
                    for (int k = 0; k < 10; k++)
                    {
                        long v = ReadPtr(handle, arrCands[ai] + k * 8);
                        if (k > 0) nProbeSb.Append(',');
                        nProbeSb.Append("{\"v\":").Append(v).Append(",\"cls\":\"")
                            .Append(JsonEscape(v == 0 ? "null" : ReadClassName(handle, v))).Append("\"}");
                    }
                    nProbeSb.Append("]}");
                }
                nProbeSb.Append("]}");
                nProbeSb.Append(",\"hex\":\"");
                // All 768 bytes of the root must be readable; a partial read leaves the hex string
                // empty.
                byte[] raw = new byte[768];
                if (ReadProcessMemory(handle, (IntPtr)equipFieldRoot, raw, raw.Length, out IntPtr rawRead) && rawRead.ToInt32() == raw.Length)
                {
                    foreach (byte b in raw) { nProbeSb.Append(b.ToString("x2")); }
                }
                nProbeSb.Append("\",\"cachedHex\":\"");
                // Dumps 256 bytes of the object at root + 0x10, the same pointer used as the retry
                // base and native transform.
                long cachedWrap = ReadPtr(handle, equipFieldRoot + 0x10);
                if (cachedWrap != 0)
                {
                    byte[] cachedBytes = new byte[256];
                    if (ReadProcessMemory(handle, (IntPtr)cachedWrap, cachedBytes, cachedBytes.Length, out IntPtr cachedRead) && cachedRead.ToInt32() == cachedBytes.Length)
                    {
                        foreach (byte b in cachedBytes) { nProbeSb.Append(b.ToString("x2")); }
                    }
                }
                nProbeSb.Append("\"}");
                return nProbeSb.ToString();
            }

            // A vector hit yields gridCount pointers read from the begin address; otherwise the
            // accepted transform list is used as-is.
            var children = new List<long>();
            if (gridSource != 0)
            {
                for (int i = 0; i < gridCount; i++)
                {
                    children.Add(ReadPtr(handle, gridSource + i * 8));
                }
            }
            else if (transformComps.Count >= 4)
            {
                children = transformComps;
            }

            // Tries every 4-byte offset from 0x30 to 256 as the start of an x,y,z float triple on
            // each child; a zero child, a NaN, or an x or y beyond 10000 in magnitude rejects the
            // offset.
            long bestPosOff = 0;
            int bestScore = -1;
            List<double[]> bestCoords = null;
            for (long posOff = 0x30; posOff <= 256; posOff += 0x4)
            {
                var coords = new List<double[]>();
                bool broke = false;
                for (int i = 0; i < children.Count; i++)
                {
                    long child = children[i];
                    if (child == 0) { broke = true; break; }
                    float x = ReadFloat(handle, child + posOff);
                    float y = ReadFloat(handle, child + posOff + 4);
                    float z = ReadFloat(handle, child + posOff + 8);
                    if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z)
                        || Math.Abs(x) > 10000 || Math.Abs(y) > 10000)
                    {
                        broke = true;
                        break;
                    }
                    coords.Add(new double[] { x, y, z });
                }
                if (broke || coords.Count < children.Count)
                {
                    continue;
                }

                // Cells in one column or row differ by less than 0.5 units on that axis, so they
                // count as one distinct value.
                int distinctX = DistinctCount(coords, 0, 0.5);
                int distinctY = DistinctCount(coords, 1, 0.5);
                // Expect 2 columns x 4 rows => distinct x == 2, distinct y == 4
                int score = (distinctX == 2 ? 8 : 0) + (distinctY == 4 ? 8 : 0) +
                    ((distinctX >= 2 && distinctY >= 4) ? 4 : 0);
                if (score > bestScore)
                {
                    bestScore = score;
                    bestPosOff = posOff;
                    bestCoords = coords;
                }
            }

            var sb = new StringBuilder();
            sb.Append("{\"enabled\":true,\"game\":{\"running\":true},\"chain\":{");
            sb.Append("\"statics\":").Append(staticFields).Append(",");
            sb.Append("\"sceneMgr\":").Append(sceneMgr).Append(",");
            sb.Append("\"nowScene\":").Append(nowScene).Append(",");
            sb.Append("\"heroPageCell\":").Append(heroPageCell).Append(",");
            sb.Append("\"heroInfoMod\":").Append(heroInfoMod).Append(",");
            sb.Append("\"equipFieldRoot\":").Append(equipFieldRoot).Append("},");
            // gridValid needs a score of at least 16, which only exactly 2 distinct x and exactly
            // 4 distinct y reach, since 8+4 is 12.
            sb.Append("\"layout\":{")
                .Append("\"source\":\"").Append(JsonEscape(gridLayoutSource)).Append("\",")
                .Append("\"childArrayOffset\":").Append(childFieldOff).Append(",")
                .Append("\"siblingOffset\":").Append(mSiblingOff).Append(",")
                .Append("\"firstChildOffset\":").Append(mFirstChildOff).Append(",")
                .Append("\"posOffset\":").Append(bestPosOff).Append(",")
                .Append("\"score\":").Append(bestScore).Append(",")
                .Append("\"gridValid\":").Append(bestPosOff != 0 && bestScore >= 16 ? "true" : "false").Append("},");
            sb.Append("\"childrenCount\":").Append(children.Count).Append(",");
            sb.Append("\"cells\":[");

            // Cells come from the best offset in child order; with no accepted offset the array
            // stays empty.
            if (bestCoords != null && bestPosOff != 0)
            {
                for (int i = 0; i < bestCoords.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append("{\"index\":").Append(i)
                        .Append(",\"x\":").Append(bestCoords[i][0].ToString("0.###", CultureInfo.InvariantCulture))
                        .Append(",\"y\":").Append(bestCoords[i][1].ToString("0.###", CultureInfo.InvariantCulture))
                        .Append(",\"z\":").Append(bestCoords[i][2].ToString("0.###", CultureInfo.InvariantCulture))
                        .Append('}');
                }
            }

            // error is explicitly null on success so clients can check one field.
            sb.Append("],\"error\":null}");
            return sb.ToString();
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// The string's length is a 32-bit count of UTF-16 units at +0x10 with the characters from
    /// +0x14; lengths outside 0 to 512, including a failed read, give "". Length 5 reads 10 bytes.
    /// </summary>
    private static string ReadString(IntPtr handle, long stringPtr)
    {
        if (stringPtr == 0) return "";
        int length = ReadInt32(handle, stringPtr + 0x10);
        if (length < 0 || length > 512) return "";
        byte[] buf = new byte[length * 2];
        IntPtr read;
        if (!ReadProcessMemory(handle, (IntPtr)(stringPtr + 0x14), buf, buf.Length, out read))
        {
            return "";
        }
        string s = Encoding.Unicode.GetString(buf, 0, Math.Min(read.ToInt32(), buf.Length));
        // Trailing zero characters are trimmed.
        return s.TrimEnd('\0');
    }

    /// <summary>
    /// Null or empty input gives ""; backslash, double quote, CR, LF and tab are escaped and every
    /// other character is copied unchanged.
    /// </summary>
    private static string JsonEscape(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder();
        foreach (char c in text)
        {
            switch (c)
            {
                case '\\': sb.Append("\\\\"); break;
                case '"': sb.Append("\\\""); break;
                case '\r': sb.Append("\\r"); break;
                case '\n': sb.Append("\\n"); break;
                case '\t': sb.Append("\\t"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    // --- small JSON helpers for the loaded schema dictionary ---
    private static Dictionary<string, object> GetDict(Dictionary<string, object> parent, string key)
    {
        // A missing key gives a fresh empty dictionary so callers can loop over it; a key holding
        // a non-object gives null.
        if (parent != null && parent.ContainsKey(key))
        {
            return parent[key] as Dictionary<string, object>;
        }
        return new Dictionary<string, object>();
    }

    /// <summary>
    /// JSON arrays from JavaScriptSerializer come back as object[]; an ArrayList is copied into one
    /// as well, and anything else, null included, gives null.
    /// </summary>
    private static object[] GetArray(object value)
    {
        if (value is object[])
        {
            return (object[])value;
        }
        var list = value as ArrayList;
        if (list != null)
        {
            var arr = new object[list.Count];
            for (int i = 0; i < list.Count; i++) arr[i] = list[i];
            return arr;
        }
        return null;
    }

    /// <summary>
    /// Convert.ToString turns numbers and booleans into text, so a numeric offset later goes
    /// through hex parsing too.
    /// </summary>
    private static string GetString(Dictionary<string, object> dict, string key)
    {
        if (dict != null && dict.ContainsKey(key))
        {
            return Convert.ToString(dict[key]);
        }
        return "";
    }

    private static string GetString(Dictionary<string, object> dict)
    {
        // Reads the "id" entry as text, or "" when the dictionary is null or has none.
        return dict != null && dict.ContainsKey("id") ? Convert.ToString(dict["id"]) : "";
    }

    /// <summary>
    /// Trims whitespace and an optional 0x and parses the rest as hex, so "0x1A8" gives 424 and a
    /// JSON number 16 becomes 0x16 = 22. Empty text gives 0, and non-hex text throws
    /// FormatException, which Load catches.
    /// </summary>
    private static long ParseHex(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        text = text.Trim();
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            text = text.Substring(2);
        }
        return long.Parse(text, NumberStyles.HexNumber);
    }

    private static long UiFindComponentOf(IntPtr handle, long nativeTransform, string className)
    {
        // Checks each 8-byte slot from +0x10 to +256 and returns the first pointer whose class
        // name matches exactly, or 0.
        for (long offset = 0x10; offset <= 256; offset += 8)
        {
            long comp = ReadPtr(handle, nativeTransform + offset);
            if (comp == 0) continue;
            if (ReadClassName(handle, comp) == className) return comp;
        }
        return 0;
    }

    private static string UiGameObjectName(IntPtr handle, long nativeTransform)
    {
        // Finds the GameObject among the transform's slots, then picks the first field that reads
        // as a 1 to 64 character string.
        long go = UiFindComponentOf(handle, nativeTransform, "GameObject");
        if (go == 0) return "";
        for (long offset = 0x10; offset <= 256; offset += 8)
        {
            long namePtr = ReadPtr(handle, go + offset);
            if (namePtr == 0) continue;
            int len = ReadInt32(handle, namePtr + 0x10);
            if (len <= 0 || len > 64) continue;
            string s = ReadString(handle, namePtr);
            if (s.Length == 0) continue;
            bool looks = true;
            foreach (char c in s)
            {
                // Accepts printable ASCII and code points at or above U+4E00; a control character
                // or anything between '~' and U+4E00 rejects that field, so "Slot_01" passes.
                if (c < ' ' || (c > '~' && c < 0x4E00)) { looks = false; break; }
            }
            if (looks) return s;
        }
        return "";
    }

    /// <summary>
    /// Children vector at +0x70 with a 64-bit count at +0x80 that must be 1 to 64; pointers at or
    /// below 0x10000 are dropped one by one instead of ending the list.
    /// </summary>
    private static List<long> UiChildren(IntPtr handle, long nativeTransform)
    {
        var list = new List<long>();
        long vec = ReadPtr(handle, nativeTransform + 0x70);
        long count = ReadInt64(handle, nativeTransform + 0x80);
        if (vec == 0 || count <= 0 || count > 64) return list;
        for (int i = 0; i < count; i++)
        {
            long child = ReadPtr(handle, vec + i * 8);
            if (child > 0x10000) list.Add(child);
        }
        return list;
    }

    private static string UiNativeClassName(IntPtr handle, long nativeTransform)
    {
        // The class name is reached via the object at +0x28 and then that object's class pointer,
        // two hops rather than ReadClassName's one.
        long klass = ReadPtr(handle, nativeTransform + 0x28);
        if (klass == 0) return "";
        return ReadClassName(handle, klass);
    }

    /// <summary>
    /// Writes one node, then its children, depth first. nodeBudget is a one-element list so every
    /// recursion level, and every root tree of a call, draws from the same count; the floats at
    /// 0xC8 to 0xEC are read in pairs as anchorMin, anchorMax, anchoredPosition, sizeDelta and
    /// pivot.
    /// </summary>
    private static void UiTreeWalk(IntPtr handle, long nativeTransform, int depth, int maxDepth,
        List<int> nodeBudget, StringBuilder sb, bool first)
    {
        // Past maxDepth or with no budget left, nothing is written, not even the leading comma.
        if (depth > maxDepth || nodeBudget[0] <= 0) return;
        string cls = UiNativeClassName(handle, nativeTransform);
        string name = UiGameObjectName(handle, nativeTransform);
        float aMinX = ReadFloat(handle, nativeTransform + 0xC8);
        float aMinY = ReadFloat(handle, nativeTransform + 0xCC);
        float aMaxX = ReadFloat(handle, nativeTransform + 0xD0);
        float aMaxY = ReadFloat(handle, nativeTransform + 0xD4);
        float posX = ReadFloat(handle, nativeTransform + 0xD8);
        float posY = ReadFloat(handle, nativeTransform + 0xDC);
        float szX = ReadFloat(handle, nativeTransform + 0xE0);
        float szY = ReadFloat(handle, nativeTransform + 0xE4);
        float pX = ReadFloat(handle, nativeTransform + 0xE8);
        float pY = ReadFloat(handle, nativeTransform + 0xEC);

        // first is true only for the first node at each level, so the comma goes before every
        // later sibling.
        if (!first) sb.Append(',');
        sb.Append("{\"depth\":").Append(depth)
            .Append(",\"class\":\"").Append(JsonEscape(cls)).Append("\"")
            .Append(",\"name\":\"").Append(JsonEscape(name)).Append("\"")
            .Append(",\"anchorMin\":[").Append(aMinX.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
            .Append(aMinY.ToString("0.##", CultureInfo.InvariantCulture)).Append(']')
            .Append(",\"anchorMax\":[").Append(aMaxX.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
            .Append(aMaxY.ToString("0.##", CultureInfo.InvariantCulture)).Append(']')
            .Append(",\"anchoredPosition\":[").Append(posX.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
            .Append(posY.ToString("0.##", CultureInfo.InvariantCulture)).Append(']')
            .Append(",\"sizeDelta\":[").Append(szX.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
            .Append(szY.ToString("0.##", CultureInfo.InvariantCulture)).Append(']')
            .Append(",\"pivot\":[").Append(pX.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
            .Append(pY.ToString("0.##", CultureInfo.InvariantCulture)).Append("]");

        // The budget drops after the node is written, so a budget of 1 still writes one node
        // without children.
        nodeBudget[0]--;
        var children = UiChildren(handle, nativeTransform);
        // Children are written only while depth < maxDepth; nodes at the depth limit have no
        // children key.
        if (children.Count > 0 && depth < maxDepth)
        {
            sb.Append(",\"children\":[");
            bool childFirst = true;
            foreach (long child in children)
            {
                UiTreeWalk(handle, child, depth + 1, maxDepth, nodeBudget, sb, childFirst);
                childFirst = false;
            }
            sb.Append(']');
        }
        sb.Append('}');
    }

    /// <summary>
    /// Dumps the four HeroInfoMod panel trees. maxDepth outside 1 to 8 becomes 6, the four trees
    /// share a budget of 500 nodes, and each panel is reached as wrapper, then wrapper + 0x10 for
    /// the native transform; panels with a zero link are left out.
    /// </summary>
    public static string UiTreeJson(int maxDepth)
    {
        if (Schema == null) return "{\"error\":\"schema not loaded\"}";
        var procs = Process.GetProcessesByName("PathOfIdle");
        if (procs.Length == 0) return "{\"error\":\"game not running\"}";
        var proc = procs[0];
        var handle = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, (uint)proc.Id);
        if (handle == IntPtr.Zero) return "{\"error\":\"OpenProcess failed\"}";
        try
        {
            long gameBase = FindModuleBase(proc, "GameAssembly.dll");
            if (gameBase == 0) return "{\"error\":\"GameAssembly.dll not found\"}";
            long staticFields = ReadStaticFields(handle, gameBase, out _);
            long sceneMgr = staticFields == 0 ? 0 : ReadPtr(handle, staticFields + GameSceneMgrOff);
            long nowScene = sceneMgr == 0 ? 0 : ReadPtr(handle, sceneMgr + SceneMgrNowSceneOff);
            long heroPageCell = nowScene == 0 ? 0 : ReadPtr(handle, nowScene + GameSceneHeroPageCellOff);
            long heroInfoMod = heroPageCell == 0 ? 0 : ReadPtr(handle, heroPageCell + HeroPageCellHeroInfoModOff);
            if (heroInfoMod == 0)
            {
                return "{\"error\":\"UI 未打开：请进入领主界面并打开英雄页\"}";
            }
            // The panel offsets and labels are parallel arrays and must stay in the same order.
            long[] roots = { 0x30, 0x38, HeroInfoModEquipFieldRootOff, 0x48 };
            string[] panels = { "mainAttrRoot", "baseAttrRoot", "equipFieldRoot", "bodyRoot" };
            if (maxDepth <= 0 || maxDepth > 8) maxDepth = 6;
            // One shared budget for all four trees, so a large first panel can leave later panels
            // with fewer nodes.
            var budget = new List<int> { 500 };
            var sb = new StringBuilder();
            sb.Append("{\"depth\":").Append(maxDepth).Append(",\"trees\":[");
            bool firstTree = true;
            for (int ri = 0; ri < roots.Length; ri++)
            {
                long wrapper = ReadPtr(handle, heroInfoMod + roots[ri]);
                if (wrapper == 0) continue;
                long nativeTf = ReadPtr(handle, wrapper + 0x10);
                if (nativeTf == 0) continue;
                if (!firstTree) sb.Append(',');
                firstTree = false;
                sb.Append("{\"panel\":\"").Append(JsonEscape(panels[ri])).Append("\"")
                    .Append(",\"wrapper\":").Append(wrapper)
                    .Append(",\"native\":").Append(nativeTf)
                    .Append(",\"nativeClass\":\"").Append(JsonEscape(ReadClassName(handle, wrapper))).Append("\"")
                    .Append(",\"tree\":");
                UiTreeWalk(handle, nativeTf, 0, maxDepth, budget, sb, true);
                sb.Append('}');
            }
            // nodesDumped is the starting budget of 500 minus what is left.
            sb.Append("],\"nodesDumped\":").Append(500 - budget[0]).Append('}');
            return sb.ToString();
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    // Native transform for a native GameObject: scan [go+0x8..go+0x160] for a Transform whose GameObject pointer (+0x30) points back to go
    private static long NativeGoToTransform(IntPtr handle, long nativeGo)
    {
        // Checks slots from +0x8 to +0x160 for a readable transform whose +0x30 pointer leads back
        // to this GameObject, so a transform owned by another object is never returned.
        if (nativeGo == 0) return 0;
        for (long off = 0x8; off <= 0x160; off += 0x8)
        {
            long cand = ReadPtr(handle, nativeGo + off);
            if (cand <= 0x10000) continue;
            if (!IsReadable(handle, cand)) continue;
            string cls = UiNativeClassName(handle, cand);
            if (cls != "RectTransform" && cls != "Transform") continue;
            long csGoBack = ReadPtr(handle, cand + 0x30);
            if (csGoBack == nativeGo) return cand;
        }
        return 0;
    }

    // Talent panels: HeroTalentMod rectTransform -> wrapper +0x10 -> nativeGO -> nativeTransform
    public static string UiTreeJsonTalent(int maxDepth, string panel)
    {
        // Dumps the HeroTalentMod panels. panel "root" follows the object's own rect transform to
        // its native GameObject and transform; any other value walks the four fixed panel slots,
        // each wrapper + 0x10 being the native GameObject whose transform NativeGoToTransform
        // looks up.
        if (Schema == null) return "{\"error\":\"schema not loaded\"}";
        Process[] procs = Process.GetProcessesByName("PathOfIdle");
        if (procs.Length == 0) return "{\"error\":\"game not running\"}";
        Process proc = procs[0];
        IntPtr handle = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, (uint)proc.Id);
        if (handle == IntPtr.Zero) return "{\"error\":\"OpenProcess failed\"}";
        try
        {
            long gameBase = FindModuleBase(proc, "GameAssembly.dll");
            if (gameBase == 0) return "{\"error\":\"GameAssembly.dll not found\"}";
            long staticFields = ReadStaticFields(handle, gameBase, out _);
            long sceneMgr = staticFields == 0 ? 0 : ReadPtr(handle, staticFields + GameSceneMgrOff);
            long nowScene = sceneMgr == 0 ? 0 : ReadPtr(handle, sceneMgr + SceneMgrNowSceneOff);
            long heroPageCell = nowScene == 0 ? 0 : ReadPtr(handle, nowScene + GameSceneHeroPageCellOff);
            long heroTalentMod = heroPageCell == 0 ? 0 : ReadPtr(handle, heroPageCell + HeroPageCellHeroTalentModOff);
            if (heroTalentMod == 0)
                return "{\"error\":\"UI 未打开：请进入领主界面 → 英雄页 → 点击「角色天赋」\"}";

            if (panel == "root")
            {
                // HeroTalentMod +0x10 rectTransform -> wrapper +0x30 -> nativeGo -> nativeTransform
                long rectWrapper = ReadPtr(handle, heroTalentMod + 0x10);
                long nativeRootGo = rectWrapper == 0 ? 0 : ReadPtr(handle, rectWrapper + 0x30);
                long nativeRootTf = NativeGoToTransform(handle, nativeRootGo);
                if (nativeRootTf == 0)
                    return "{\"error\":\"HeroTalentMod 根 RectTransform 未找到\"}";
                var budget = new List<int> { 500 };
                var sb = new StringBuilder();
                sb.Append("{\"depth\":").Append(maxDepth).Append(",\"heroTalentMod\":").Append(heroTalentMod)
                    .Append(",\"trees\":[{\"panel\":\"root\"")
                    .Append(",\"nativeComponent\":").Append(rectWrapper)
                    .Append(",\"nativeGo\":").Append(nativeRootGo)
                    .Append(",\"nativeTransform\":").Append(nativeRootTf)
                    .Append(",\"nativeGoClass\":\"").Append(JsonEscape(UiNativeClassName(handle, nativeRootGo))).Append("\"")
                    .Append(",\"nativeClass\":\"").Append(JsonEscape(UiNativeClassName(handle, nativeRootTf))).Append("\"")
                    .Append(",\"tree\":");
                UiTreeWalk(handle, nativeRootTf, 0, maxDepth, budget, sb, true);
                sb.Append("}],\"nodesDumped\":").Append(500 - budget[0]).Append('}');
                return sb.ToString();
            }

            long[] roots = { HeroTalentModAttackRootOff, HeroTalentModTalentRootOff, HeroTalentModFloorRootOff, HeroTalentModExtraRootOff };
            string[] panels = { "attackRoot", "talentRoot", "floorRoot", "extraRoot" };
            // Values outside 1 to 8 become 6 here.
            if (maxDepth <= 0 || maxDepth > 8) maxDepth = 6;
            // One budget of 500 nodes shared by all four talent panels.
            var budget2 = new List<int> { 500 };
            var sb2 = new StringBuilder();
            sb2.Append("{\"depth\":").Append(maxDepth).Append(",\"heroTalentMod\":").Append(heroTalentMod).Append(",\"trees\":[");
            bool firstTree = true;
            for (int ri = 0; ri < roots.Length; ri++)
            {
                long wrapper = ReadPtr(handle, heroTalentMod + roots[ri]);
                long nativeGo = wrapper == 0 ? 0 : ReadPtr(handle, wrapper + 0x10);
                long nativeTf = NativeGoToTransform(handle, nativeGo);
                // A panel with any zero link is still written with a null tree, so the output
                // always lists all four panels; diag is added when the GameObject was found but
                // its transform was not.
                if (wrapper == 0 || nativeGo == 0 || nativeTf == 0)
                {
                    if (!firstTree) sb2.Append(',');
                    firstTree = false;
                    sb2.Append("{\"panel\":\"").Append(JsonEscape(panels[ri])).Append("\"")
                        .Append(",\"wrapper\":").Append(wrapper)
                        .Append(",\"nativeGo\":").Append(nativeGo)
                        .Append(",\"nativeTransform\":").Append(nativeTf)
                        .Append(",\"tree\":null");
                    if (nativeTf == 0 && nativeGo != 0)
                    {
                        sb2.Append(",\"diag\":\"NativeGoToTransform failed\"");
                    }
                    sb2.Append('}');
                    continue;
                }
                if (!firstTree) sb2.Append(',');
                firstTree = false;
                sb2.Append("{\"panel\":\"").Append(JsonEscape(panels[ri])).Append("\"")
                    .Append(",\"wrapper\":").Append(wrapper)
                    .Append(",\"nativeGo\":").Append(nativeGo)
                    .Append(",\"nativeTransform\":").Append(nativeTf)
                    .Append(",\"nativeGoClass\":\"").Append(JsonEscape(UiNativeClassName(handle, nativeGo))).Append("\"")
                    .Append(",\"nativeClass\":\"").Append(JsonEscape(UiNativeClassName(handle, nativeTf))).Append("\"")
                    .Append(",\"tree\":");
                UiTreeWalk(handle, nativeTf, 0, maxDepth, budget2, sb2, true);
                sb2.Append('}');
            }
            // nodesDumped again counts the nodes taken from the shared budget of 500.
            sb2.Append("],\"nodesDumped\":").Append(500 - budget2[0]).Append('}');
            return sb2.ToString();
        }
        finally
        {
            CloseHandle(handle);
        }
    }
}
