// Stand-in for the game, PathOfIdle, which is a native Windows game and is not rebuilt here: a
// process whose memory the data tool's reader can read on Linux. It maps a file named
// GameAssembly.dll copy-on-write, so the process's module list shows it, and lays out in its own
// memory what its save file describes, at the offsets and field types of the schema that the tool
// ships. Its default save is save.json beside it; a save path as first argument replaces it. It
// runs until ended.
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

public static class Program
{
    private const long HeapSize = 64 << 20;
    /// <summary>
    /// The reader scans a UI wrapper up to +0x280, so each one is padded to this size.
    /// </summary>
    private const long WrapperSize = 0x300;
    /// <summary>
    /// Panel roots by their offset in HeroInfoMod and HeroTalentMod, fixed in the reader's code.
    /// </summary>
    private static readonly (string Panel, long Offset)[] HeroInfoPanels =
        { ("mainAttrRoot", 0x30), ("baseAttrRoot", 0x38), ("equipFieldRoot", 0x40), ("bodyRoot", 0x48) };
    private static readonly (string Panel, long Offset)[] TalentPanels =
        { ("root", 0x10), ("attackRoot", 0x38), ("talentRoot", 0x40), ("floorRoot", 0x48), ("extraRoot", 0x50) };
    private static readonly string[] RectValues = { "anchorMin", "anchorMax", "anchoredPosition", "sizeDelta", "pivot" };

    private static JsonElement Schema;
    private static readonly Dictionary<string, Dictionary<string, (long Offset, string Type)>> Objects =
        new Dictionary<string, Dictionary<string, (long Offset, string Type)>>();
    private static readonly Dictionary<string, long> Classes = new Dictionary<string, long>();
    private static readonly Dictionary<int, long> Heroes = new Dictionary<int, long>();
    private static long Heap, Used, StaticFieldsOffsetInClass;
    private static byte[] Memory;
    private static MemoryMappedViewAccessor GameAssembly;

    public static void Main(string[] args)
    {
        string dir = AppContext.BaseDirectory;
        string savePath = args.Length > 0 ? args[0] : Path.Combine(dir, "save.json");
        Schema = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "schema.json"))).RootElement;
        JsonElement save = JsonDocument.Parse(File.ReadAllText(savePath)).RootElement;
        foreach (var type in Schema.GetProperty("objects").EnumerateObject())
        {
            Objects[type.Name] = type.Value.GetProperty("fields").EnumerateArray().ToDictionary(
                f => f.GetProperty("name").GetString(), f => (Hex(f.GetProperty("offset")), f.GetProperty("type").GetString()));
        }
        StaticFieldsOffsetInClass = Hex(Schema.GetProperty("roots")[0].GetProperty("staticFieldsOffsetInClass"));
        Memory = GC.AllocateArray<byte>((int)HeapSize + 0x1000, pinned: true);
        Heap = Marshal.UnsafeAddrOfPinnedArrayElement(Memory, 0);

        var paths = Schema.GetProperty("paths").EnumerateObject().ToList();
        long stepObjectSize = Math.Max(0x28, paths.SelectMany(p => p.Value.GetProperty("steps").EnumerateArray()).Max(s => Hex(s.GetProperty("offset"))) + 8);
        long statics = Alloc(stepObjectSize, 0);
        foreach (var path in paths)
        {
            if (!save.GetProperty("paths").TryGetProperty(path.Name, out var indices)) continue;
            var steps = path.Value.GetProperty("steps").EnumerateArray().ToList();
            long at = statics;
            foreach (var step in steps.SkipLast(1))
            {
                long slot = at + Hex(step.GetProperty("offset"));
                if (Read64(slot) == 0) Write64(slot, Alloc(stepObjectSize, 0));
                at = Read64(slot);
            }
            var heroes = indices.EnumerateArray().Select(i => Hero(save, i.GetInt32())).ToList();
            bool list = steps[^1].GetProperty("kind").GetString() == "list";
            Write64(at + Hex(steps[^1].GetProperty("offset")), list ? List(heroes) : heroes.FirstOrDefault());
        }
        LayOutUi(save, statics);

        long moduleBase = MapGameAssembly(Path.Combine(dir, "GameAssembly.dll"));
        SetStaticFields(moduleBase, "Game", statics);
        SetStaticFields(moduleBase, "TableData", WriteObject("TableData", save.GetProperty("tables")));
        Console.WriteLine("PathOfIdle stand-in: pid " + Environment.ProcessId + ", save " + savePath);
        Thread.Sleep(Timeout.Infinite);
    }

    private static long Hero(JsonElement save, int index)
    {
        if (!Heroes.ContainsKey(index)) Heroes[index] = WriteObject("HeroData", save.GetProperty("heroes")[index]);
        return Heroes[index];
    }

    /// <summary>
    /// Game static fields +0x20 SceneMgr, +0x10 nowScene, +0x78 heroPageCell, then +0x40 HeroInfoMod
    /// and +0x68 HeroTalentMod. A page that the save does not hold stays null, that is, closed.
    /// </summary>
    private static void LayOutUi(JsonElement save, long statics)
    {
        long sceneMgr = Alloc(0x18, Class("SceneMgr"));
        long nowScene = Alloc(0x80, Class("MainScene"));
        Write64(statics + 0x20, sceneMgr);
        Write64(sceneMgr + 0x10, nowScene);
        bool heroPage = save.TryGetProperty("heroPage", out var heroPanels);
        bool talentPage = save.TryGetProperty("talentPage", out var talentPanels);
        if (!heroPage && !talentPage) return;
        long cell = Alloc(0x70, Class("HeroPageCell"));
        Write64(nowScene + 0x78, cell);
        if (heroPage)
        {
            long mod = Alloc(0x50, Class("HeroInfoMod"));
            Write64(cell + 0x40, mod);
            // A hero page panel holds the wrapper whose +0x10 is the native transform.
            foreach (var (panel, offset) in HeroInfoPanels)
            {
                if (heroPanels.TryGetProperty(panel, out var node)) Write64(mod + offset, Read64(Node(node) + 0x28));
            }
        }
        if (talentPage)
        {
            long mod = Alloc(0x58, Class("HeroTalentMod"));
            Write64(cell + 0x68, mod);
            // A talent panel's wrapper leads to the native GameObject: at +0x30 for the root, else +0x10.
            foreach (var (panel, offset) in TalentPanels)
            {
                if (talentPanels.TryGetProperty(panel, out var node))
                {
                    Write64(mod + offset, Wrapper(panel == "root" ? 0x30 : 0x10, Read64(Node(node) + 0x30)));
                }
            }
        }
    }

    /// <summary>
    /// A native transform: +0x28 its managed wrapper, +0x30 its native GameObject, children at
    /// +0x70 with an 8-byte count at +0x80, and the rect values as float pairs from +0xC8. The
    /// GameObject holds its name at +0x10, its transform at +0x18 and, as its managed side, itself
    /// at +0x28.
    /// </summary>
    private static long Node(JsonElement node)
    {
        long transform = Alloc(0xF0, 0);
        long gameObject = Alloc(0x30, Class("GameObject"));
        Write64(gameObject + 0x10, String(node.GetProperty("name").GetString()));
        Write64(gameObject + 0x18, transform);
        Write64(gameObject + 0x28, gameObject);
        Write64(transform + 0x28, Wrapper(0x10, transform));
        Write64(transform + 0x30, gameObject);
        for (int i = 0; i < RectValues.Length; i++)
        {
            if (!node.TryGetProperty(RectValues[i], out var pair)) continue;
            WriteFloat(transform + 0xC8 + i * 8, pair[0].GetSingle());
            WriteFloat(transform + 0xCC + i * 8, pair[1].GetSingle());
        }
        if (node.TryGetProperty("children", out var children) && children.GetArrayLength() > 0)
        {
            var nodes = children.EnumerateArray().Select(Node).ToList();
            long array = Alloc(nodes.Count * 8, 0);
            for (int i = 0; i < nodes.Count; i++) Write64(array + i * 8, nodes[i]);
            Write64(transform + 0x70, array);
            Write64(transform + 0x80, nodes.Count);
        }
        return transform;
    }

    private static long Wrapper(long slot, long target)
    {
        long wrapper = Alloc(WrapperSize, Class("RectTransform"));
        Write64(wrapper + slot, target);
        return wrapper;
    }

    /// <summary>
    /// Writes each property of the save's object at the schema's offset for that field, as the
    /// field's type says.
    /// </summary>
    private static long WriteObject(string type, JsonElement value)
    {
        var fields = Objects[type];
        long obj = Alloc(fields.Values.Max(f => f.Offset) + 8, Class(type));
        foreach (var property in value.EnumerateObject())
        {
            if (!fields.TryGetValue(property.Name, out var field)) throw new InvalidDataException(type + " has no field " + property.Name);
            if (field.Type == "int") Write32(obj + field.Offset, property.Value.GetInt32());
            else if (field.Type == "bool") Marshal.WriteByte((IntPtr)(obj + field.Offset), (byte)(property.Value.GetBoolean() ? 1 : 0));
            else if (field.Type == "float") WriteFloat(obj + field.Offset, property.Value.GetSingle());
            else Write64(obj + field.Offset, Pointer(field.Type, property.Value));
        }
        return obj;
    }

    private static long Pointer(string type, JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Null) return 0;
        if (type == "string") return String(value.GetString());
        if (type == "int[]")
        {
            var items = value.EnumerateArray().Select(v => v.GetInt32()).ToList();
            long array = Alloc(0x20 + items.Count * 4, Class("Int32[]"));
            Write64(array + 0x18, items.Count);
            for (int i = 0; i < items.Count; i++) Write32(array + 0x20 + i * 4, items[i]);
            return array;
        }
        if (type.StartsWith("List<")) return List(value.EnumerateArray().Select(v => Pointer(type[5..^1], v)).ToList());
        if (type.StartsWith("Dictionary<int,")) return Dictionary(type[15..^1], value);
        return WriteObject(type, value);
    }

    /// <summary>
    /// A List: items array at +0x10, int size at +0x18; the array's elements from +0x20.
    /// </summary>
    private static long List(List<long> items)
    {
        long array = Alloc(0x20 + items.Count * 8, Class("Object[]"));
        Write64(array + 0x18, items.Count);
        for (int i = 0; i < items.Count; i++) Write64(array + 0x20 + i * 8, items[i]);
        long list = Alloc(0x20, Class("List`1"));
        Write64(list + 0x10, array);
        Write32(list + 0x18, items.Count);
        return list;
    }

    /// <summary>
    /// A Dictionary keyed by int: entries array at +0x18, int count at +0x20. An entry is 0x10 bytes
    /// with a float value at +0xC, or 0x18 with a pointer at +0x10; its key is at +0x8. A null value
    /// in the save stands for a removed entry, whose first int is -1.
    /// </summary>
    private static long Dictionary(string valueType, JsonElement value)
    {
        var pairs = value.EnumerateObject().ToList();
        int stride = valueType == "float" ? 0x10 : 0x18;
        long entries = Alloc(0x20 + pairs.Count * stride, Class("Entry[]"));
        Write64(entries + 0x18, pairs.Count);
        int count = 0;
        for (int i = 0; i < pairs.Count; i++)
        {
            long entry = entries + 0x20 + i * stride;
            int key = int.Parse(pairs[i].Name);
            Write32(entry, pairs[i].Value.ValueKind == JsonValueKind.Null ? -1 : key & 0x7FFFFFFF);
            Write32(entry + 0x4, -1);
            Write32(entry + 0x8, key);
            if (pairs[i].Value.ValueKind == JsonValueKind.Null) continue;
            count++;
            if (stride == 0x10) WriteFloat(entry + 0xC, pairs[i].Value.GetSingle());
            else Write64(entry + 0x10, Pointer(valueType, pairs[i].Value));
        }
        long dictionary = Alloc(0x28, Class("Dictionary`2"));
        Write64(dictionary + 0x18, entries);
        Write32(dictionary + 0x20, count);
        return dictionary;
    }

    /// <summary>
    /// A String: int length at +0x10, UTF-16 characters from +0x14.
    /// </summary>
    private static long String(string text)
    {
        long obj = Alloc(0x16 + text.Length * 2, Class("String"));
        Write32(obj + 0x10, text.Length);
        Marshal.Copy(Encoding.Unicode.GetBytes(text), 0, (IntPtr)(obj + 0x14), text.Length * 2);
        return obj;
    }

    /// <summary>
    /// A class: its name's C string at +0x10, its static fields at the schema's offset.
    /// </summary>
    private static long Class(string name)
    {
        if (Classes.TryGetValue(name, out long klass)) return klass;
        klass = Alloc(StaticFieldsOffsetInClass + 8, 0);
        long text = Alloc(name.Length + 1, 0);
        Marshal.Copy(Encoding.ASCII.GetBytes(name), 0, (IntPtr)text, name.Length);
        Write64(klass + 0x10, text);
        return Classes[name] = klass;
    }

    private static void SetStaticFields(long moduleBase, string className, long staticFields)
    {
        Write64(Class(className) + StaticFieldsOffsetInClass, staticFields);
        Write64(moduleBase + Hex(Schema.GetProperty("typeInfoRvas").GetProperty(className)), Class(className));
    }

    /// <summary>
    /// Maps GameAssembly.dll, made beside the stand-in large enough for the schema's RVAs, privately:
    /// what is written there never reaches the file.
    /// </summary>
    private static long MapGameAssembly(string path)
    {
        long size = Schema.GetProperty("typeInfoRvas").EnumerateObject().Max(p => Hex(p.Value)) + 0x1000;
        if (!File.Exists(path) || new FileInfo(path).Length < size) File.WriteAllBytes(path, new byte[size]);
        var file = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.CopyOnWrite);
        GameAssembly = file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.CopyOnWrite);
        return GameAssembly.SafeMemoryMappedViewHandle.DangerousGetHandle();
    }

    private static long Alloc(long size, long klass)
    {
        long obj = Heap + Used;
        Used += (size + 15) & ~15L;
        if (Used > HeapSize) throw new OutOfMemoryException("the save does not fit in " + HeapSize + " bytes");
        Write64(obj, klass);
        return obj;
    }

    private static long Hex(JsonElement text)
    {
        return Convert.ToInt64(text.GetString(), 16);
    }

    private static long Read64(long address) => Marshal.ReadInt64((IntPtr)address);
    private static void Write64(long address, long value) => Marshal.WriteInt64((IntPtr)address, value);
    private static void Write32(long address, int value) => Marshal.WriteInt32((IntPtr)address, value);
    private static void WriteFloat(long address, float value) => Write32(address, BitConverter.SingleToInt32Bits(value));
}
