using System;

namespace Fenlator {
    // Nhan dien ten tien trinh cua cac ung dung chat.
    internal static class AppNames {
        private static readonly string[] chatPrefixes = {
            "zalo", "wechat", "weixin", "telegram", "messenger", "ms-teams",
            "msteams", "discord", "slack", "skype", "viber", "whatsapp",
            "kakaotalk", "lark", "feishu", "dingtalk", "signal", "lazada",
            "shopee"
        };
        private static readonly string[] chatExact = {
            "teams", "line", "qq", "zoom"
        };

        // Ten tien trinh co phai ung dung chat khong (khop ten chinh xac
        // hoac theo tien to).
        public static bool IsChatApp(string process) {
            if (string.IsNullOrEmpty(process)) return false;
            string p = process.Trim().ToLowerInvariant();
            // Only a lowercase ".exe" is stripped after lowering, so "Zalo.EXE" also matches.
            if (p.EndsWith(".exe")) p = p.Substring(0, p.Length - 4);
            // Short names such as "line" or "qq" need an exact match; as prefixes they would catch
            // unrelated processes.
            foreach (string ex in chatExact) if (p == ex) return true;
            foreach (string pre in chatPrefixes) if (p.StartsWith(pre)) return true;
            return false;
        }

        // Khop muc trong danh sach voi ten tien trinh: muc co the kem ".exe",
        // mot so ung dung co bien the (zalo -> zalopc, wechat -> weixin)
        public static bool Matches(string entry, string process) {
            if (string.IsNullOrEmpty(entry) || string.IsNullOrEmpty(process)) return false;
            string e = entry.Trim().ToLowerInvariant();
            string p = process.Trim().ToLowerInvariant();
            if (e.EndsWith(".exe")) e = e.Substring(0, e.Length - 4);
            if (p == e) return true;
            // For these entries a process that differs from the entry only matches through the
            // listed variants; any other entry needs an exact name.
            if (e == "wechat") return p == "weixin" || p == "wechatappex";
            if (e == "zalo") return p.StartsWith("zalo");
            if (e == "messenger") return p.StartsWith("messenger");
            if (e == "telegram") return p.StartsWith("telegram");
            return false;
        }
    }
}
