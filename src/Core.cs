/*
 * Decides whether the focused UI element accepts typed text, using UI Automation on a background
 * task, and logs each decision; the file also holds plain data types for translation requests,
 * results, errors and key checks. Start runs Probe off the calling thread and times it, and Wait
 * races that task against a timeout so a slow app yields a fallback result instead of blocking.
 * Probe calls ProbeOnce, and if a Chromium window answered Unknown it wakes that window's
 * accessibility through WakeChromium and probes again. Warm does the same wake-up ahead of time,
 * and the woken set stops a window handle from being woken twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace Fenlator {
    static class FocusProbe {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, System.Text.StringBuilder sb, int n);
        [DllImport("oleacc.dll")] static extern int AccessibleObjectFromWindow(IntPtr hwnd, uint id, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out object ppv);
        [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, EnumChildProc cb, IntPtr l);

        delegate bool EnumChildProc(IntPtr h, IntPtr l);

        static string ClassOf(IntPtr h) { var sb = new System.Text.StringBuilder(128); GetClassName(h, sb, 128); return sb.ToString(); }

        /// <summary>
        /// Top-level handles already passed to WakeChromium; entries are never removed, so a handle
        /// stays skipped for the life of the process, even if Windows reuses it for another window.
        /// </summary>
        static readonly HashSet<IntPtr> woken = new HashSet<IntPtr>();
        /// <summary>
        /// Serializes Remember's read, trim and rewrite of probe.log so concurrent calls in this
        /// process don't drop each other's lines.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// Makes repeated Warm calls return at once while a warm-up runs; the finally clears it, so
        /// a failed warm-up does not block later ones.
        /// </summary>
        static bool warming;
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();

        // vừa khi chữ được thả: làm hai việc MIỄN PHÍ để lần sau đã có sẵn.
        // Lần đầu: đoán trước và tự bật trợ năng → lần sau đi tắt, không cần thử lại.
        public static void Warm() {
            if (warming) return;
            warming = true;
            Task.Run(() => {
                try {
                    WakeChromium(GetForegroundWindow());
                    var el = AutomationElement.FocusedElement;
                    if (el != null) { object p; el.TryGetCurrentPattern(ValuePattern.Pattern, out p); }
                } catch { }
                finally { warming = false; }
            });
        }

        // chạy probe ở luồng nền, KHÔNG cho luồng chính chờ
        public static Task<ProbeResult> Start() {
            // TickCount is in milliseconds, so Ms covers all of Probe, including the 450 ms pause
            // when the retry path runs; the figure is also appended to Detail.
            return Task.Run(() => { var start = Environment.TickCount; var r = Probe(); r.Ms = Environment.TickCount - start; r.Detail += " probe=" + r.Ms + "ms"; return r; });
        }

        // chờ tối đa ms; quá giờ coi như "không biết"
        public static async Task<ProbeResult> Wait(Task<ProbeResult> t, int ms) {
            var done = await Task.WhenAny(t, Task.Delay(ms));
            // If the delay finishes first, the probe keeps running and its result is dropped; a
            // faulted task or null result also gets the fallback, whose Where keeps ProbeResult's
            // default.
            if (done == t && !t.IsFaulted && t.Result != null) return t.Result;
            return new ProbeResult { Detail = "app chưa trả lời kịp (hết giờ chờ)" };
        }

        public static bool WakeChromium(IntPtr top) {
            // A zero handle or any other window class returns false without touching the woken
            // set.
            if (top == IntPtr.Zero || ClassOf(top) != "Chrome_WidgetWin_1") return false;
            // The handle is recorded before enumeration, so a wake that finds nothing is not
            // retried, and Probe then skips its second pass.
            lock (woken) { if (woken.Contains(top)) return false; woken.Add(top); }
            bool any = false;
            // Returning true keeps enumeration going over every child; any becomes true if at
            // least one render widget returned an object, which is released at once because only
            // the request is wanted.
            var enumProc = new EnumChildProc((h, l) => {
                if (ClassOf(h) == "Chrome_RenderWidgetHostHWND") {
                    try {
                        var iid = new Guid("618736E0-3C3D-11CF-810C-00AA00389B71"); // IAccessible
                        object acc;
                        if (AccessibleObjectFromWindow(h, 0xFFFFFFFCu, ref iid, out acc) == 0 && acc != null) {
                            any = true;
                            Marshal.ReleaseComObject(acc);
                        }
                    } catch { }
                }
                return true;
            });
            try { EnumChildWindows(top, enumProc, IntPtr.Zero); } catch { }
            // Keeps the delegate reachable until EnumChildWindows returns, since native code holds
            // only a function pointer to it.
            GC.KeepAlive(enumProc);
            return any;
        }

        static ProbeResult Probe() {
            var r = ProbeOnce();
            // Retries only when the first pass is Unknown, the focused element's class is
            // Chrome_WidgetWin_1, and this call actually woke the window.
            if (r.Where == Editability.Unknown && r.Detail.Contains("cls=Chrome_WidgetWin_1") && WakeChromium(GetForegroundWindow())) {
                // Gives the browser time to build its accessibility tree before the second read.
                Thread.Sleep(450);
                var r2 = ProbeOnce();
                r2.Detail += " (đã bật trợ năng)";
                return r2;
            }
            return r;
        }

        static ProbeResult ProbeOnce() {
            var r = new ProbeResult();
            try {
                var el = AutomationElement.FocusedElement;
                if (el == null) { r.Detail = "không có focus"; return r; }
                var info = el.Current;
                string fw = info.FrameworkId ?? "";
                var ctype = info.ControlType;
                // Web content is recognized only by this framework id; the later Document and
                // no-text rules apply just to it.
                bool webIsh = fw == "Chrome";

                object vp;
                bool hasValue = el.TryGetCurrentPattern(ValuePattern.Pattern, out vp);
                bool roV = hasValue && ((ValuePattern)vp).Current.IsReadOnly;
                bool hasText = false; try { hasText = (bool)el.GetCurrentPropertyValue(AutomationElement.IsTextPatternAvailableProperty); } catch { }

                r.Detail = ((ctype != null) ? ctype.ProgrammaticName.Replace("ControlType.", "") : "?")
                    + " fw=" + fw + " cls=" + info.ClassName
                    + " value=" + (hasValue ? (roV ? "ro" : "rw") : "-")
                    + " text=" + (hasText ? "y" : "n")
                    + " focusable=" + (info.IsKeyboardFocusable ? "y" : "n");

                // Checks run in a fixed order and the first match wins, e.g. a writable value
                // pattern gives Editable before control type is looked at.
                if (hasValue) { r.Where = roV ? Editability.ReadOnly : Editability.Editable; return r; }
                // A Chrome Document without a value pattern is treated as a read-only page.
                if (webIsh && ctype == ControlType.Document) { r.Where = Editability.ReadOnly; return r; }

                if (hasText) {
                    var ro = SelectionReadOnly(el);
                    r.Detail += " sel_ro=" + (ro == null ? "?" : ro.ToString());
                    // A null from SelectionReadOnly shows as sel_ro=? and falls through to the
                    // control-type rules.
                    if (ro is bool) { r.Where = (bool)ro ? Editability.ReadOnly : Editability.Editable; return r; }
                }

                if (ctype == ControlType.Edit) { r.Where = Editability.Editable; return r; }
                // These control types display content but are counted as not taking typed text.
                if (ctype == ControlType.Text || ctype == ControlType.Hyperlink || ctype == ControlType.ListItem
                    || ctype == ControlType.List || ctype == ControlType.Image || ctype == ControlType.DataItem
                    || ctype == ControlType.TreeItem || ctype == ControlType.Button || ctype == ControlType.MenuItem) { r.Where = Editability.ReadOnly; return r; }
                if (webIsh && !hasText) { r.Where = Editability.ReadOnly; return r; }
                // Nothing matched, so Where keeps its default and only Detail explains the
                // element.
                return r;
            } catch (Exception ex) { r.Detail = "lỗi: " + ex.Message; return r; }
        }

        /// <summary>
        /// Returns a boxed bool or null: the first selection range's IsReadOnly, else the whole
        /// document's; non-bool values, such as a mixed range, fall through, and any exception
        /// yields null.
        /// </summary>
        static object SelectionReadOnly(AutomationElement el) {
            try {
                var tp = (TextPattern)el.GetCurrentPattern(TextPattern.Pattern);
                var sel = tp.GetSelection();
                if (sel != null && sel.Length > 0) {
                    var v = sel[0].GetAttributeValue(TextPattern.IsReadOnlyAttribute);
                    if (v is bool) return v;
                }
                var v2 = tp.DocumentRange.GetAttributeValue(TextPattern.IsReadOnlyAttribute);
                if (v2 is bool) return v2;
            } catch { }
            return null;
        }

        public static void Remember(string process, ProbeResult r, string decision) {
            try {
                lock (gate) {
                    string p = Path.Combine(Paths.DataDir, "probe.log");
                    var log = new List<string>();
                    if (File.Exists(p)) log.AddRange(File.ReadAllLines(p, Encoding.UTF8));
                    // Each line holds time, process, Where, decision and Detail, so the log shows
                    // what was seen and what was chosen.
                    log.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  v2.9  " + process + "  " + r.Where + "  " + decision + "  | " + r.Detail);
                    // Keeps only the newest 200 lines; the file is rewritten whole each time, as
                    // UTF-8 without a BOM.
                    if (log.Count > 200) log.RemoveRange(0, log.Count - 200);
                    File.WriteAllLines(p, log.ToArray(), new UTF8Encoding(false));
                }
            } catch { }
        }
    }

    class GeminiException : Exception {
        public int Status;
        public string Body;
        /// <summary>
        /// Keeps the status code and response body next to the message for callers that catch it.
        /// </summary>
        public GeminiException(int status, string message, string body) : base(message) {
            Status = status;
            Body = body;
        }
    }
    class TranslateRequest {
        public string ApiKey = "";
        public List<string> Models = new List<string>(); // danh sách ưu tiên để test
        public string SystemPrompt = "";
        public byte[] Png;
        public string Text = "";
        public bool Fix, IntoPartner;
        public string Partner = "", ForceTarget = "", MyLanguage = "", FallbackTarget = "";
        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares the Models list and Png array with the
        /// original.
        /// </summary>
        public object MemberwiseCloneCopy() { return this.MemberwiseClone(); }
    }
    class TranslateResult {
        public long Ms;
        public bool Image, Fix, Rewrite, IntoPartner, AutoInto, LangMismatch, Flawed;
        public string Source = "", Target = "", Original = "", Translation = "", Model = "";
        public string Forced = "", Partner = "", Mine = "";
    }
    // Kết quả kiểm tra key: có kết nối được không và những model dùng được
    class KeyCheckResult {
        public bool Ok;
        public string Message = "";
        public List<string> Models = new List<string>();
    }
}
