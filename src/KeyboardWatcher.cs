/*
 * Watches global keyboard input for modifier double taps, a two-modifier chord and the Esc key,
 * and separately provides a hidden window for registered hotkeys. The hook callback drops events
 * tagged with Native.OwnMarker. OnKey then feeds each remaining event to three TapDetector
 * instances and one ChordDetector, posting matches with BeginInvoke so handlers run on the
 * invoker's thread while the hook returns quickly. MsgWindow remembers each hotkey id it registers
 * so that UnregisterAll releases exactly those.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Fenlator
{
    // Low-level keyboard hook. Notifications are marshalled with BeginInvoke
    // onto the invoker's thread.
    internal class KeyboardWatcher
    {
        private IntPtr hook = IntPtr.Zero;
        private readonly Control invoker;
        /// <summary>
        /// Holds the delegate passed to the native hook so the garbage collector cannot reclaim it
        /// while the hook is installed.
        /// </summary>
        private Native.HookProc proc;

        private readonly TapDetector ctrl;
        private readonly TapDetector shift;
        private readonly TapDetector alt;
        private readonly ChordDetector chord = new ChordDetector();

        public Action<Keys> OnDoubleTap;
        public Action OnChord;
        public Action OnEscape;
        /// <summary>
        /// It is read on each key-up inside the hook callback and may be changed from another
        /// thread, hence volatile.
        /// </summary>
        public volatile int IntervalMs = 400;

        public KeyboardWatcher(Control invoker)
        {
            this.invoker = invoker;
            // The first array lists the key codes each detector reacts to. The second lists the
            // keys whose being held at keydown marks the press as part of a combination.
            ctrl = new TapDetector(new uint[] { 0x11, 0xA2, 0xA3 }, new[] { 0x10, 0x12, 0x5B, 0x5C });
            shift = new TapDetector(new uint[] { 0x10, 0xA0, 0xA1 }, new[] { 0x11, 0x12, 0x5B, 0x5C });
            alt = new TapDetector(new uint[] { 0x12, 0xA4, 0xA5 }, new[] { 0x10, 0x11, 0x5B, 0x5C });
        }

        public bool Start()
        {
            proc = Callback;
            hook = Native.SetWindowsHookEx(13, proc, Native.GetModuleHandle(null), 0);
            return hook != IntPtr.Zero;
        }

        public void Stop()
        {
            if (hook != IntPtr.Zero) Native.UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
        }

        private IntPtr Callback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                try
                {
                    Native.KBDLLHOOKSTRUCT st = (Native.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.KBDLLHOOKSTRUCT));
                    // Skips keystrokes built by Native.Key, which carry OwnMarker, so the Ctrl
                    // press injected by SendCtrl is not counted as a tap. Exceptions are
                    // swallowed, and the event is passed on in every case.
                    if (st.dwExtraInfo != Native.OwnMarker)
                        OnKey(st.vkCode, wParam.ToInt32());
                }
                catch { }
            }
            return Native.CallNextHookEx(hook, nCode, wParam, lParam);
        }

        private void OnKey(uint vk, int msg)
        {
            bool down = msg == 0x100 || msg == 0x104;   // WM_KEYDOWN / WM_SYSKEYDOWN
            bool up = msg == 0x101 || msg == 0x105;     // WM_KEYUP / WM_SYSKEYUP
            int now = Environment.TickCount;

            Feed(ctrl, Keys.ControlKey, vk, down, up, now);
            Feed(shift, Keys.ShiftKey, vk, down, up, now);
            Feed(alt, Keys.Menu, vk, down, up, now);

            // Any of these keys being held makes the current chord press dirty, so it will not
            // fire.
            bool otherMods = (Native.GetAsyncKeyState(0x10) & 0x8000) != 0 ||
                             (Native.GetAsyncKeyState(0x5B) & 0x8000) != 0 ||
                             (Native.GetAsyncKeyState(0x5C) & 0x8000) != 0;
            if (chord.Feed(vk, down, up, now, otherMods))
                if (OnChord != null) invoker.BeginInvoke(OnChord);

            // Esc: swallow nothing; only notify.
            if (down && vk == 0x1B && OnEscape != null)
                invoker.BeginInvoke(OnEscape);
        }

        /// <summary>
        /// Any other key going down cancels a pending tap. For example, Ctrl then C before Ctrl is
        /// released, or between the two taps, never counts as a double tap.
        /// </summary>
        void Feed(TapDetector d, Keys key, uint vk, bool down, bool up, int now)
        {
            if (d.Matches(vk))
            {
                if (down) d.Down(now);
                else if (up && d.Up(now, IntervalMs))
                {
                    if (OnDoubleTap != null) invoker.BeginInvoke(OnDoubleTap, key);
                }
            }
            else if (down)
                d.Cancel();
        }
    }

    // Hidden window that receives WM_HOTKEY / WM_OPEN_SETTINGS.
    internal class MsgWindow : NativeWindow
    {
        public const string Title = "Fenlator_MsgWindow";
        public const int WM_HOTKEY = 0x0312;
        public const int WM_OPEN_SETTINGS = 0x8051;      // WM_APP+0x51
        public Action<int> OnHotkey;
        public Action OnOpenSettings;
        private readonly System.Collections.Generic.List<int> ids = new System.Collections.Generic.List<int>();

        public MsgWindow()
        {
            CreateParams p = new CreateParams();
            p.Caption = Title;
            CreateHandle(p);
        }

        protected override void WndProc(ref Message m)
        {
            // Both messages are consumed here and never reach base.WndProc.
            if (m.Msg == WM_HOTKEY) { if (OnHotkey != null) OnHotkey(m.WParam.ToInt32()); return; }
            if (m.Msg == WM_OPEN_SETTINGS) { if (OnOpenSettings != null) OnOpenSettings(); return; }
            base.WndProc(ref m);
        }

        public bool Register(int id, Hotkey hk)
        {
            const uint MOD_NOREPEAT = 0x4000;
            // MOD_NOREPEAT is always set so that holding the combination fires once. Only Alt,
            // Control and Shift are translated from hk.Mods.
            uint m = MOD_NOREPEAT;
            if ((hk.Mods & Keys.Alt) != 0) m |= 0x0001;
            if ((hk.Mods & Keys.Control) != 0) m |= 0x0002;
            if ((hk.Mods & Keys.Shift) != 0) m |= 0x0004;
            bool ok = Native.RegisterHotKey(Handle, id, m, (uint)hk.Key);
            // Only successful ids are remembered, so UnregisterAll releases just those and a
            // failed registration leaves no entry.
            if (ok) ids.Add(id);
            return ok;
        }

        public void UnregisterAll()
        {
            foreach (int id in ids) Native.UnregisterHotKey(Handle, id);
            ids.Clear();
        }
    }
}
