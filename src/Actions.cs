using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Fenlator
{
    // Cac hanh dong cua phim tat: dich theo cap, dich & hien hop dich, sua chinh ta, dich vung man hinh.
    internal static partial class App
    {
        /// <summary>What a hotkey grabbed: the text, where it came from and whether it may be replaced.</summary>
        internal class Grab
        {
            public IntPtr Window;
            public string Process = "", Text = "";
            public bool Selected, Editable;
            public ProbeResult Probe;
            public ClipBackup Backup;
        }

        /// <summary>Routes the keyboard hook and WM_HOTKEY to the actions.</summary>
        static void Route()
        {
            watcher.OnDoubleTap = key => Fire(hk => hk.IsDouble && hk.Key == key);
            watcher.OnChord = () => Fire(hk => hk.IsChord);
            watcher.OnEscape = CloseOverlays;
            msg.OnHotkey = id => Run(id < 100 ? id : 100 - id);
        }

        /// <summary>Runs the first enabled key (pairs, then read, fix, region) that match accepts.</summary>
        static void Fire(Func<Hotkey, bool> match)
        {
            if (suspended) return;
            for (int i = 0; i < Cfg.Pairs.Count; i++)
                if (Cfg.Pairs[i].Enabled && Matches(Cfg.Pairs[i].Hotkey, match)) { Run(i); return; }
            if (Cfg.ReadEnabled && Matches(Cfg.ReadHotkey, match)) Run(-3);
            else if (Cfg.FixEnabled && Matches(Cfg.FixHotkey, match)) Run(-4);
            else if (Cfg.RegionEnabled && Matches(Cfg.RegionHotkey, match)) Run(-1);
        }

        static bool Matches(string text, Func<Hotkey, bool> match)
        {
            Hotkey hk = Hotkey.Parse(text);
            return hk != null && match(hk);
        }

        /// <summary>key: a pair index, -1 region, -3 read, -4 fix.</summary>
        public static void Run(int key)
        {
            if (key >= 0) { if (key < Cfg.Pairs.Count) TranslatePair(key); }
            else if (key == -3) ReadSelection();
            else if (key == -4) FixSelection();
            else if (key == -1) TranslateRegion();
        }

        public static void CloseOverlays()
        {
            if (TranslatePopup.Current != null && !TranslatePopup.Current.IsDisposed) TranslatePopup.Current.Close();
            if (RegionSelector.IsOpen) RegionSelector.Current.Cancel();
        }

        /// <summary>
        /// Paused, our own window, or an app outside Cfg.Apps (when AllApps is off): nothing happens.
        /// Without an API key the toast says where to enter one.
        /// </summary>
        static bool Ready(IntPtr fg, string process)
        {
            if (Paused || Win.IsOwn(fg)) return false;
            bool allowed = Cfg.AllApps;
            foreach (string a in Cfg.Apps) allowed |= AppNames.Matches(a, process);
            if (allowed && Cfg.ApiKey == "") Toast.Pop(L.T("Chưa có API key Gemini – mở Cài đặt để nhập"), ToastKind.Error, 4000);
            return allowed && Cfg.ApiKey != "";
        }

        /// <summary>
        /// Copies the selection with Ctrl+C while the focus probe runs. Nothing selected: what was
        /// just copied (ClipboardFallback), else the "nothing selected" toast and null.
        /// </summary>
        static async Task<Grab> GrabSelection()
        {
            Grab g = new Grab { Window = Native.GetForegroundWindow() };
            g.Process = Win.ProcessNameOf(g.Window);
            if (!Ready(g.Window, g.Process)) return null;
            Task<ProbeResult> probe = FocusProbe.Start();
            g.Backup = ClipBackup.Save();
            try { Clipboard.Clear(); } catch { }
            await Win.WaitModifiersReleased(800);
            Native.SendCtrl('c');
            for (int i = 0; i < 24 && g.Text == ""; i++)
            {
                await Task.Delay(25);
                try { if (Clipboard.ContainsText()) g.Text = Clipboard.GetText(); } catch { }
            }
            g.Selected = g.Text.Trim() != "";
            if (!g.Selected) g.Text = Cfg.ClipboardFallback ? g.Backup.Text ?? "" : "";
            g.Probe = await FocusProbe.Wait(probe, 700);
            // Text that came from the clipboard has no selection to replace.
            g.Editable = g.Selected && (g.Probe.Where == Editability.Editable
                || (g.Probe.Where == Editability.Unknown && AppNames.IsChatApp(g.Process)));
            if (!g.Selected || Cfg.RestoreClipboard) g.Backup.Restore();
            FocusProbe.Warm();
            if (g.Text.Trim() == "")
            {
                FocusProbe.Remember(g.Process, g.Probe, "nothing selected");
                Toast.Pop(L.T("Chưa bôi đen đoạn nào"), ToastKind.Info, 2500);
                return null;
            }
            return g;
        }

        /// <summary>Gemini off the UI thread; after 8 s the "still waiting" toast.</summary>
        static async Task<TranslateResult> Ask(TranslateRequest req)
        {
            Task<TranslateResult> t = Task.Run(() => Gemini.Translate(req));
            if (await Task.WhenAny(t, Task.Delay(8000)) != t)
                Toast.Pop(L.T("Google đang phản hồi chậm, vẫn đang chờ… (tối đa 45 giây)"), ToastKind.Info, 40000);
            return await t;
        }

        static void Replace(Grab g, string text, string okMessage, string decision)
        {
            FocusProbe.Remember(g.Process, g.Probe, decision);
            PasteInto(g.Window, KeepOuterWhitespace(g.Text, text), okMessage, Cfg.RestoreClipboard ? g.Backup : null);
        }

        static TranslatePopup Popup(Grab g, TranslateResult r, bool viewOnly, string decision)
        {
            FocusProbe.Remember(g.Process, g.Probe, decision);
            Toast.Hide();
            TranslatePopup p = ShowPopup(r, g.Window, viewOnly, Cursor.Position, g.Selected ? KeepOuterWhitespace(g.Text, r.Translation) : null);
            p.SelectedText = g.Text;
            return p;
        }

        /// <summary>
        /// A pair key: own text in an editable field is replaced by its translation into the partner's
        /// language (rewritten when it already is in that language); anything else opens the popup.
        /// </summary>
        static async void TranslatePair(int idx)
        {
            Grab g = await GrabSelection();
            if (g == null) return;
            string partner = Cfg.Pairs[idx].Partner, mine = Cfg.MineFor(partner);
            Toast.Pop(L.F("Đang dịch ({0} ⇄ {1})…", Langs.ShortName(mine), Langs.ShortName(partner)), ToastKind.Info, 45000);
            try
            {
                TranslateResult r = await Ask(MakeRequest(mine, partner, null, false, g.Text, null, true));
                FixDirection(r, mine, partner, null, true);
                bool replace = g.Editable && Cfg.OwnTextMode == "replace";
                if (g.Editable && Langs.Same(r.Source, partner))
                {
                    Toast.Pop(L.T("Đang viết lại…"), ToastKind.Info, 45000);
                    TranslateRequest req = MakeRequest(mine, partner, partner, false, g.Text, null);
                    req.SystemPrompt = Prompts.BuildRewrite(Cfg, partner);
                    r = await Ask(req);
                    FixDirection(r, mine, partner, partner, false);
                    r.Rewrite = true;
                    AddHistory(r);
                    if (replace) Replace(g, r.Translation, L.F("Đã viết lại bằng {0} (Ctrl+Z để lấy lại câu cũ)", Langs.Name(partner)), "rewrite");
                    else Popup(g, r, false, "rewrite popup");
                    return;
                }
                AddHistory(r);
                if (replace) Replace(g, r.Translation, L.F("Đã dịch → {0}", Langs.Name(r.Target)), "replace");
                else Popup(g, r, false, g.Editable ? "own text popup" : "popup");
            }
            catch (Exception ex) { Toast.Pop(ex.Message, ToastKind.Error, 5000); }
        }

        /// <summary>The read key: popup only, into the read language; text already in it goes to the first pair's language.</summary>
        static async void ReadSelection()
        {
            Grab g = await GrabSelection();
            if (g == null) return;
            string partner = Cfg.FirstEnabledPair().Partner, mine = Cfg.MineFor(partner), target = Cfg.ReadLanguage;
            Toast.Pop(L.T("Đang dịch…"), ToastKind.Info, 45000);
            try
            {
                TranslateResult r = await Ask(MakeRequest(mine, partner, target, true, g.Text, null));
                FixDirection(r, mine, partner, target, false);
                AddHistory(r);
                Popup(g, r, true, "read popup").RememberTarget = true;
            }
            catch (Exception ex) { Toast.Pop(ex.Message, ToastKind.Error, 5000); }
        }

        /// <summary>The fix key: proofreads in the same language; replaced in an editable field, else the popup.</summary>
        static async void FixSelection()
        {
            Grab g = await GrabSelection();
            if (g == null) return;
            string partner = Cfg.FirstEnabledPair().Partner, mine = Cfg.MineFor(partner);
            Toast.Pop(L.T("Đang sửa chính tả & ngữ pháp…"), ToastKind.Info, 45000);
            try
            {
                TranslateRequest req = MakeRequest(mine, partner, null, false, g.Text, null);
                req.SystemPrompt = Prompts.BuildFix(Cfg);
                req.Fix = true;
                TranslateResult r = await Ask(req);
                FixDirection(r, mine, partner, null, false);
                r.Fix = true;
                if (r.Translation.Trim() == g.Text.Trim())
                {
                    FocusProbe.Remember(g.Process, g.Probe, "fix unchanged");
                    Toast.Pop(L.T("Câu đã đúng chính tả & ngữ pháp, không cần sửa"), ToastKind.Ok, 2500);
                    return;
                }
                AddHistory(r);
                if (g.Editable) Replace(g, r.Translation, L.T("Đã sửa chính tả (Ctrl+Z để lấy lại câu cũ)"), "fix replace");
                else Popup(g, r, false, "fix popup");
            }
            catch (Exception ex) { Toast.Pop(ex.Message, ToastKind.Error, 5000); }
        }

        /// <summary>The region key: drag a box on screen; its picture is read and translated like the read key.</summary>
        static void TranslateRegion()
        {
            IntPtr fg = Native.GetForegroundWindow();
            if (RegionSelector.IsOpen || !Ready(fg, Win.ProcessNameOf(fg))) return;
            RegionSelector.Begin(async (bmp, rect) =>
            {
                byte[] png;
                using (MemoryStream ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Png); png = ms.ToArray(); }
                bmp.Dispose();
                string partner = Cfg.FirstEnabledPair().Partner, mine = Cfg.MineFor(partner), target = Cfg.ReadLanguage;
                Toast.Pop(L.T("Đang đọc chữ và dịch…"), ToastKind.Info, 75000);
                try
                {
                    TranslateResult r = await Ask(MakeRequest(mine, partner, target, true, "", png));
                    FixDirection(r, mine, partner, target, false);
                    AddHistory(r);
                    Toast.Hide();
                    ShowPopup(r, fg, false, new Point(rect.Left, rect.Bottom)).RememberTarget = true;
                }
                catch (Exception ex) { Toast.Pop(ex.Message, ToastKind.Error, 5000); }
            });
        }
    }
}
