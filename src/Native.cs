/*
 * Declares the Win32 functions and structures the program calls, and builds synthetic keystrokes
 * for SendInput. Key fills one keyboard INPUT and tags it with OwnMarker in dwExtraInfo. SendCtrl
 * and SendShiftArrow each submit four such events in a single call, and the low-level hook sees
 * the tag in KBDLLHOOKSTRUCT.dwExtraInfo and ignores them. AnyModifierDown polls key state
 * directly instead of tracking events.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Fenlator
{
    internal static class Native
    {
        /// <summary>
        /// Written into the extra-info field of every event built by Key and compared in the hook
        /// callback, so both sides depend on this one value.
        /// </summary>
        public static readonly IntPtr OwnMarker = new IntPtr(0x44494348); // 'DICH'

        /// <summary>
        /// Sequential layout reproduces the native field order so Marshal.PtrToStructure can read
        /// the hook's lParam directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct KBDLLHOOKSTRUCT
        {
            public uint vkCode, scanCode, flags, time;
            public IntPtr dwExtraInfo;
        }

        public delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetWindowsHookEx(int idHook, HookProc fn, IntPtr hMod, uint threadId);
        [DllImport("user32.dll")]
        public static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")]
        public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr GetModuleHandle(string name);
        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(int vk);
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Pack = 1 keeps the four bytes contiguous, matching the native four-byte structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BLENDFUNCTION
        {
            public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat;
        }

        public struct POINT { public int X, Y; public POINT(int x, int y) { X = x; Y = y; } }
        public struct SIZE { public int cx, cy; public SIZE(int x, int y) { cx = x; cy = y; } }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize,
            IntPtr hdcSrc, ref POINT pprSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);

        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr hDC);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint n, INPUT[] inputs, int size);

        [DllImport("user32.dll")]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);
        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(int pid);
        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc fn, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder sb, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder sb, int max);

        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        public static extern int SetWindowTheme(IntPtr hwnd, string app, string idList);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int cmd);


        /// <summary>
        /// INPUT is marshalled by value in an array, so its size must equal the native one.
        /// SendInput receives Marshal.SizeOf of this type as the element size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct INPUT
        {
            public uint type;
            public InputUnion u;
        }
        /// <summary>
        /// Both members overlap at offset 0. The mouse member is the larger one, so including it
        /// gives the union its native size even though only ki is ever filled.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct InputUnion
        {
            [FieldOffset(0)] public MOUSEINPUT mi;
            [FieldOffset(0)] public KEYBDINPUT ki;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }
        [StructLayout(LayoutKind.Sequential)]
        private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }

        private const uint INPUT_KEYBOARD = 1;
        private const uint KEYEVENTF_KEYUP = 0x0002;
        private const ushort VK_CONTROL = 0x11;

        /// <summary>
        /// With up false, dwFlags is 0, which means a key press; with up true it is the key-up
        /// flag. Callers may OR further flags into the result.
        /// </summary>
        private static INPUT Key(ushort vk, bool up)
        {
            return new INPUT
            {
                type = INPUT_KEYBOARD,
                u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, dwFlags = up ? KEYEVENTF_KEYUP : 0u, dwExtraInfo = OwnMarker } }
            };
        }

        public static void SendCtrl(char key)
        {
            // Letter key codes equal the uppercase character, so SendCtrl('c') sends the code
            // 0x43.
            ushort code = (ushort)char.ToUpperInvariant(key);
            // Control goes down before the letter and comes up after it, so the target sees one
            // Ctrl combination. All four events go in one SendInput call so they enter the input
            // stream together.
            INPUT[] seq = { Key(VK_CONTROL, false), Key(code, false), Key(code, true), Key(VK_CONTROL, true) };
            SendInput((uint)seq.Length, seq, Marshal.SizeOf(typeof(INPUT)));
        }

        public static void SendShiftArrow(bool left)
        {
            ushort arrow = left ? (ushort)0x25 : (ushort)0x27; // VK_LEFT / VK_RIGHT
            // Both the down and up arrow events also carry the extended-key bit, because the
            // dedicated arrow keys are extended keys.
            INPUT l = Key(arrow, false); l.u.ki.dwFlags |= 1u; // KEYEVENTF_EXTENDEDKEY
            INPUT r = Key(arrow, true); r.u.ki.dwFlags |= 1u;
            // The arrow is pressed and released while Shift is held, which in a typical text field
            // extends the selection by one character left or right.
            INPUT[] seq = { Key(0x10, false), l, r, Key(0x10, true) }; // Shift down, arrow x2, Shift up
            SendInput((uint)seq.Length, seq, Marshal.SizeOf(typeof(INPUT)));
        }

        public static bool AnyModifierDown()
        {
            int[] vks = { 0x10, 0x11, 0x12, 0x5B, 0x5C };
            foreach (int vk in vks)
                if ((GetAsyncKeyState(vk) & 0x8000) != 0) return true;
            return false;
        }
    }
}
