/*
 * Keeps translation and spelling-fix history newest first, capped at Max entries, in a JSON file.
 * Add and Clear change the list, save it at once and then raise Changed. Load refills the list and
 * stops after Max entries; Load and Save log errors instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Fenlator {
    // Mot muc trong lich su dich, luu trong history.json.
    internal class HistoryItem {
        /// <summary>
        /// Defaults to creation time; Load keeps this default when the stored time is missing or
        /// unparseable, and Save writes only whole seconds.
        /// </summary>
        public DateTime Time = DateTime.Now;
        public string Src = "";
        public string Dst = "";
        public string Original = "";
        public string Translation = "";
        public bool Image;
        public bool Fix;                 // true: sua chinh ta, khong phai dich
    }

    // Lich su, moi nhat o dau danh sach, toi da Max muc. Moi thay doi
    // deu duoc luu ngay.
    internal class HistoryStore {
        public const int Max = 100;
        public readonly List<HistoryItem> Items = new List<HistoryItem>();

        public void Load() {
            Items.Clear();
            try {
                if (!File.Exists(Paths.HistoryFile)) return;
                var list = Json.Parse(File.ReadAllText(Paths.HistoryFile, Encoding.UTF8)) as System.Collections.IList;
                if (list == null) return;
                foreach (var o in list) {
                    var d = Json.Obj(o);
                    if (d == null) continue;
                    var h = new HistoryItem();
                    DateTime t;
                    if (DateTime.TryParse(Json.GetStr(d, "time", ""), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out t)) h.Time = t;
                    h.Src = Json.GetStr(d, "src", "");
                    h.Dst = Json.GetStr(d, "dst", "");
                    h.Original = Json.GetStr(d, "original", "");
                    h.Translation = Json.GetStr(d, "translation", "");
                    h.Image = Json.GetBool(d, "image", false);
                    h.Fix = Json.GetBool(d, "fix", false);
                    Items.Add(h);
                    // Stops at Max, so an oversized file loads its first 100 entries, which are
                    // the newest given the front-first order.
                    if (Items.Count >= Max) break;
                }
            } catch (Exception ex) {
                Log.Write("history.json lỗi: " + ex.Message);
            }
        }

        public void Save() {
            try {
                var arr = new List<object>();
                foreach (var h in Items) {
                    // Time is written without zone or fractional seconds and read back with the
                    // invariant culture in Load.
                    arr.Add(new Dictionary<string, object> {
                        {"time", h.Time.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)},
                        {"src", h.Src}, {"dst", h.Dst},
                        {"original", h.Original}, {"translation", h.Translation},
                        {"image", h.Image}, {"fix", h.Fix}
                    });
                }
                Files.WriteAtomic(Paths.HistoryFile, Json.Write(arr));
            } catch (Exception ex) { Log.Write("Không lưu được lịch sử: " + ex.Message); }
        }

        public event Action Changed;

        public void Add(HistoryItem it) {
            // Inserting at index 0 keeps the newest first, so trimming the tail drops the oldest;
            // adding a 101st item removes the last one.
            Items.Insert(0, it);
            while (Items.Count > Max) Items.RemoveAt(Items.Count - 1);
            Save();
            // Raised after Save, on the caller's thread, so handlers see a list already written.
            if (Changed != null) Changed();
        }

        public void Clear() {
            Items.Clear();
            Save();
            if (Changed != null) Changed();
        }
    }
}
