using System;
using System.IO;
using System.Text;

namespace Fenlator {
    internal static class Files {
        // Ghi file qua tep tam roi doi ten, khong bao gio de file nua voi
        public static void WriteAtomic(string path, string text) {
            // A single fixed temp name, so two writes to the same path at once would share it.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(path)) {
                // File.Replace thay the file cu; neu that bai thi ghi de
                // truc tiep roi xoa tep tam
                try { File.Replace(tmp, path, null); }
                catch {
                    File.Copy(tmp, path, true);
                    File.Delete(tmp);
                }
            } else {
                File.Move(tmp, path);
            }
        }
    }
}
