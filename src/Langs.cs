using System;
using System.Collections.Generic;

namespace Fenlator {
    // Cac ngon ngu dich duoc: ma ISO 639-1, ten tieng Viet, ten tieng Anh.
    internal static class Langs {
        public static readonly List<Lang> All = new List<Lang> {
            new Lang("vi", "Tiếng Việt", "Vietnamese"), new Lang("en", "Tiếng Anh", "English"),
            new Lang("zh", "Tiếng Trung", "Chinese"), new Lang("ja", "Tiếng Nhật", "Japanese"),
            new Lang("ko", "Tiếng Hàn", "Korean"), new Lang("th", "Tiếng Thái", "Thai"),
            new Lang("lo", "Tiếng Lào", "Lao"), new Lang("km", "Tiếng Khmer", "Khmer"),
            new Lang("id", "Tiếng Indonesia", "Indonesian"), new Lang("ms", "Tiếng Mã Lai", "Malay"),
            new Lang("tl", "Tiếng Philippines", "Filipino"), new Lang("hi", "Tiếng Hindi", "Hindi"),
            new Lang("fr", "Tiếng Pháp", "French"), new Lang("de", "Tiếng Đức", "German"),
            new Lang("es", "Tiếng Tây Ban Nha", "Spanish"), new Lang("pt", "Tiếng Bồ Đào Nha", "Portuguese"),
            new Lang("it", "Tiếng Ý", "Italian"), new Lang("ru", "Tiếng Nga", "Russian"),
            new Lang("ar", "Tiếng Ả Rập", "Arabic"),
        };

        // "zh-CN", " EN " -> "zh", "en"; null hoac ma la -> "".
        public static string Norm(string code) {
            Lang l = Get(code);
            return l != null ? l.Code : "";
        }

        public static Lang Get(string code) {
            string c = (code ?? "").Trim().ToLowerInvariant();
            int cut = c.IndexOfAny(new[] { '-', '_' });
            if (cut >= 0) c = c.Substring(0, cut);
            foreach (Lang l in All) if (l.Code == c) return l;
            return null;
        }

        // Ma rong khong bao gio trung voi ma nao.
        public static bool Same(string a, string b) {
            string na = Norm(a);
            return na != "" && na == Norm(b);
        }

        // Ten theo ngon ngu giao dien.
        public static string Name(string code) {
            Lang l = Get(code);
            if (l == null) return code ?? "";
            if (L.Ui == "vi") return l.Vi;
            if (L.Ui == "zh") return L.ZhName(l.Code);
            return l.En;
        }

        // "Tiếng Anh" -> "Anh"; cac giao dien khac giu nguyen ten.
        public static string ShortName(string code) {
            string n = Name(code);
            return n.StartsWith("Tiếng ") ? n.Substring(6) : n;
        }

        public static string Upper(string code) {
            string n = Norm(code);
            return (n != "" ? n : code ?? "").ToUpperInvariant();
        }

        // Ten tieng Anh dung trong prompt; tieng Trung theo bien the gian/phon the.
        public static string PromptName(string code, string chineseVariant) {
            Lang l = Get(code);
            if (l == null) return code ?? "";
            if (l.Code == "zh") return chineseVariant == "traditional" ? "Traditional Chinese" : "Simplified Chinese";
            return l.En;
        }

        // Ma hoac ten ngon ngu ("English", "Simplified Chinese", "Tiếng Anh") -> ma; khong nhan ra thi def.
        public static string Parse(string text, string def) {
            string t = (text ?? "").Trim().ToLowerInvariant();
            if (t == "") return def;
            Lang g = Get(t);
            if (g != null) return g.Code;
            foreach (Lang l in All)
                if (t == l.Vi.ToLowerInvariant() || t == L.ZhName(l.Code) || t.Contains(l.En.ToLowerInvariant())) return l.Code;
            return def;
        }
    }
}
