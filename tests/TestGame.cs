using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;

/// <summary>
/// The game's stand-in, running a save of the tests' own until disposed. The reader is given the
/// shipped schema, as the program's start does.
/// </summary>
public sealed class TestGame : IDisposable {
    public static readonly string Executable = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
        "../../../../stubs/PathOfIdle/bin/Release/net10.0/PathOfIdle"));
    public static readonly string Save = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "save.json");
    private readonly Process Process;

    public TestGame() : this(Save) { }

    internal TestGame(string save) {
        M1SchemaReader.LoadDefaultSchema();
        Process = Process.Start(new ProcessStartInfo(Executable, "\"" + save + "\"") {
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
        // The stand-in says its pid once the save is laid out.
        Process.StandardOutput.ReadLine();
    }

    public static Dictionary<string, object> Json(string text) {
        return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text);
    }

    public void Dispose() {
        Process.Kill();
        Process.WaitForExit();
    }
}
