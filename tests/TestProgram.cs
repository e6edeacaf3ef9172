using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The program, the game's stand-in and the reader are one process-wide whole: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the program as a user starts it: NativeHost.Main on its own UI thread, under Xvfb. Disposing
/// it clicks 退出 and waits for Main to end.
/// </summary>
public sealed class TestProgram : IDisposable {
    public static readonly string Settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NativeHost.settings");
    private readonly Thread UiThread;
    public readonly NativeHostForm Form;

    public TestProgram() {
        UiThread = new Thread(() => NativeHost.Main());
        UiThread.SetApartmentState(ApartmentState.STA);
        UiThread.Start();
        Form = WaitFor(() => Application.OpenForms.OfType<NativeHostForm>().FirstOrDefault());
        WaitFor(() => Form.IsHandleCreated && Form.Visible);
    }

    /// <summary>
    /// Every control's text, one a line.
    /// </summary>
    public string Texts() {
        return (string)Form.Invoke(new Func<string>(() => string.Join("\n", All(Form).Select(c => c.Text))));
    }

    /// <summary>
    /// Clicks without waiting, so a click that opens a dialog returns; what is read next through
    /// Invoke runs after the click.
    /// </summary>
    public void Click(string button) {
        Form.BeginInvoke(new Action(() => All(Form).OfType<Button>().First(b => b.Text == button).PerformClick()));
    }

    /// <summary>
    /// Waits until the window's labels hold the text, and returns them.
    /// </summary>
    public string WaitForText(string text) {
        string texts = null;
        WaitFor(() => (texts = Texts()).Contains(text));
        return texts;
    }

    public static IEnumerable<Control> All(Control parent) {
        foreach (Control child in parent.Controls) {
            yield return child;
            foreach (var grandChild in All(child)) yield return grandChild;
        }
    }

    public static T WaitFor<T>(Func<T> value, int seconds = 15) {
        var watch = Stopwatch.StartNew();
        while (true) {
            var result = value();
            if (result != null && !result.Equals(false)) return result;
            if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("waited " + seconds + " s");
            Thread.Sleep(100);
        }
    }

    public void Dispose() {
        Click("退出");
        Assert.True(UiThread.Join(15000), "Main did not end after 退出");
    }
}
