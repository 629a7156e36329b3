/*
 * Window and process helpers built on Native. They map a window handle to its process id or name
 * (an empty name on any failure) and tell whether a window belongs to this process. They also wait
 * asynchronously for modifier keys to be released and collect top-level windows matching fixed
 * class and title strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace Fenlator
{
    internal static class Win
    {
        private static readonly int ownPid = Process.GetCurrentProcess().Id;

        public static int ProcessIdOf(IntPtr hwnd)
        {
            uint pid;
            Native.GetWindowThreadProcessId(hwnd, out pid);
            return (int)pid;
        }

        public static string ProcessNameOf(IntPtr hwnd)
        {
            try { using (Process p = Process.GetProcessById(ProcessIdOf(hwnd))) return p.ProcessName; }
            catch { return ""; }
        }

        public static bool IsOwn(IntPtr hwnd) { return hwnd != IntPtr.Zero && ProcessIdOf(hwnd) == ownPid; }

        public static async Task WaitModifiersReleased(int maxMs)
        {
            int start = Environment.TickCount;
            // Polls every 15 ms until no modifier is down or maxMs has passed, and returns at once
            // if nothing is held. The TickCount difference stays correct across wraparound.
            while (Native.AnyModifierDown() && Environment.TickCount - start < maxMs)
                await Task.Delay(15);
        }

        public static List<IntPtr> FindOldAhkWindows()
        {
            List<IntPtr> res = new List<IntPtr>();
            Native.EnumWindows(delegate (IntPtr h, IntPtr l)
            {
                StringBuilder cls = new StringBuilder(64);
                Native.GetClassName(h, cls, 64);
                if (cls.ToString() == "AutoHotkey")
                {
                    StringBuilder title = new StringBuilder(512);
                    Native.GetWindowText(h, title, 512);
                    if (title.ToString().IndexOf("DichNhanh", StringComparison.OrdinalIgnoreCase) >= 0)
                        res.Add(h);
                }
                // Returning true keeps EnumWindows going, so every top-level window is checked and
                // all matches are collected.
                return true;
            }, IntPtr.Zero);
            return res;
        }
    }
}
