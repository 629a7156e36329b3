/*
 * Holds the state the whole tray translator shares: settings, glossary and history stores, the
 * pause flag, hotkey errors and API key check status, plus the hidden control, message window,
 * keyboard hook and tray icon that Start creates once. Start builds these in order, routes hook
 * and hotkey events to the actions, and registers hotkeys. Later setting changes go through
 * SaveSoon, which batches writes on a one-shot timer, and through ApplyHotkeys, which re-registers
 * every combination from Cfg. The translation helpers build requests from Cfg, fill in the
 * direction a result took, and paste results back into the window the text came from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Fenlator
{
    /// <summary>What the whole program shares: settings, stores, hotkeys, tray and the windows it opens.</summary>
    internal static partial class App
    {
        public static Settings Cfg = Settings.CreateDefault();
        public static readonly GlossaryStore Glossary = new GlossaryStore();
        public static readonly HistoryStore History = new HistoryStore();

        /// <summary>
        /// Changes only through SetPaused, which also rebuilds the tray menu and raises
        /// StateChanged.
        /// </summary>
        public static bool Paused { get; private set; }
        public static event Action StateChanged;

        /// <summary>Keyed by pair index, -1 screen region, -3 read key, -4 fix key.</summary>
        public static readonly Dictionary<int, string> HotkeyErrors = new Dictionary<int, string>();

        public static KeyCheckResult KeyStatus;
        public static string KeyStatusFor;
        public static bool KeyChecking;
        /// <summary>
        /// Filled outside this class; ModelOptions lists these after the default and configured
        /// models.
        /// </summary>
        public static List<string> KnownModels = new List<string>();

        static Toast toast;
        static Icon appIcon;
        /// <summary>
        /// Made with CreateControl in Start, so it has a window handle before it is handed to the
        /// keyboard watcher.
        /// </summary>
        static Control ui;
        static MsgWindow msg;
        static KeyboardWatcher watcher;
        static NotifyIcon tray;
        static SettingsForm settings;
        /// <summary>
        /// True while a hotkey box records: ApplyHotkeys then registers nothing, and Fire in the
        /// actions ignores hook events.
        /// </summary>
        static bool suspended;
        /// <summary>
        /// Created by the first SaveSoon call and reused afterwards.
        /// </summary>
        static System.Threading.Timer saveTimer;
        /// <summary>
        /// Serialises timer setup and Cfg.Save between UI-thread callers and the timer's
        /// thread-pool callback.
        /// </summary>
        static readonly object saveGate = new object();
        /// <summary>
        /// IsStartup reads this full path, while SetStartup opens the same subkey under
        /// CurrentUser.
        /// </summary>
        const string RunKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Created on first use, so callers get one even before Start; Start then assigns a fresh
        /// instance.
        /// </summary>
        public static Toast Toast { get { if (toast == null) toast = new Toast(); return toast; } }

        /// <summary>The logo drawn into an icon, for windows and the tray.</summary>
        public static Icon AppIcon
        {
            get
            {
                // Built once and cached. If drawing fails, appIcon stays null, null is returned,
                // and the next access tries again.
                if (appIcon != null) return appIcon;
                try
                {
                    using (Bitmap b = new Bitmap(32, 32))
                    {
                        using (Graphics g = Graphics.FromImage(b)) Brand.DrawLogo(g, new Rectangle(0, 0, 32, 32));
                        // GetHicon makes an icon handle from the 32×32 bitmap and the Icon wraps
                        // that handle; the bitmap is disposed afterwards.
                        appIcon = Icon.FromHandle(b.GetHicon());
                    }
                }
                catch (Exception ex) { Log.Write("Không vẽ được icon: " + ex.Message); }
                return appIcon;
            }
        }

        // ------------------------------------------------------------ khởi động

        /// <summary>Starts the message window, the keyboard hook and the tray; Program.Main runs this once.</summary>
        public static void Start()
        {
            ui = new Control();
            ui.CreateControl();
            toast = new Toast();
            msg = new MsgWindow();
            msg.OnOpenSettings = () => OpenSettings(0);
            watcher = new KeyboardWatcher(ui);
            // The hook's double-tap window comes from Cfg here. SaveSoon updates it on each later
            // settings change.
            watcher.IntervalMs = Cfg.DoubleTapMs;
            bool hooked = watcher.Start();
            // Must come after watcher and msg exist, because Route sets their callbacks.
            Route();
            // Rebuilds the tray menu so its labels follow a change of UI language.
            L.Changed += BuildTrayMenu;

            tray = new NotifyIcon();
            tray.Icon = AppIcon;
            tray.DoubleClick += (s, e) => OpenSettings(0);
            BuildTrayMenu();
            tray.Visible = true;
            // Runs after msg exists; before that, ApplyHotkeys only clears errors.
            ApplyHotkeys();

            // Only one balloon is shown. A failed hook comes first, then a missing API key, which
            // also opens settings page 0. Otherwise the balloon names the first enabled pair's key
            // and its two languages.
            if (!hooked) tray.ShowBalloonTip(5000, Brand.Name, L.T("Không bật được phím tắt gõ đúp Ctrl/Shift/Alt."), ToolTipIcon.Warning);
            else if (Cfg.ApiKey == "")
            {
                tray.ShowBalloonTip(5000, Brand.Name, L.T("Nhập API key Gemini (miễn phí) để bắt đầu dịch."), ToolTipIcon.Info);
                OpenSettings(0);
            }
            else
            {
                Pair p = Cfg.FirstEnabledPair();
                Hotkey hk = Hotkey.Parse(p.Hotkey);
                // When the pair's hotkey text does not parse, the raw stored text is shown.
                tray.ShowBalloonTip(4000, Brand.Name, L.F("Đang chạy. Bôi đen chữ rồi bấm {0} để dịch ({1} ⇄ {2}). Nhấp đúp icon này để mở cài đặt.",
                    hk != null ? hk.Display() : p.Hotkey, Langs.Name(Cfg.MineFor(p.Partner)), Langs.Name(p.Partner)), ToolTipIcon.Info);
            }
            // Runs last, so the tray is already visible when the modal question appears.
            CloseOldAhk();
        }

        /// <summary>The old AutoHotkey DichNhanh would translate every selection a second time.</summary>
        static void CloseOldAhk()
        {
            List<IntPtr> old = Win.FindOldAhkWindows();
            if (old.Count == 0) return;
            if (MessageBox.Show(L.T("Bản DichNhanh cũ (AutoHotkey) đang chạy. Chạy cùng lúc sẽ bị dịch 2 lần.\n\nTắt bản cũ?"), Brand.Name,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Posting returns at once; nothing waits for the old windows to close.
            foreach (IntPtr h in old) Native.PostMessage(h, 0x0010, IntPtr.Zero, IntPtr.Zero); // WM_CLOSE
        }

        static void BuildTrayMenu()
        {
            if (tray == null) return;
            // The previous menu is disposed only after the new one has replaced it on the tray.
            ContextMenuStrip old = tray.ContextMenuStrip;
            ContextMenuStrip m = Menus.Create();
            ToolStripMenuItem pause = Menus.Item(L.T("Tạm dừng"), (s, e) => SetPaused(!Paused));
            pause.Checked = Paused;
            m.Items.Add(pause);
            Pair first = Cfg.FirstEnabledPair();
            ToolStripMenuItem partner = Menus.Item(L.F("Đổi ngôn ngữ đối tác ({0})", Langs.Name(first.Partner)), null);
            foreach (Lang l in Langs.All)
            {
                // The user's own language is not offered as a partner.
                if (Langs.Same(l.Code, Cfg.MyLanguage)) continue;
                string code = l.Code;
                // The click sets the partner on the Pair object captured at build time, then saves
                // and rebuilds, so the check mark moves and a fresh first pair is captured.
                ToolStripMenuItem it = Menus.Item(Langs.Name(code), (s, e) => { first.Partner = code; SaveSoon(); BuildTrayMenu(); });
                it.Checked = first.Partner == code;
                partner.DropDownItems.Add(it);
            }
            m.Items.Add(partner);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(Menus.Item(L.T("Cài đặt…"), (s, e) => OpenSettings(0)));
            m.Items.Add(Menus.Item(L.T("Góp ý, báo lỗi…"), (s, e) => SendFeedback()));
            // Opens settings straight on the donate page.
            if (Donate.HasAny) m.Items.Add(Menus.Item(L.T("Mời tác giả ly cà phê ☕"), (s, e) => OpenSettings(Sidebar.DonatePage)));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(Menus.Item(L.T("Thoát"), (s, e) => Quit()));
            tray.ContextMenuStrip = m;
            tray.Text = Brand.Name + (Paused ? L.T(" (tạm dừng)") : "");
            if (old != null) old.Dispose();
        }

        public static void OpenSettings(int page)
        {
            // Keeps a single settings form. A closed form is recreated on the requested page; an
            // open one switches page and is restored from minimized. It is activated in both
            // cases.
            if (settings == null || settings.IsDisposed)
            {
                settings = new SettingsForm(page);
                settings.Show();
            }
            else
            {
                settings.ShowPage(page);
                if (settings.WindowState == FormWindowState.Minimized) settings.WindowState = FormWindowState.Normal;
            }
            settings.Activate();
        }

        public static void Quit()
        {
            // Saves synchronously first, so a change still waiting on the SaveSoon timer is
            // written. The keyboard hook and hotkeys are then released, and the tray icon is
            // hidden before exit.
            SaveNow();
            if (watcher != null) watcher.Stop();
            if (msg != null) msg.UnregisterAll();
            if (tray != null) tray.Visible = false;
            Application.Exit();
        }

        // ------------------------------------------------------------ trạng thái

        /// <summary>Saves the settings 400 ms after the last change, so a slider drag writes once.</summary>
        public static void SaveSoon()
        {
            // The double-tap interval takes effect right away, without waiting for the delayed
            // save.
            if (watcher != null) watcher.IntervalMs = Cfg.DoubleTapMs;
            lock (saveGate)
            {
                // One-shot timer (period Infinite); each call pushes the due time back. Example:
                // changes at 0, 150 and 300 ms produce one save at about 700 ms.
                if (saveTimer == null) saveTimer = new System.Threading.Timer(_ => SaveNow(), null, 400, System.Threading.Timeout.Infinite);
                else saveTimer.Change(400, System.Threading.Timeout.Infinite);
            }
        }

        public static void SaveNow()
        {
            lock (saveGate)
            {
                // A failed save is only logged; callers are not told.
                try { Cfg.Save(); }
                catch (Exception ex) { Log.Write("Không lưu được cài đặt: " + ex.Message); }
            }
        }

        public static void SetPaused(bool p)
        {
            // Repeated calls with the same value do nothing, so StateChanged fires only on a real
            // change.
            if (Paused == p) return;
            Paused = p;
            BuildTrayMenu();
            if (StateChanged != null) StateChanged();
        }

        public static void SetUiLanguage(string code)
        {
            // Cfg stores the code as L.Norm returns it; the save is scheduled before the UI
            // language switches.
            Cfg.UiLanguage = L.Norm(code);
            SaveSoon();
            L.Set(code);
        }

        // ------------------------------------------------------------ phím tắt

        /// <summary>Message ids for RegisterHotKey: pairs keep their index, the others 100 - key.</summary>
        public static int HotkeyId(int key) { return key >= 0 ? key : 100 - key; }

        /// <summary>Registers every enabled combination; double taps and Ctrl+Alt go through the keyboard hook.</summary>
        public static void ApplyHotkeys()
        {
            // Cleared first, so a key that is no longer registered also loses its old error.
            HotkeyErrors.Clear();
            if (msg == null) return;
            msg.UnregisterAll();
            // While suspended, everything is left unregistered so keystrokes reach the recording
            // box.
            if (suspended) return;
            for (int i = 0; i < Cfg.Pairs.Count; i++)
                if (Cfg.Pairs[i].Enabled) Register(i, Cfg.Pairs[i].Hotkey);
            if (Cfg.RegionEnabled) Register(-1, Cfg.RegionHotkey);
            if (Cfg.ReadEnabled) Register(-3, Cfg.ReadHotkey);
            if (Cfg.FixEnabled) Register(-4, Cfg.FixHotkey);
        }

        static void Register(int key, string text)
        {
            Hotkey hk = Hotkey.Parse(text);
            // Unparsable text, double taps and Ctrl+Alt chords are not registered with Windows;
            // the hook handles taps and chords through Fire.
            if (hk == null || hk.IsDouble || hk.IsChord) return;
            // A false return means the combination could not be registered, for example because
            // another app holds it. The error is stored under the same key numbering as Run uses.
            if (!msg.Register(HotkeyId(key), hk))
                HotkeyErrors[key] = L.F("Phím {0} đang bị ứng dụng khác dùng, chọn phím khác.", hk.Display());
        }

        /// <summary>While a hotkey box records, no hotkey is registered, so the keys reach the box.</summary>
        public static void SuspendHotkeys(bool on)
        {
            suspended = on;
            ApplyHotkeys();
        }

        /// <summary>What else already uses hk, or null. idx is the key being set (-2: a new pair).</summary>
        public static string HotkeyConflict(Hotkey hk, int idx)
        {
            // Pairs are checked before the region, read and fix keys, so a clash with a pair is
            // reported first. idx -2 matches none of the skips, so a new pair is checked against
            // every key. SameAs is false for stored text that does not parse.
            if (hk == null) return null;
            for (int i = 0; i < Cfg.Pairs.Count; i++)
                if (i != idx && hk.SameAs(Hotkey.Parse(Cfg.Pairs[i].Hotkey)))
                    return L.F("cặp phím {0} ({1})", i + 1, Langs.Name(Cfg.Pairs[i].Partner));
            if (idx != -1 && hk.SameAs(Hotkey.Parse(Cfg.RegionHotkey))) return L.T("dịch vùng màn hình");
            if (idx != -3 && hk.SameAs(Hotkey.Parse(Cfg.ReadHotkey))) return L.T("dịch & hiện hộp dịch");
            if (idx != -4 && hk.SameAs(Hotkey.Parse(Cfg.FixHotkey))) return L.T("sửa chính tả & ngữ pháp");
            return null;
        }

        // ------------------------------------------------------------ key & model

        /// <summary>The recommended models first, then the user's order, then what the key check found.</summary>
        public static List<string> ModelOptions()
        {
            List<string> all = new List<string>();
            // Duplicates keep their first position. Example: defaults {a, b}, Cfg {b, c}, known
            // {c, d} give a, b, c, d.
            foreach (IEnumerable<string> src in new IEnumerable<string>[] { Defaults.Models, Cfg.Models, KnownModels })
                foreach (string m in src) if (!all.Contains(m)) all.Add(m);
            return all;
        }

        // ------------------------------------------------------------ hệ thống

        public static bool OpenUrl(string url)
        {
            // UseShellExecute lets a URL or mailto open in its default handler rather than being
            // started as a program. A false return lets SendFeedback fall back.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); return true; }
            catch (Exception ex) { Log.Write("Không mở được " + url + ": " + ex.Message); return false; }
        }

        public static void SendFeedback()
        {
            // Without a mail handler, the contact address goes to the clipboard and a toast
            // explains what to do.
            if (OpenUrl(Donate.FeedbackMailto())) return;
            Clip.SetText(Donate.ContactEmail);
            Toast.Pop(L.F("Máy chưa có ứng dụng email. Đã sao chép địa chỉ {0}, dán vào Gmail để gửi nhé", Donate.ContactEmail), ToastKind.Info, 5000);
        }

        public static bool IsStartup()
        {
            // GetValue returns null when the value is absent; any exception also counts as not
            // starting with Windows.
            try { return Microsoft.Win32.Registry.GetValue(RunKey, Brand.Name, null) != null; }
            catch { return false; }
        }

        public static void SetStartup(bool on)
        {
            try
            {
                // CreateSubKey opens the key, creating it if needed. The path is quoted so spaces
                // survive, and DeleteValue with false does not throw when the value is missing.
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (on) k.SetValue(Brand.Name, "\"" + Application.ExecutablePath + "\"");
                    else k.DeleteValue(Brand.Name, false);
                }
            }
            catch (Exception ex) { Toast.Pop(L.T("Không đổi được cài đặt khởi động: ") + ex.Message, ToastKind.Error, 4000); }
        }

        // ------------------------------------------------------------ dịch

        /// <summary>
        /// A request with the current settings. withFallback: text already in the forced language
        /// goes to the other side of the pair instead.
        /// </summary>
        public static TranslateRequest MakeRequest(string mine, string partner, string force, bool withFallback, string text, byte[] png, bool intoPartner = false)
        {
            // A fallback exists only with withFallback and a forced target. Example with mine vi,
            // partner en: force vi gives fallback en; force ja gives fallback vi.
            string fallback = withFallback && force != null ? (Langs.Same(force, mine) ? partner : mine) : null;
            return new TranslateRequest
            {
                ApiKey = Cfg.ApiKey,
                Models = new List<string>(Cfg.Models),
                SystemPrompt = Prompts.Build(Cfg, mine, partner, force, fallback, png != null, Glossary.Items, intoPartner),
                Png = png,
                Text = text ?? "",
                IntoPartner = intoPartner,
                Partner = partner ?? "",
                ForceTarget = force ?? "",
                MyLanguage = mine ?? "",
                FallbackTarget = fallback ?? ""
            };
        }

        /// <summary>Records how a result was asked for; a target Gemini left out follows the prompt's rule.</summary>
        public static void FixDirection(TranslateResult r, string mine, string partner, string force, bool into)
        {
            r.Mine = mine ?? "";
            r.Partner = partner ?? "";
            r.Forced = force ?? "";
            r.AutoInto = r.IntoPartner = into;
            // Gemini's target is kept when present. Otherwise the forced target wins; then in
            // "into" mode, source equal to the partner goes to mine and anything else to the
            // partner; otherwise AutoTarget decides. Example: mine vi, partner en, source en, into
            // true gives vi.
            if (r.Target == "")
                r.Target = force ?? (into ? (Langs.Same(r.Source, partner) ? mine : partner) : AutoTarget(r.Source, mine, partner));
        }

        /// <summary>The two-way rule: my language goes to the partner, anything else comes to me.</summary>
        public static string AutoTarget(string source, string mine, string partner)
        {
            // Example with mine vi, partner en: source vi goes to en, and source ja or en goes to
            // vi.
            return Langs.Same(source, mine) ? partner : mine;
        }

        /// <summary>The user's own outgoing text: translated into the partner's language, or rewritten in it.</summary>
        public static bool IsMine(TranslateResult r, string partner)
        {
            // A rewrite always counts. A translation counts only when it goes into the partner's
            // language from a different language.
            return r.Rewrite || (Langs.Same(r.Target, partner) && !Langs.Same(r.Source, partner));
        }

        /// <summary>The selection's leading and trailing whitespace around the trimmed translation.</summary>
        public static string KeepOuterWhitespace(string original, string translation)
        {
            string o = original ?? "", t = (translation ?? "").Trim();
            // Example: original "  hi \n" gives lead "  " (6 − 4 characters) and trail " \n", so
            // translation "xin chào " becomes "  xin chào \n". An all-whitespace original becomes
            // the lead, with an empty trail.
            string lead = o.Substring(0, o.Length - o.TrimStart().Length);
            string trail = o.TrimStart().Substring(o.Trim().Length);
            return lead + t + trail;
        }

        public static void AddHistory(TranslateResult r)
        {
            // Only these result fields go into history.
            History.Add(new HistoryItem { Src = r.Source, Dst = r.Target, Original = r.Original, Translation = r.Translation, Image = r.Image, Fix = r.Fix });
        }

        /// <summary>
        /// Pastes text into the chat window h with Ctrl+V; the text stays on the clipboard, unless
        /// restore puts the user's clipboard back after the paste.
        /// </summary>
        public static async void PasteInto(IntPtr h, string text, string okMessage = null, ClipBackup restore = null)
        {
            // The text goes on the clipboard before any check, so every early return below still
            // leaves it there to paste by hand.
            Clip.SetText(text);
            if (h == IntPtr.Zero || !Native.IsWindow(h))
            {
                Toast.Pop(L.T("Bản dịch đã nằm trong clipboard, Ctrl+V để dán"), ToastKind.Info, 3000);
                return;
            }
            // After focusing h, the paste waits up to 1.5 s for held modifier keys to be released,
            // so the sent Ctrl+V is not combined with them. Focus is then checked again, in case
            // the user switched windows.
            Native.SetForegroundWindow(h);
            await Win.WaitModifiersReleased(1500);
            if (Native.GetForegroundWindow() != h)
            {
                Toast.Pop(L.T("Đã đổi cửa sổ — bản dịch nằm trong clipboard, Ctrl+V để dán"), ToastKind.Info, 4000);
                return;
            }
            Native.SendCtrl('v');
            Toast.Pop(okMessage ?? L.T("Đã dán vào ô chat (nếu chưa thấy, bấm vào ô chat rồi Ctrl+V)"), ToastKind.Ok, 2500);
            // Only callers that pass a backup get their clipboard back; Replace passes one when
            // RestoreClipboard is on.
            if (restore == null) return;
            // The target app reads the clipboard when it handles Ctrl+V, so the old content waits a moment.
            await System.Threading.Tasks.Task.Delay(400);
            restore.Restore();
        }

        public static TranslatePopup ShowPopup(TranslateResult r, IntPtr chat, bool viewOnly, Point near, string replaceText = null)
        {
            // The popup is returned so callers can set SelectedText or RememberTarget after it is
            // shown.
            TranslatePopup p = new TranslatePopup(r, chat, viewOnly, replaceText);
            p.ShowNear(near);
            return p;
        }
    }
}
