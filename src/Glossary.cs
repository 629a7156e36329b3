/*
 * Keeps a list of glossary entries, each a source term, its target, a language code or "all", and
 * a note. Load and Save move the list to and from a JSON file through the Json helper and
 * Files.WriteAtomic. ExportCsv and ImportCsv move it to and from CSV; import merges rows into the
 * in-memory list and then saves it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Fenlator {
    internal class GlossaryEntry {
        public string Source = "";
        public string Target = "";
        public string Lang = "all";   // "all" hoac ma ngon ngu
        public string Note = "";
    }

    internal class GlossaryStore {
        public readonly List<GlossaryEntry> Items = new List<GlossaryEntry>();

        public void Load() {
            Items.Clear();
            try {
                if (!File.Exists(Paths.GlossaryFile)) return;
                var arr = Json.Parse(File.ReadAllText(Paths.GlossaryFile, Encoding.UTF8)) as System.Collections.IList;
                if (arr == null) return;
                foreach (var o in arr) {
                    var d = Json.Obj(o);
                    if (d == null) continue;
                    var e = new GlossaryEntry();
                    e.Source = Json.GetStr(d, "source", "");
                    e.Target = Json.GetStr(d, "target", "");
                    e.Lang = Langs.Parse(Json.GetStr(d, "lang", "all"), "all");
                    e.Note = Json.GetStr(d, "note", "");
                    // Entries whose source is blank after trimming are dropped, and the language
                    // goes through Langs.Parse with "all" as the fallback.
                    if (e.Source.Trim() != "") Items.Add(e);
                }
            } catch (Exception ex) {
                Log.Write("glossary.json lỗi: " + ex.Message);
                // The unreadable file is kept beside it, since the next Save overwrites it.
                try { File.Copy(Paths.GlossaryFile, Paths.GlossaryFile + ".bak", true); } catch { }
            }
        }

        /// <summary>
        /// Returns false instead of throwing, after logging, so callers decide how to report a
        /// failed write.
        /// </summary>
        public bool Save() {
            try {
                var arr = new List<object>();
                foreach (var e in Items) {
                    arr.Add(new Dictionary<string, object> {
                        {"source", e.Source}, {"target", e.Target},
                        {"lang", e.Lang}, {"note", e.Note}
                    });
                }
                Files.WriteAtomic(Paths.GlossaryFile, Json.Write(arr));
                return true;
            } catch (Exception ex) { Log.Write("Không lưu được từ điển: " + ex.Message); return false; }
        }

        public static string LangLabel(string code) {
            return code == "all" ? L.T("Tất cả") : Langs.ShortName(code);
        }

        // Xuat/nhap CSV. Bang tinh hay doi dau phay thanh cham phay
        // hoac tab, nen khi nhap se tu nhan dang dau phan cach.
        public void ExportCsv(string path) {
            var sb = new StringBuilder();
            sb.Append(L.T("Từ gốc,Dịch thành,Ngôn ngữ,Ghi chú") + "\r\n");
            foreach (var e in Items) {
                sb.Append(Csv(e.Source)).Append(',');
                sb.Append(Csv(e.Target)).Append(',');
                sb.Append(Csv(e.Lang)).Append(',');
                sb.Append(Csv(e.Note)).Append("\r\n");
            }
            // Always comma-separated with CRLF row ends, and written as UTF-8 with a byte-order
            // mark, which ParseCsv strips again on import.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        public int ImportCsv(string path) {
            // Read and parse errors propagate to the caller; only a failed save at the end is
            // turned into an IOException.
            string text = File.ReadAllText(path, Encoding.UTF8);
            var rows = ParseCsv(text);
            int n = 0;
            foreach (var r in rows) {
                // A row needs at least source and target cells; a blank line parses to a single
                // empty cell and is skipped here.
                if (r.Length < 2) continue;
                string src = r[0].Trim();
                if (src == "") continue;
                string low = src.ToLowerInvariant();
                if (low == "từ gốc" || low == "source" || low == "tu goc" || low == "原文") continue; // dong tieu de
                var e = new GlossaryEntry();
                e.Source = src;
                e.Target = r[1].Trim();
                e.Lang = r.Length > 2 ? Langs.Parse(r[2], "all") : "all";
                e.Note = r.Length > 3 ? r[3].Trim() : "";
                // Trung nguon + ngon ngu thi cap nhat, khong tao ban trung
                bool same = false;
                // Source is matched case-insensitively but language exactly, so "Hello" for en
                // replaces "hello" for en, while "hello" for all stays a separate entry.
                for (int i = 0; i < Items.Count; i++) {
                    if (string.Equals(Items[i].Source, e.Source, StringComparison.OrdinalIgnoreCase)
                        && Items[i].Lang == e.Lang) { Items[i] = e; same = true; break; }
                }
                if (!same) Items.Add(e);
                // Counts updated rows as well as new ones, so importing the same file twice
                // returns the same number without growing the list.
                n++;
            }
            // Rows that could not be stored are reported as a failure, not counted as imported.
            if (!Save()) throw new IOException(L.T("Không ghi được file: ") + Paths.GlossaryFile);
            return n;
        }

        private static string Csv(string s) {
            if (s == null) return "";
            // Semicolons are quoted as well as commas, so a value stays one cell even when
            // ParseCsv picks semicolon. Example: He said "hi", becomes "He said ""hi"",".
            if (s.IndexOfAny(new char[] { ',', '"', '\n', '\r', ';' }) >= 0)
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        // Phan tich CSV (xu ly dau phay trong o va xuong dong trong ngoac kep).
        // Tu phat hien dau phan cach theo dong dau: phay, cham phay
        // hoac tab.
        public static List<string[]> ParseCsv(string text) {
            // A leading byte-order mark would otherwise end up in the first cell and break header
            // detection.
            if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
            int firstLine = text.IndexOf('\n');
            string head = firstLine < 0 ? text : text.Substring(0, firstLine);
            char sep = ',';
            int nc = Count(head, ','), ns = Count(head, ';'), nt = Count(head, '\t');
            // Ties favour comma: a header a,b;c has one of each and keeps comma, a;b;c gives
            // semicolon, and tab wins only with strictly more tabs than both others.
            if (ns > nc && ns >= nt) sep = ';';
            else if (nt > nc && nt > ns) sep = '\t';

            var rows = new List<string[]>();
            var row = new List<string>();
            var cur = new StringBuilder();
            bool inQ = false;
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                if (inQ) {
                    if (c == '"') {
                        // Inside quotes a doubled quote is a literal quote and a single one ends
                        // quoting; separators and line breaks there stay as text.
                        if (i + 1 < text.Length && text[i + 1] == '"') { cur.Append('"'); i++; }
                        else inQ = false;
                    } else cur.Append(c);
                    continue;
                }
                // A quote opens quoted mode wherever it appears in a cell, not only at its start.
                if (c == '"') { inQ = true; continue; }
                if (c == sep) { row.Add(cur.ToString()); cur.Clear(); continue; }
                if (c == '\n') { row.Add(cur.ToString()); cur.Clear(); rows.Add(row.ToArray()); row = new List<string>(); continue; }
                // Outside quotes a carriage return is dropped, so CRLF and LF files split the same
                // way.
                if (c == '\r') continue;
                cur.Append(c);
            }
            // The last row is added only if it has content, so a trailing newline gives no empty
            // row.
            if (cur.Length > 0 || row.Count > 0) { row.Add(cur.ToString()); rows.Add(row.ToArray()); }
            return rows;
        }

        private static int Count(string s, char c) { int n = 0; foreach (var ch in s) if (ch == c) n++; return n; }
    }
}
