using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// The program's start and the window's partner: loads the schema, runs the local data service
/// and starts, closes and describes the game for NativeHostForm.
/// </summary>
public static class NativeHost {
    public const string ServerUrl = "http://localhost:28770/";

    private static readonly string SettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NativeHost.settings");
    private static HttpListener Listener;
    private static DateTime LastDataRequest = DateTime.MinValue;

    /// <summary>
    /// The game's executable, null until set.
    /// </summary>
    public static string GamePath { get; private set; }

    [STAThread]
    public static void Main() {
        Application.EnableVisualStyles();
        Application.Run(new NativeHostForm(Start()));
        Stop();
    }

    /// <summary>
    /// Loads the schema and the settings and starts the local service. Returns null when the
    /// service runs, else the reason it could not start.
    /// </summary>
    public static string Start() {
        M1SchemaReader.LoadDefaultSchema();
        GamePath = File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath).Trim() : null;
        if (GamePath == "") GamePath = null;
        Listener = new HttpListener();
        try {
            Listener.Prefixes.Add(ServerUrl);
            Listener.Start();
        } catch (Exception ex) {
            Listener = null;
            return ex.Message;
        }
        var listener = Listener;
        new Thread(() => Serve(listener)) { IsBackground = true }.Start();
        return null;
    }

    /// <summary>
    /// Closes the local service when the window has closed, so the port is free at once.
    /// </summary>
    public static void Stop() {
        if (Listener != null) Listener.Close();
        Listener = null;
    }

    public static void SetGamePath(string path) {
        GamePath = path;
        File.WriteAllText(SettingsPath, path);
    }

    /// <summary>
    /// Starts the game directly (no shell) in its own folder.
    /// </summary>
    public static bool LaunchGame(out string error) {
        error = null;
        if (GamePath == null) {
            error = "未设置游戏路径，请先点击「设置游戏路径」";
            return false;
        }
        if (!File.Exists(GamePath)) {
            error = "找不到游戏程序：" + GamePath;
            return false;
        }
        try {
            Process.Start(new ProcessStartInfo(GamePath) {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(GamePath)
            });
            return true;
        } catch (Exception ex) {
            error = "启动失败：" + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Ends every running game process; the error names the last one that could not be ended.
    /// </summary>
    public static bool CloseGame(out string error) {
        error = null;
        foreach (var process in Process.GetProcessesByName("PathOfIdle")) {
            try {
                process.Kill();
                process.WaitForExit(5000);
            } catch (Exception ex) {
                error = "关闭失败：" + ex.Message;
            }
        }
        return error == null;
    }

    public static string SummaryText() {
        var processes = Process.GetProcessesByName("PathOfIdle");
        foreach (var process in processes) process.Dispose();
        if (processes.Length == 0) return "未运行";
        var snapshot = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(M1SchemaReader.SnapshotJson());
        if (!(bool)snapshot["enabled"]) return "运行中（数据结构未加载）";
        var game = snapshot.ContainsKey("game") ? snapshot["game"] as Dictionary<string, object> : null;
        if (game == null || !game.ContainsKey("pid")) return "运行中，未连接";
        return "已连接（PID " + game["pid"] + "）";
    }

    /// <summary>
    /// The data page counts as connected while it has asked for data within the last 5 seconds.
    /// </summary>
    public static string WebConnectionText() {
        var seconds = (DateTime.UtcNow - LastDataRequest).TotalSeconds;
        return seconds < 5 ? "网页已连接（" + (int)seconds + " 秒前请求数据）" : "等待网页连接…";
    }

    private static void Serve(HttpListener listener) {
        while (true) {
            HttpListenerContext context;
            try {
                context = listener.GetContext();
            } catch {
                return;
            }
            try {
                Answer(context);
            } catch {
                // A failed answer, or a client that went away, must not end the service.
            } finally {
                context.Response.Close();
            }
        }
    }

    private static void Answer(HttpListenerContext context) {
        var query = context.Request.QueryString;
        var path = context.Request.Url.AbsolutePath;
        int depth;
        int.TryParse(query["depth"], out depth);
        string body, type = "application/json";
        if (path == "/") {
            body = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "index.html"));
            type = "text/html";
        } else if (path == "/api/snapshot") {
            body = M1SchemaReader.SnapshotJson();
        } else if (path == "/api/tables") {
            body = M1SchemaReader.TablesJson();
        } else if (path == "/api/ui/equip-field") {
            body = M1SchemaReader.UiEquipFieldJson();
        } else if (path == "/api/ui/tree") {
            body = M1SchemaReader.UiTreeJson(depth);
        } else if (path == "/api/ui/talent") {
            body = M1SchemaReader.UiTreeJsonTalent(depth, query["panel"] ?? "root");
        } else {
            context.Response.StatusCode = 404;
            body = "{\"error\":\"not found\"}";
        }
        // Any data route answered counts as the data page asking.
        if (path != "/" && context.Response.StatusCode == 200) LastDataRequest = DateTime.UtcNow;
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.ContentType = type + "; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }
}
