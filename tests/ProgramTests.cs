/*
 * Drives the whole program through TestProgram, which waits for window texts and clicks buttons by
 * their captions. It checks what the window shows: that the service started or why it could not,
 * that the game path is kept across starts, that the game can be launched and ended, the schema
 * status and the web connection flag. The tests share port 28770 and the settings file, so some of
 * them reset these first.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class ProgramTests {
    [Fact]
    public void StartRunsTheServiceAndTheWindowUntilExit() {
        using (var program = new TestProgram()) {
            var texts = program.WaitForText("本地服务已启动");
            Assert.Contains("游戏状态：未运行", texts);
        }
        // 退出 ended Main, which freed the port.
        var listener = new TcpListener(IPAddress.Loopback, 28770);
        listener.Start();
        listener.Stop();
    }

    [Fact]
    public void StartWithThePortTakenShowsTheReason() {
        // Holding the port makes HttpListener.Start fail inside NativeHost.Start, and the window
        // then shows that exception's message.
        var blocker = new TcpListener(IPAddress.Loopback, 28770);
        blocker.Start();
        try {
            using (var program = new TestProgram()) {
                var texts = program.WaitForText("本地服务启动失败：");
                Assert.Contains("in use", texts);
            }
        } finally {
            blocker.Stop();
        }
    }

    [Fact]
    public void GamePathSetInTheDialogIsReadByTheNextStart() {
        // GetTempFileName creates the file, so the path typed into the dialog exists.
        var game = Path.GetTempFileName();
        File.Delete(TestProgram.Settings);
        using (var program = new TestProgram()) {
            program.Click("设置游戏路径");
            var dialog = TestProgram.WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.StartsWith("选择游戏可执行文件")));
            // The dialog's controls belong to the window's thread, so they are changed through
            // Invoke.
            dialog.Invoke(new System.Action(() => {
                // The file name box is the one combo box that can be typed in.
                TestProgram.All(dialog).OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = game;
                TestProgram.All(dialog).OfType<Button>().Single(b => b.Text == "Open").PerformClick();
            }));
            program.WaitForText("游戏路径：" + game);
        }
        // A fresh start shows the path only if it was written to the settings file.
        using (var program = new TestProgram()) {
            program.WaitForText("游戏路径：" + game);
        }
    }

    [Fact]
    public void LaunchAndCloseTheGameFromTheWindow() {
        // The settings file holds just the path and is trimmed when read, so writing it sets
        // GamePath for this start.
        File.WriteAllText(TestProgram.Settings, TestGame.Executable);
        using (var program = new TestProgram()) {
            program.Click("启动游戏");
            var texts = program.WaitForText("游戏状态：已连接");
            Assert.Contains("游戏运行中", texts);
            program.Click("关闭游戏");
            program.WaitForText("游戏状态：未运行");
            Assert.Empty(System.Diagnostics.Process.GetProcessesByName("PathOfIdle"));
        }
    }

    [Fact]
    public void GameStatusSaysWhenTheSchemaIsNotLoaded() {
        using (new TestGame()) {
            Assert.StartsWith("已连接（PID ", NativeHost.SummaryText());
            var broken = Path.GetTempFileName();
            // 0xZZ is not valid hex, so this schema does not load, and the snapshot's enabled flag
            // turns false while the game still runs.
            File.WriteAllText(broken, "{\"typeInfoRvas\": {\"Game\": \"0xZZ\"}}");
            M1SchemaReader.Load(broken);
            Assert.Equal("运行中（数据结构未加载）", NativeHost.SummaryText());
        }
        M1SchemaReader.LoadDefaultSchema();
    }

    [Fact]
    public void WebConnectionShowsWhileThePageAsksForData() {
        using (var program = new TestProgram()) {
            // An earlier test's asking is forgotten after 5 seconds.
            program.WaitForText("网页连接：等待网页连接");
            // Any data route answered with status 200 stamps LastDataRequest, so one request shows
            // the page as connected for 5 seconds.
            new WebClient().DownloadString(NativeHost.ServerUrl + "api/snapshot");
            program.WaitForText("网页连接：网页已连接");
        }
    }

    [Fact]
    public void LaunchWithNoPathShowsTheReason() {
        // With no settings file GamePath is null, so LaunchGame fails before it looks for any
        // file.
        File.Delete(TestProgram.Settings);
        using (var program = new TestProgram()) {
            program.Click("启动游戏");
            // The reason outlasts the refresh ticks.
            Thread.Sleep(1500);
            var texts = program.Texts();
            Assert.Contains("启动游戏失败", texts);
            Assert.Contains("未设置游戏路径", texts);
        }
    }
}
