/*
 * Holds all user configuration and converts it to and from a JSON dictionary. Load reads
 * settings.json through FromDict, which checks every field and falls back to a default for
 * anything unknown or out of range. If the file is missing or unreadable, Migrate builds settings
 * from an older config.json and they are saved at once. The user's own language is one
 * machine-wide value kept in ReadLanguage and exposed as MyLanguage, while each pair holds only a
 * hotkey, an enabled flag and the partner language; MineFor combines them per pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Fenlator {
    // Cau hinh cua cac cap dich va cac tuy chon.
    //
    // Mot cap dich gom phim tat va ngon ngu cua DOI TAC. Ngon ngu cua MINH
    // (MyLanguage) la mot gia tri duy nhat cho ca may, dung chung cho moi cap.
    internal class Settings {
        public string ApiKey = "";
        /// <summary>
        /// A copy of Defaults.Models, so changing this list leaves the shared defaults alone.
        /// </summary>
        public List<string> Models = new List<string>(Defaults.Models);
        /// <summary>
        /// Sentinel for PopupX and PopupY when no position is stored; FromDict uses it as the
        /// default for both.
        /// </summary>
        public const int NoPos = -100000;
        /// <summary>
        /// PopupW, PopupTransH and PopupFont are 0 when FromDict finds no usable value: width is
        /// clamped to 0..4000, height to 0..3000, and font must fall in 9..30.
        /// </summary>
        public int PopupW;
        public int PopupTransH;
        public float PopupFont;
        public List<Pair> Pairs = new List<Pair>();
        public string ReadLanguage = "vi";
        public bool RegionEnabled = true;
        public string RegionHotkey = "Ctrl+Alt+S";
        /// <summary>
        /// Clamped to 150..1000 whenever it is read from a file.
        /// </summary>
        public int DoubleTapMs = 400;
        public string IncomingMode = "popup";
        public string OwnTextMode = "replace";
        public bool ReadEnabled = true;
        public string ReadHotkey = "Ctrl+Alt";
        public string PopupPlacement = "last";
        public int PopupX = NoPos;
        public int PopupY = NoPos;
        public bool FixEnabled = true;
        public string FixHotkey = "Ctrl+~";
        public string FixMode = "fix";
        public bool ClipboardFallback = true;
        public bool RestoreClipboard = true;
        public string Tone = "natural";
        public string Addressing = "auto";
        public string ChineseVariant = "simplified";
        public bool KeepFormat = true;
        public string ExtraInstructions = "";
        public string Theme = "light";
        public string UiLanguage = "en";
        public bool AllApps = true;
        public List<string> Apps = new List<string>(Defaults.Apps);
    
        // Ngon ngu cua toi: la con so duy nhat 1 MAY TINH (khong phai moi
        // lan dich). Luu trong ReadLanguage; rong thi la Tieng Viet.
        public string MyLanguage {
            get {
                return ReadLanguage != "" ? ReadLanguage : "vi";
            }
            set {
                // Never stores an empty value: null or empty becomes "vi" and anything else is
                // normalized by Langs.Norm.
                ReadLanguage = string.IsNullOrEmpty(value) ? "vi" : Langs.Norm(value);
            }
        }
    
        // Ngon ngu "toi" khi dich voi mot doi tac cu the. Neu doi tac trung
        // ngon ngu cua toi thi doi sang Tieng Anh (hoac Tieng Viet neu doi
        // tac la Tieng Anh).
        public string MineFor(string partner) {
            string me = MyLanguage;
            // Examples: MyLanguage "vi" with partner "vi" gives "en"; MyLanguage "en" with partner
            // "en" gives "vi"; MyLanguage "vi" with partner "zh" gives "vi"; a null or empty
            // partner returns MyLanguage.
            if (!string.IsNullOrEmpty(partner) && Langs.Same(me, partner)) {
                return Langs.Same(partner, "en") ? "vi" : "en";
            }
            return me;
        }
    
        // Cau hinh mac dinh: 2 cap phim dich
        public static Settings CreateDefault() {
            var s = new Settings();
            s.Pairs.Add(new Pair(true, "Ctrl x2", "en"));
            s.Pairs.Add(new Pair(true, "Shift x2", "zh"));
            return s;
        }

        public static Settings Load() {
            string path = Paths.SettingsFile;
            if (File.Exists(path)) {
                try {
                    var raw = Json.Parse(File.ReadAllText(path, Encoding.UTF8));
                    var d = Json.Obj(raw);
                    // A file that parses but is not a JSON object falls through to Migrate without
                    // a backup copy.
                    if (d != null) return FromDict(d);
                } catch (Exception ex) {
                    Log.Write("settings.json bị lỗi, tạo lại: " + ex.Message);
                    // The unreadable file is copied to .bak before Migrate and Save overwrite it.
                    try { File.Copy(path, path + ".bak", true); } catch { }
                }
            }
            var migrated = Migrate();
            // Saved immediately so the next start reads settings.json and skips migration; this
            // Save is not wrapped, so a write failure reaches the caller.
            migrated.Save();
            return migrated;
        }

        // Lan dau chay Fenlator: doc config.json cua ban tien nhiem de khong
        // phai nhap lai key. Thu lan luot cac vi tri co the con file do.
        private static Settings Migrate() {
            var s = CreateDefault();
            var candidates = new List<string>();
            // Candidates are tried in this order: the data folder, RealDataDir, OldDataDir, the
            // executable's folder, then its parent.
            candidates.Add(System.IO.Path.Combine(Paths.DataDir, "config.json"));
            candidates.Add(System.IO.Path.Combine(Paths.RealDataDir, "config.json"));
            candidates.Add(System.IO.Path.Combine(Paths.OldDataDir, "config.json"));
            candidates.Add(System.IO.Path.Combine(Paths.ExeDir, "config.json"));
            string parent = System.IO.Path.GetDirectoryName(Paths.ExeDir);
            if (!string.IsNullOrEmpty(parent)) candidates.Add(System.IO.Path.Combine(parent, "config.json"));

            foreach (string p in candidates) {
                try {
                    if (!File.Exists(p)) continue;
                    var d = Json.Obj(Json.Parse(File.ReadAllText(p, Encoding.UTF8)));
                    if (d == null) continue;
                    string key = Json.GetStr(d, "gemini_api_key", "").Trim();
                    if (key == "" && s.ApiKey != "") continue;
                    s.ApiKey = key;
                    var ms = Json.GetStrList(d, "models");
                    if (ms.Count > 0) s.Models = ms;
                    string ctrl = Json.GetStr(d, "ctrl_x2_target", "English");
                    string shift = Json.GetStr(d, "shift_x2_target", "Simplified Chinese");
                    // Either target naming a traditional variant sets ChineseVariant to
                    // traditional; the pairs get only the parsed language code.
                    if (ctrl.ToLowerInvariant().Contains("traditional")
                        || shift.ToLowerInvariant().Contains("traditional"))
                        s.ChineseVariant = "traditional";
                    // Each readable file replaces both pairs: Ctrl x2 is always enabled, and Shift
                    // x2 follows enable_shift_x2, defaulting to on.
                    s.Pairs.Clear();
                    s.Pairs.Add(new Pair(true, "Ctrl x2", Langs.Parse(ctrl, "en")));
                    s.Pairs.Add(new Pair(Json.GetBool(d, "enable_shift_x2", true), "Shift x2", Langs.Parse(shift, "zh")));
                    s.DoubleTapMs = Clamp(Json.GetInt(d, "double_tap_ms", 400), 150, 1000);
                    s.RestoreClipboard = Json.GetBool(d, "restore_clipboard", true);
                    s.ExtraInstructions = Json.GetStr(d, "extra_instructions", "");
                    Log.Write("Đã chuyển cấu hình cũ từ " + p);
                    // The search stops at the first file with a non-empty key; files without one
                    // are still applied and the loop moves on.
                    if (s.ApiKey != "") break;
                } catch (Exception ex) {
                    // A failing candidate is logged and the next one is tried; values already
                    // applied from earlier files stay.
                    Log.Write("Không đọc được " + p + ": " + ex.Message);
                }
            }
            return s;
        }

        private static int Clamp(int v, int lo, int hi) {
            // Example: Clamp(90, 150, 1000) gives 150 and Clamp(2500, 150, 1000) gives 1000.
            return Math.Max(lo, Math.Min(hi, v));
        }

        private static string OneOf(string v, string def, params string[] allowed) {
            // Matching is exact and case-sensitive, so "Dark" for theme falls back to "light".
            foreach (var a in allowed) if (a == v) return v;
            return def;
        }

        public static Settings FromDict(Dictionary<string, object> d) {
            var s = new Settings();
            // The API key is trimmed; models replace the defaults only when the stored list is
            // non-empty.
            s.ApiKey = Json.GetStr(d, "api_key", "").Trim();
            var models = Json.GetStrList(d, "models");
            if (models.Count > 0) s.Models = models;

            // Ngon ngu cua toi doc tu my_language. Config cu luu no trong
            // tung cap dich; khi do lay theo cap dau tien.
            string mine = Langs.Get(Json.GetStr(d, "my_language", "")) != null
                ? Langs.Norm(Json.GetStr(d, "my_language", "")) : "";
            var pairs = Json.GetList(d, "pairs");
            if (pairs != null) {
                foreach (var o in pairs) {
                    var p = Json.Obj(o);
                    if (p == null) continue;
                    string hk = Json.GetStr(p, "hotkey", "");
                    // A hotkey that Hotkey.Parse rejects becomes "Ctrl x2", and an unrecognized
                    // partner becomes "en".
                    if (Hotkey.Parse(hk) == null) hk = "Ctrl x2";
                    string partner = Langs.Get(Json.GetStr(p, "partner", "en")) != null
                        ? Langs.Norm(Json.GetStr(p, "partner", "en")) : "en";
                    string pm = Langs.Get(Json.GetStr(p, "mine", "")) != null
                        ? Langs.Norm(Json.GetStr(p, "mine", "")) : "";
                    // The per-pair "mine" is taken only from the first pair read and only when
                    // my_language gave nothing.
                    if (pm != "" && mine == "" && s.Pairs.Count == 0) mine = pm;
                    s.Pairs.Add(new Pair(Json.GetBool(p, "enabled", true), hk, partner));
                    // At most four pairs are kept; further entries are ignored.
                    if (s.Pairs.Count >= 4) break;
                }
            }
            // An absent or empty pairs list gives the two default pairs.
            if (s.Pairs.Count == 0) s.Pairs = CreateDefault().Pairs;

            // read_language duoc uu tien; khong co thi lay ngon ngu tim
            // duoc o tren, khong co nua thi Tieng Viet.
            {
                string ml = Json.GetStr(d, "read_language", "");
                s.ReadLanguage = ml != "" && Langs.Get(ml) != null
                    ? Langs.Norm(ml) : (mine != "" ? mine : "vi");
            }
    
            s.RegionEnabled = Json.GetBool(d, "region_enabled", true);
            {
                string rk = Json.GetStr(d, "region_hotkey", "Ctrl+Alt+S");
                var rr = Hotkey.Parse(rk);
                // The region hotkey must parse and must not be a double tap, and it is stored as
                // rr.ToString() rather than the raw text.
                s.RegionHotkey = (rr != null && !rr.IsDouble) ? rr.ToString() : "Ctrl+Alt+S";
            }
            s.DoubleTapMs = Clamp(Json.GetInt(d, "double_tap_ms", 400), 150, 1000);
            s.IncomingMode = OneOf(Json.GetStr(d, "incoming_mode", "popup"), "popup", "popup", "replace");
            s.OwnTextMode = OneOf(Json.GetStr(d, "own_text_mode", "replace"), "replace", "replace", "popup");
            s.ReadEnabled = Json.GetBool(d, "read_enabled", true);
            {
                string rk = Json.GetStr(d, "read_hotkey", "Ctrl+Alt");
                var rr = Hotkey.Parse(rk);
                // Unlike the region hotkey, the read and fix hotkeys accept any form Hotkey.Parse
                // accepts, double taps included.
                s.ReadHotkey = rr != null ? rr.ToString() : "Ctrl+Alt";
            }
            s.PopupPlacement = OneOf(Json.GetStr(d, "popup_placement", "last"), "last", "last", "mouse");
            // Popup coordinates are not clamped; NoPos means no saved position.
            s.PopupX = Json.GetInt(d, "popup_x", NoPos);
            s.PopupY = Json.GetInt(d, "popup_y", NoPos);
            s.PopupW = Clamp(Json.GetInt(d, "popup_w", 0), 0, 4000);
            s.PopupTransH = Clamp(Json.GetInt(d, "popup_trans_h", 0), 0, 3000);
            {
                int fx = Json.GetInt(d, "popup_font_x10", 0);
                // Font size is stored times ten as an integer: 125 loads as 12.5, while 80 or 310
                // load as 0.
                s.PopupFont = (fx >= 90 && fx <= 300) ? fx / 10f : 0f;
            }
            s.FixEnabled = Json.GetBool(d, "fix_enabled", true);
            {
                string fk = Json.GetStr(d, "fix_hotkey", "Ctrl+~");
                var fr = Hotkey.Parse(fk);
                s.FixHotkey = fr != null ? fr.ToString() : "Ctrl+~";
            }
            s.FixMode = OneOf(Json.GetStr(d, "fix_mode", "fix"), "fix", "fix", "polish");
            s.ClipboardFallback = Json.GetBool(d, "clipboard_fallback", true);
            s.RestoreClipboard = Json.GetBool(d, "restore_clipboard", true);
            s.Tone = OneOf(Json.GetStr(d, "tone", "natural"), "natural",
                "natural", "polite", "friendly", "sales");
            s.Addressing = OneOf(Json.GetStr(d, "addressing", "auto"), "auto",
                "auto", "anhchi", "ban", "quykhach", "keep");
            s.ChineseVariant = OneOf(Json.GetStr(d, "chinese_variant", "simplified"), "simplified",
                "simplified", "traditional");
            s.KeepFormat = Json.GetBool(d, "keep_format", true);
            s.ExtraInstructions = Json.GetStr(d, "extra_instructions", "");
            s.Theme = OneOf(Json.GetStr(d, "theme", "light"), "light",
                "light", "dark", "system");
            s.UiLanguage = L.Norm(Json.GetStr(d, "ui_language", "vi"));
            s.AllApps = Json.GetBool(d, "all_apps", true);
            // Apps is replaced only when the key is present; otherwise the default list stays.
            if (d.ContainsKey("apps")) s.Apps = Json.GetStrList(d, "apps");
            return s;
        }
    
        public Dictionary<string, object> ToDict() {
            var pairsArr = new List<object>();
            foreach (var p in Pairs) {
                // Every pair is written with the same machine-wide MyLanguage under "mine", which
                // FromDict reads back from the first pair only when my_language is missing.
                pairsArr.Add(new Dictionary<string, object> {
                    {"enabled", p.Enabled}, {"hotkey", p.Hotkey},
                    {"mine", MyLanguage}, {"partner", p.Partner}
                });
            }
            // Models and Apps are copied into new lists so the returned dictionary shares no list
            // with this object; box_target also carries MyLanguage.
            return new Dictionary<string, object> {
                {"version", 2},
                {"api_key", ApiKey},
                {"models", new List<string>(Models)},
                // Ngon ngu cua toi la con so duy nhat cua MAY. Ghi them
                // theo key cu de ban cu (doc read_language) van doc dung
                // ngon ngu da chon, khong bi roi ve Tieng Viet.
                {"my_language", MyLanguage},
                {"read_language", MyLanguage},
                {"pairs", pairsArr},
                {"region_enabled", RegionEnabled},
                {"region_hotkey", RegionHotkey},
                {"double_tap_ms", DoubleTapMs},
                {"incoming_mode", IncomingMode},
                {"own_text_mode", OwnTextMode},
                {"read_enabled", ReadEnabled},
                {"read_hotkey", ReadHotkey},
                {"popup_placement", PopupPlacement},
                {"popup_x", PopupX},
                {"popup_w", PopupW},
                {"popup_trans_h", PopupTransH},
                {"popup_font_x10", (int)Math.Round(PopupFont * 10f)},
                {"popup_y", PopupY},
                {"box_target", MyLanguage},
                {"fix_enabled", FixEnabled},
                {"fix_hotkey", FixHotkey},
                {"fix_mode", FixMode},
                {"clipboard_fallback", ClipboardFallback},
                {"restore_clipboard", RestoreClipboard},
                {"tone", Tone},
                {"addressing", Addressing},
                {"chinese_variant", ChineseVariant},
                {"keep_format", KeepFormat},
                {"extra_instructions", ExtraInstructions},
                {"theme", Theme},
                {"ui_language", UiLanguage},
                {"all_apps", AllApps},
                {"apps", new List<string>(Apps)}
            };
        }

        public void Save() {
            // Write errors are not caught here and reach the caller.
            Files.WriteAtomic(Paths.SettingsFile, Json.Write(ToDict()));
        }

        public Pair FirstEnabledPair() {
            foreach (var p in Pairs) if (p.Enabled) return p;
            // With no enabled pair the first pair is returned even though it is disabled; with no
            // pairs, a new Ctrl x2 to en pair that is not added to Pairs.
            return Pairs.Count > 0 ? Pairs[0] : new Pair(true, "Ctrl x2", "en");
        }
    }
}
