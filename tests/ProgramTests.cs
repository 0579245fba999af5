/*
 * Tests the program end to end: each test starts it through stubs/run, presses keys with xdotool
 * on the shared X server, and checks the keyboard by asking the input pane for its location or
 * flipping it through the tip host. The constructor and Dispose both call EndAll, so each test
 * starts and ends with no copy of the program and no TabTip running. Tests run one at a time
 * because they share the keyboard, the held keys and the process list. Until polls a condition
 * every 50 ms for up to five seconds, and most assertions wait through it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the program through its start (stubs/run) on the test's X server, and reads the
// keyboard through the program's own input pane and tip host classes.
public class ProgramTests : IDisposable
{
    /// <summary>
    /// Set by walking up from the test binary's folder to the nearest folder that holds stubs/run.
    /// </summary>
    static readonly string Root = FindRoot();
    static readonly string TabTipPath = Path.Combine(Root, "stubs", "ProgramFiles", "Common Files", "Microsoft Shared", "ink", "TabTip.exe");
    // the programs this test started: Mono here lists its own children under their full path, not as "Program"
    readonly List<Process> started = new List<Process>();

    public ProgramTests()
    {
        EndAll();
    }

    public void Dispose()
    {
        // Releasing the shortcut keys first keeps a test that failed while holding them from
        // affecting the next test.
        Xdotool("keyup ctrl super o");
        EndAll();
        foreach (var program in started)
            program.Dispose();
    }

    [Fact]
    public void ShowsTheKeyboardAndStartsTabTip()
    {
        var program = Start();
        Assert.True(Until(Shown), "keyboard shown");
        Assert.NotEmpty(Process.GetProcessesByName("TabTip"));
        Thread.Sleep(300);
        Assert.False(program.HasExited);
    }

    [Fact]
    public void ShortcutHidesTheKeyboardAndEnds()
    {
        var program = Start();
        Assert.True(Until(Shown), "keyboard shown");
        // the program waits a second after showing before it polls the keys
        Thread.Sleep(1000);
        PressShortcut();
        Assert.True(program.WaitForExit(3000), "program ended");
        Assert.Equal(0, program.ExitCode);
        Assert.False(Shown());
    }

    [Fact]
    public void StartedWhileShownHidesTheKeyboardAndEnds()
    {
        using (var tabTip = Process.Start(TabTipPath))
        {
            // Toggle fails until the new TabTip has a keyboard window, so Until keeps retrying it,
            // and the first call that succeeds is the one that shows the keyboard.
            Assert.True(Until(Toggle), "keyboard shown");
            var program = Start();
            Assert.True(program.WaitForExit(3000), "program ended");
            Assert.Equal(0, program.ExitCode);
            Assert.False(Shown());
            // The TabTip started here must be the only one left, so the program must not have
            // started another.
            Assert.Equal(new[] { tabTip.Id }, Process.GetProcessesByName("TabTip").Select(p => p.Id));
        }
    }

    [Fact]
    public void SecondCopyEndsAndTheFirstStays()
    {
        var first = Start();
        Assert.True(Until(Shown), "keyboard shown");
        // The second copy must end within three seconds while the first copy stays up and keeps
        // the keyboard shown.
        Assert.True(Start().WaitForExit(3000), "second copy ended");
        Thread.Sleep(300);
        Assert.False(first.HasExited);
        Assert.True(Shown());
    }

    [Fact]
    public void EndsWhenTheKeyboardIsHiddenAnotherWay()
    {
        var program = Start();
        Assert.True(Until(Shown), "keyboard shown");
        Toggle();
        Assert.True(program.WaitForExit(3000), "program ended");
        Assert.Equal(0, program.ExitCode);
    }

    [Fact]
    public void WaitsForCtrlToBeReleasedBeforeShowing()
    {
        Xdotool("keydown ctrl");
        var program = Start();
        // While Ctrl is held, the keyboard must stay hidden for a full second and the program must
        // still be running and waiting.
        Thread.Sleep(1000);
        Assert.False(Shown());
        Assert.False(program.HasExited);
        Xdotool("keyup ctrl");
        Assert.True(Until(Shown), "keyboard shown");
    }

    [Fact]
    public void ShortcutRules()
    {
        // Any one of the three keys makes ShortcutIsDown true, but ShortcutIsPressed needs all
        // three; the last case checks that the right-hand Control and Super keys also count.
        var cases = new[]
        {
            // keys held, ShortcutIsDown, ShortcutIsPressed
            Tuple.Create("", false, false),
            Tuple.Create("ctrl", true, false),
            Tuple.Create("super", true, false),
            Tuple.Create("o", true, false),
            Tuple.Create("ctrl super", true, false),
            Tuple.Create("ctrl o", true, false),
            Tuple.Create("super o", true, false),
            Tuple.Create("ctrl super o", true, true),
            Tuple.Create("Control_R Super_R o", true, true),
        };
        foreach (var c in cases)
        {
            if (c.Item1 != "")
                Xdotool("keydown " + c.Item1);
            try
            {
                // These calls run the program's own code inside the test process and read the keys
                // held on the same X server.
                Assert.True(c.Item2 == mainModule.This.ShortcutIsDown(), "ShortcutIsDown with '" + c.Item1 + "'");
                Assert.True(c.Item3 == mainModule.This.ShortcutIsPressed(), "ShortcutIsPressed with '" + c.Item1 + "'");
            }
            finally
            {
                // Releasing the keys in finally means a failed assertion cannot leave them held
                // for the cases that follow.
                if (c.Item1 != "")
                    Xdotool("keyup " + c.Item1);
            }
        }
    }

    Process Start()
    {
        // Without the shell, the Process object refers to the child itself, which lets the tests
        // read HasExited and ExitCode and call Kill.
        var program = Process.Start(new ProcessStartInfo(Path.Combine(Root, "stubs", "run")) { UseShellExecute = false });
        started.Add(program);
        return program;
    }

    static bool Shown()
    {
        Rectangle location;
        mainModule.Input.IFrameworkInputPane pane = new mainModule.Input.FrameworkInputPane();
        pane.Location(out location);
        Marshal.ReleaseComObject(pane);
        // The keyboard counts as shown only when both sides of the pane are nonzero.
        return location.Width != 0 && location.Height != 0;
    }

    // flips the keyboard; false while there is no keyboard window
    static bool Toggle()
    {
        try
        {
            // Any COMException from creating or calling the host is treated as no keyboard window
            // yet.
            var host = new mainModule.Input.UIHostNoLaunch();
            ((mainModule.Input.ITipInvocation)host).Toggle(IntPtr.Zero);
            Marshal.ReleaseComObject(host);
            return true;
        }
        catch (COMException)
        {
            return false;
        }
    }

    static void PressShortcut()
    {
        Xdotool("keydown ctrl super o");
        // Holding all three keys for 300 ms gives the program's key polling time to see them down
        // together.
        Thread.Sleep(300);
        Xdotool("keyup ctrl super o");
    }

    static void Xdotool(string arguments)
    {
        using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false }))
            xdotool.WaitForExit();
    }

    static bool Until(Func<bool> condition)
    {
        var stopwatch = Stopwatch.StartNew();
        while (!condition())
        {
            // The timeout is checked only after a failed check, so a condition that turns true at
            // 5000 ms still passes.
            if (stopwatch.ElapsedMilliseconds > 5000)
                return false;
            Thread.Sleep(50);
        }
        return true;
    }

    // ends every copy of the program and every TabTip, and waits until they are gone
    void EndAll()
    {
        var running = started.Concat(Process.GetProcessesByName("Program")).Concat(Process.GetProcessesByName("TabTip"));
        // Kill throws InvalidOperationException if a process exits between the HasExited check and
        // the call, and that case is ignored.
        foreach (var process in running.Where(p => !p.HasExited))
            try { process.Kill(); } catch (InvalidOperationException) { }
        Assert.True(Until(() => started.All(p => p.HasExited) && !Process.GetProcessesByName("Program").Any() && !Process.GetProcessesByName("TabTip").Any()), "programs ended");
    }

    static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "stubs", "run")))
            directory = directory.Parent;
        return directory.FullName;
    }
}
