/*
 * A WinForms window that shows the state of the local data bridge and lets the user start or stop
 * the game, pick its executable and open the data page. The constructor lays out three group boxes
 * at fixed pixel positions and starts a one-second timer. Each timer tick and each game, path or
 * web action ends in UpdateStatus, which rewrites every label text, colour and button state from
 * scratch. A non-null start error from the constructor takes over the display for the form's whole
 * life. Otherwise a failure recorded by the last action replaces the status and detail lines until
 * the next action clears it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// 放置之路 · 数据工具（原生窗口）。
/// 仅展示本地数据桥接服务状态与游戏控制；纯只读，不写入、不注入游戏进程。
/// </summary>
public class NativeHostForm : Form {
    /// <summary>
    /// Set once in the constructor. When it is non-null, UpdateStatus shows only this error and
    /// returns early, so the game buttons keep the text and enabled state they were built with.
    /// </summary>
    private readonly string StartError;
    /// <summary>
    /// These labels are rewritten in full on every refresh, so any text set on them elsewhere lasts
    /// only until the next timer tick.
    /// </summary>
    private readonly Label StatusLabel, GameStateLabel, WebStateLabel, DetailLabel;
    private readonly Button LaunchGameButton, CloseGameButton;
    /// <summary>
    /// This is the Windows Forms timer, so its ticks run on the UI thread and UpdateStatus can set
    /// control properties directly.
    /// </summary>
    private readonly Timer RefreshTimer;
    /// <summary>
    /// The last action's failure, null when it didn't fail. Every refresh shows it in place of the
    /// service's state until the next action replaces it.
    /// </summary>
    private string FailureTitle, FailureText;

    /// <summary>
    /// A shared palette for the form, panels, labels and flat buttons. UpdateStatus switches label
    /// colours between the success, warning, error and muted entries.
    /// </summary>
    private static readonly Color Parchment = Color.FromArgb(247, 243, 234);
    private static readonly Color InkBrown = Color.FromArgb(59, 52, 40);
    private static readonly Color MutedBrown = Color.FromArgb(122, 111, 92);
    private static readonly Color ButtonBg = Color.FromArgb(239, 227, 200);
    private static readonly Color ButtonBorder = Color.FromArgb(201, 179, 138);
    private static readonly Color ButtonHover = Color.FromArgb(226, 209, 172);
    private static readonly Color ButtonDown = Color.FromArgb(214, 194, 152);
    private static readonly Color SuccessColor = Color.FromArgb(46, 125, 50);
    private static readonly Color WarningColor = Color.FromArgb(178, 106, 0);
    private static readonly Color ErrorColor = Color.FromArgb(198, 40, 40);

    public NativeHostForm(string startError) {
        StartError = startError;

        Text = "放置之路：古神复苏 · 数据工具";
        ClientSize = new Size(600, 452);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        MinimizeBox = true;
        Font = new Font("Microsoft YaHei UI", 9.5f);
        BackColor = Parchment;
        ForeColor = InkBrown;
        // Size already includes the borders for the client area set above, so the window can't be
        // shrunk below its starting size. It can still be widened, and the Left|Right anchors then
        // stretch the panels and labels.
        MinimumSize = Size;

        var titleLabel = new Label {
            Text = "放置之路：古神复苏 · 数据工具",
            Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold),
            ForeColor = InkBrown,
            AutoSize = true,
            Location = new Point(16, 14)
        };

        var controlPanel = new GroupBox {
            Text = "游戏控制",
            BackColor = Parchment,
            ForeColor = InkBrown,
            Location = new Point(16, 52),
            Size = new Size(568, 100)
        };
        // Anchoring to both left and right makes the panel widen with the form while keeping its
        // top position fixed.
        controlPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        GameStateLabel = new Label {
            Text = "游戏状态：--",
            ForeColor = MutedBrown,
            AutoSize = false,
            Location = new Point(16, 28),
            Size = new Size(536, 26)
        };
        GameStateLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        // Button locations are relative to controlPanel, not to the form.
        LaunchGameButton = MakeButton("启动游戏", new Point(16, 62), new Size(88, 30));
        LaunchGameButton.Click += (sender, args) => LaunchGameClick();

        CloseGameButton = MakeButton("关闭游戏", new Point(112, 62), new Size(88, 30));
        CloseGameButton.Click += (sender, args) => CloseGameClick();

        controlPanel.Controls.Add(GameStateLabel);
        controlPanel.Controls.Add(LaunchGameButton);
        controlPanel.Controls.Add(CloseGameButton);

        var statusPanel = new GroupBox {
            Text = "连接状态",
            BackColor = Parchment,
            ForeColor = InkBrown,
            Location = new Point(16, 164),
            Size = new Size(568, 140)
        };
        statusPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        WebStateLabel = new Label {
            Text = "网页连接：--",
            ForeColor = MutedBrown,
            AutoSize = false,
            Location = new Point(16, 28),
            Size = new Size(536, 26)
        };
        WebStateLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        StatusLabel = new Label {
            Text = "正在启动…",
            ForeColor = MutedBrown,
            AutoSize = false,
            Location = new Point(16, 60),
            Size = new Size(536, 26)
        };
        StatusLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        DetailLabel = new Label {
            Text = "",
            ForeColor = MutedBrown,
            AutoSize = false,
            Location = new Point(16, 92),
            Size = new Size(536, 40)
        };
        DetailLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        statusPanel.Controls.Add(WebStateLabel);
        statusPanel.Controls.Add(StatusLabel);
        statusPanel.Controls.Add(DetailLabel);

        var actionPanel = new GroupBox {
            Text = "快捷操作",
            BackColor = Parchment,
            ForeColor = InkBrown,
            Location = new Point(16, 316),
            Size = new Size(568, 76)
        };
        actionPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        var openButton = MakeButton("打开数据页面", new Point(16, 34), new Size(120, 30));
        openButton.Click += (sender, args) => OpenWeb();

        var chooseGameButton = MakeButton("设置游戏路径", new Point(148, 34), new Size(128, 30));
        chooseGameButton.Click += (sender, args) => ChooseGamePath();

        var exitButton = MakeButton("退出", new Point(288, 34), new Size(90, 30));
        exitButton.Click += (sender, args) => Close();

        actionPanel.Controls.Add(openButton);
        actionPanel.Controls.Add(chooseGameButton);
        actionPanel.Controls.Add(exitButton);

        var noteLabel = new Label {
            Text = "安全说明：本工具为纯只读桥接服务——仅从游戏进程读取数据，在本机网页端展示；不写入、不修改任何游戏数据或存档，不注入游戏进程、不影响游戏运行。",
            ForeColor = MutedBrown,
            Font = new Font("Microsoft YaHei UI", 8.5f),
            AutoSize = false,
            Location = new Point(16, 400),
            Size = new Size(568, 44)
        };
        noteLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        Controls.Add(titleLabel);
        Controls.Add(controlPanel);
        Controls.Add(statusPanel);
        Controls.Add(actionPanel);
        Controls.Add(noteLabel);

        // The first UpdateStatus runs at once, so the labels don't show their "--" placeholders
        // for the first second.
        RefreshTimer = new Timer { Interval = 1000 };
        RefreshTimer.Tick += (sender, args) => UpdateStatus();
        RefreshTimer.Start();
        UpdateStatus();
    }

    /// <summary>
    /// Builds a flat button in the palette. The nested FlatAppearance initializer sets properties
    /// on the button's existing FlatAppearance object instead of assigning a new one.
    /// </summary>
    private Button MakeButton(string text, Point location, Size size) {
        return new Button {
            Text = text,
            Location = location,
            Size = size,
            BackColor = ButtonBg,
            ForeColor = InkBrown,
            FlatStyle = FlatStyle.Flat,
            FlatAppearance = {
                BorderColor = ButtonBorder,
                MouseOverBackColor = ButtonHover,
                MouseDownBackColor = ButtonDown
            }
        };
    }

    /// <summary>
    /// Nothing changes if the dialog is cancelled. On OK the previous failure is cleared and the
    /// display refreshed. The success text is written after UpdateStatus because UpdateStatus would
    /// overwrite it, and it lasts only until the next tick, at most one second.
    /// </summary>
    private void ChooseGamePath() {
        using (var dialog = new OpenFileDialog()) {
            dialog.Title = "选择游戏可执行文件（PathOfIdle.exe）";
            dialog.Filter = "游戏程序|PathOfIdle.exe|所有文件|*.*";
            if (dialog.ShowDialog() == DialogResult.OK) {
                NativeHost.SetGamePath(dialog.FileName);
                FailureTitle = null;
                UpdateStatus();
                StatusLabel.Text = "游戏路径已更新";
            }
        }
    }

    /// <summary>
    /// Stopping the timer keeps ticks from calling UpdateStatus on the controls after the form has
    /// closed.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) {
        RefreshTimer.Stop();
        base.OnFormClosed(e);
    }

    private void UpdateStatus() {
        // A start error wins over everything else, including any recorded action failure.
        if (StartError != null) {
            StatusLabel.Text = "本地服务启动失败";
            StatusLabel.ForeColor = ErrorColor;
            GameStateLabel.Text = "游戏状态：未知";
            GameStateLabel.ForeColor = MutedBrown;
            WebStateLabel.Text = "网页连接：未知";
            WebStateLabel.ForeColor = MutedBrown;
            DetailLabel.Text = "本地服务启动失败：" + StartError;
            DetailLabel.ForeColor = ErrorColor;
            return;
        }

        // 关键状态：本地服务已启动 + 游戏进程是否存在
        StatusLabel.Text = "本地服务已启动";
        StatusLabel.ForeColor = SuccessColor;

        // Process lookup uses the name without ".exe". The returned Process objects are disposed
        // each tick so that handles don't pile up at one lookup per second.
        var gameProcesses = Process.GetProcessesByName("PathOfIdle");
        var gameRunning = gameProcesses.Length > 0;
        foreach (var process in gameProcesses) process.Dispose();

        var gameSummary = NativeHost.SummaryText();
        GameStateLabel.Text = "游戏状态：" + gameSummary;
        GameStateLabel.ForeColor = MutedBrown;
        // Colour rule: if no game process is found, the label is muted. If the game is running, it
        // is green when the summary contains "已连接" and amber otherwise.
        if (gameRunning) {
            GameStateLabel.ForeColor = gameSummary.Contains("已连接") ? SuccessColor : WarningColor;
        }

        // 网页连接状态
        var webText = NativeHost.WebConnectionText();
        WebStateLabel.Text = "网页连接：" + webText;
        // Only text that begins with "网页已连接" counts as connected. The same words appearing later
        // in the text stay muted.
        WebStateLabel.ForeColor = webText.StartsWith("网页已连接") ? SuccessColor : MutedBrown;

        DetailLabel.Text = "数据桥接服务运行正常，仅供本机使用"
            + Environment.NewLine
            + "游戏路径：" + (NativeHost.GamePath ?? "未找到");
        DetailLabel.ForeColor = MutedBrown;
        // The normal texts are written first so that a recorded failure can overwrite just the
        // status and detail lines, while the game and web lines stay current.
        if (FailureTitle != null) {
            StatusLabel.Text = FailureTitle;
            StatusLabel.ForeColor = ErrorColor;
            DetailLabel.Text = FailureText;
            DetailLabel.ForeColor = ErrorColor;
        }

        // 控制按钮状态
        LaunchGameButton.Enabled = !gameRunning;
        LaunchGameButton.Text = gameRunning ? "游戏运行中" : "启动游戏";
        CloseGameButton.Enabled = gameRunning;
        CloseGameButton.Text = gameRunning ? "关闭游戏" : "游戏未运行";
    }

    /// <summary>
    /// The old failure is cleared before the call. A new one is recorded only when LaunchGame
    /// returns false with a non-null error, so false with a null error shows no failure.
    /// </summary>
    private void LaunchGameClick() {
        string error;
        FailureTitle = null;
        if (!NativeHost.LaunchGame(out error) && error != null) {
            FailureTitle = "启动游戏失败";
            FailureText = error;
        }
        UpdateStatus();
    }

    private void CloseGameClick() {
        string error;
        FailureTitle = null;
        // Same rule as for launching: a false result with a null error leaves no failure on
        // screen.
        if (!NativeHost.CloseGame(out error) && error != null) {
            FailureTitle = "关闭游戏失败";
            FailureText = error;
        }
        UpdateStatus();
    }

    private void OpenWeb() {
        FailureTitle = null;
        try {
            // If starting the fixed address throws, NativeHost.ServerUrl is tried. If that also
            // fails, the window names the address to open by hand and the reason.
            Process.Start("http://localhost:28770");
        } catch {
            try {
                Process.Start(NativeHost.ServerUrl);
            } catch (Exception ex) {
                // The title carries ServerUrl so the user can type the address in by hand. The
                // UpdateStatus call below shows it immediately.
                FailureTitle = "打开数据页面失败，请在浏览器中打开 " + NativeHost.ServerUrl;
                FailureText = ex.Message;
            }
        }
        UpdateStatus();
    }
}

/// <summary>
/// A plain public-field record holding a label, a UTC time kept as a string, and two maps: Pages
/// from long keys to uint values and Ints from long keys to int values. Both maps start empty
/// rather than null on each new instance.
/// </summary>
public class MemoryMark {
    public string Label;
    public string TimeUtc;
    public System.Collections.Generic.Dictionary<long, uint> Pages = new System.Collections.Generic.Dictionary<long, uint>();
    public System.Collections.Generic.Dictionary<long, int> Ints = new System.Collections.Generic.Dictionary<long, int>();
    public MemoryMark() { }
}
