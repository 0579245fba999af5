using System;
using System.Linq;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;
using System.Security;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

[StandardModule]
internal sealed class mainModule
{
    /// <summary>
    /// COM objects below need a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        // exit if another instance of this program is already running
        This.EnforceSingleInstance();

        // if user press the special hotkey then show the virtual keyboard
        bool exit = false;

        // check if the shortcut is down
        while (This.ShortcutIsDown())
            Thread.Sleep(100);

        // if tabtip is not running then start it
        Process[] Tabtip = Process.GetProcessesByName("TabTip");
        // Zero matching processes means the keyboard host is not running yet.
        if (Tabtip.Count() == 0)
        {
            // Path is built from the ProgramFiles environment variable.
            Process.Start(Interaction.Environ("ProgramFiles") + @"\Common Files\Microsoft Shared\ink\TabTip.exe");
            // Short pause so the host has started before the input pane is queried.
            Thread.Sleep(100);
        }

        // hook onto the framework input pane
        // the windows docked/undocked screen location
        Input.IFrameworkInputPane inputpane = new Input.FrameworkInputPane();
        Rectangle Rect;
        inputpane.Location(out Rect);

        // if the virtual keyboard did not appear then...
        if (Rect.Width == 0 & Rect.Height == 0)
        {
            // toggle the virtual keyboard through the tip invocation interface
            var uiHostNoLaunch = new Input.UIHostNoLaunch();
            var iTipInvocation = (Input.ITipInvocation)uiHostNoLaunch;
            iTipInvocation.Toggle(User32.GetDesktopWindow());
            Marshal.ReleaseComObject(uiHostNoLaunch);
            // Gives the pane time to appear before the visibility loop checks its size.
            Thread.Sleep(1000);
        }
        else
            // if the windows framework receieves it and shows it, then check other ways to determine when to show it
            exit = true;

        // check if keyboard is shown on screen
        inputpane.Location(out Rect);
        // Loops while the pane reports both a nonzero width and height.
        while (Rect.Width != 0 & Rect.Height != 0)
        {
            // if framework did not already show the keyboard determine how to show it
            if (This.ShortcutIsPressed() | This.ShortcutIsElevated())
                exit = true;

            // if the framework did not show the call this method, have a few extra checks so it does not spam the call, call the method shows the virtual keyboard
            if (exit && !This.ShortcutIsDown() & !This.ShortcutIsElevated())
            {
                // A fresh COM object per toggle, released straight away so none accumulate across
                // passes.
                var uiHostNoLaunch = new Input.UIHostNoLaunch();
                var iTipInvocation = (Input.ITipInvocation)uiHostNoLaunch;
                iTipInvocation.Toggle(User32.GetDesktopWindow());
                Marshal.ReleaseComObject(uiHostNoLaunch);
            }

            // Polls every 100 ms while the keyboard stays visible.
            Thread.Sleep(100);
            // Re-read the pane every pass.
            inputpane.Location(out Rect);
        }
    }

    // helpers for the single instance check and the shortcut detection
    public class This
    {
        // enforce only one instance of the current process
        public static Process EnforceSingleInstance()
        {
            Process CurrentProcess = Process.GetCurrentProcess();
            Process[] ProcessList = Process.GetProcessesByName(CurrentProcess.ProcessName);

            // With a single matching process nothing is done, and this process keeps running.
            if (ProcessList.Length > 1)
            {
                foreach (var P in ProcessList)
                {
                    // Only the entry matching this process is killed, so a newly launched copy
                    // exits and the earlier one stays.
                    if (P.Id == CurrentProcess.Id)
                    {
                        // if there is any other process already running then kill this process
                        P.Kill();
                        // Kill ends this process, so the loop normally never gets here.
                        break;
                    }
                }
            }
            // Always returns null; callers should not rely on the result.
            return null;
        }

        // if the ctrl key is down then its elevated
        public static bool ShortcutIsElevated()
        {
            // True only when neither physical Ctrl key reads nonzero but the framework still
            // reports Ctrl down.
            if (User32.GetAsyncKeyState(Keys.LControlKey) == 0 & User32.GetAsyncKeyState(Keys.RControlKey) == 0 & My.MyProject.Computer.Keyboard.CtrlKeyDown)
                return true;
            return false;
        }

        // return true if the combination of keys are beind held down
        public static bool ShortcutIsDown()
        {
            // Returns true if any one of Ctrl, either Win key or O reads nonzero, not only the
            // full combination.
            if (User32.GetAsyncKeyState(Keys.LControlKey) == 0 && User32.GetAsyncKeyState(Keys.RControlKey) == 0 && My.MyProject.Computer.Keyboard.CtrlKeyDown == false && User32.GetAsyncKeyState(Keys.LWin) == 0 && User32.GetAsyncKeyState(Keys.RWin) == 0 && User32.GetAsyncKeyState(Keys.O) == 0)
                return false;
            return true;
        }

        // return true if ctrl, win and O are pressed together
        public static bool ShortcutIsPressed()
        {
            // Needs a Ctrl (either side or the framework flag), a Win key and O all at once.
            if ((User32.GetAsyncKeyState(Keys.LControlKey) != 0 | User32.GetAsyncKeyState(Keys.RControlKey) != 0 | My.MyProject.Computer.Keyboard.CtrlKeyDown) && (User32.GetAsyncKeyState(Keys.LWin) != 0 | User32.GetAsyncKeyState(Keys.RWin) != 0) && User32.GetAsyncKeyState(Keys.O) != 0)
                return true;
            return false;
        }
    }

    //For when handling Win32 codes
    public class User32
    {
        /// <summary>
        /// A nonzero result covers both the key being down now and a press since the previous call.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(Keys vKey);
        [DllImport("user32.dll")]
        public static extern IntPtr GetDesktopWindow();
    }

    // framework input pane
    public partial class Input
    {
        // interface reference: https://msdn.microsoft.com/en-us/library/windows/desktop/hh706967(v=vs.85).aspx
        [ComImport(), Guid("5752238B-24F0-495A-82F1-2FD593056796"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), SuppressUnmanagedCodeSecurity()]
        public interface IFrameworkInputPane // the system input pane
        {
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Advise([MarshalAs(UnmanagedType.IUnknown)] object pWindow, [MarshalAs(UnmanagedType.IUnknown)] object pHandler, out int pdwCookie);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int AdviseWithHWND(IntPtr hwnd, [MarshalAs(UnmanagedType.IUnknown)] object pHandler, out int pdwCookie);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Unadvise(int pdwCookie);
            /// <summary>
            /// PreserveSig returns the HRESULT, which callers here ignore.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Location(out Rectangle prcInputPaneScreenLocation); // use the object "Rect" later on to call specific values
        }

        // tip interface
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("37c994e7-432b-4834-a2f7-dce1f13b834b")]
        public interface ITipInvocation
        {
            /// <summary>
            /// Each call flips the keyboard between shown and hidden.
            /// </summary>
            void Toggle(IntPtr hwnd);
        }

        // the input pane, created with new through its coclass
        [ComImport, Guid("5752238B-24F0-495A-82F1-2FD593056796"), CoClass(typeof(FrameworkInputPaneClass))]
        public interface FrameworkInputPane : IFrameworkInputPane
        {
        }

        [ComImport, Guid("D5120AA3-46BA-44C5-822D-CA8092C1FC72")]
        public class FrameworkInputPaneClass
        {
        }

        // tip host that does not launch the keyboard
        [ComImport, Guid("4CE576FA-83DC-4F88-951C-9D0782B4E376")]
        public class UIHostNoLaunch
        {
        }
    }
}
