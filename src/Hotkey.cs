/*
 * Reads and writes the three forms a hotkey can take: a double tap of Ctrl, Shift or Alt; a
 * Ctrl+Alt chord with no main key; and modifiers plus one main key for Windows registration. Parse
 * turns stored text into an immutable Hotkey, and ToString writes it back in one canonical form,
 * so SameAs can compare keys by text. Also holds the Pair record (enabled flag, hotkey text,
 * partner language) and the default model and app name lists.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Fenlator {
    // Mot phim tat: go dup (Ctrl x2), cap Ctrl+Alt nhan cung luc roi tha,
    // hoac to hop dang ky voi Windows (Ctrl+Alt+S, Ctrl+~).
    internal class Hotkey {
        /// <summary>
        /// Only the Control, Alt and Shift bits. Key is the tapped modifier's key code for a double
        /// tap and None for a chord.
        /// </summary>
        public readonly Keys Mods;
        public readonly Keys Key;
        public readonly bool IsDouble, IsChord;

        Hotkey(Keys mods, Keys key, bool dbl, bool chord) { Mods = mods; Key = key; IsDouble = dbl; IsChord = chord; }

        public static Hotkey Combo(Keys mods, Keys key) {
            // Masks stray bits: Keys.Control | Keys.S passed as key becomes S, and only the three
            // modifier flags survive in mods.
            return new Hotkey(mods & (Keys.Control | Keys.Alt | Keys.Shift), key & Keys.KeyCode, false, false);
        }

        // Dang luu: "Ctrl x2", "Ctrl+Alt", "Ctrl+Alt+S", "Ctrl+~". Sai thi tra ve null.
        public static Hotkey Parse(string s) {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            // Example: "Ctrl x2" becomes a ControlKey double tap. Any other name before " x2"
            // gives null.
            if (s.EndsWith(" x2", StringComparison.OrdinalIgnoreCase)) {
                switch (s.Substring(0, s.Length - 3).Trim().ToLowerInvariant()) {
                    case "ctrl": return new Hotkey(Keys.None, Keys.ControlKey, true, false);
                    case "shift": return new Hotkey(Keys.None, Keys.ShiftKey, true, false);
                    case "alt": return new Hotkey(Keys.None, Keys.Menu, true, false);
                    default: return null;
                }
            }
            Keys mods = Keys.None, key = Keys.None;
            foreach (string part in s.Split('+')) {
                string p = part.Trim().ToLowerInvariant();
                Keys m = p == "ctrl" || p == "control" ? Keys.Control : p == "alt" ? Keys.Alt : p == "shift" ? Keys.Shift : Keys.None;
                if (m != Keys.None) {
                    // A repeated modifier, or one after the main key, is rejected: "Ctrl+Ctrl+S"
                    // and "Ctrl+S+Alt" give null.
                    if ((mods & m) != 0 || key != Keys.None) return null;
                    mods |= m;
                    continue;
                }
                // A second main key gives null, as in "Ctrl+A+B".
                if (key != Keys.None) return null;
                key = KeyOf(part.Trim());
                if (key == Keys.None) return null;
            }
            // With no main key, only exactly Ctrl+Alt is a chord; "Ctrl" or "Ctrl+Shift" gives
            // null. A main key without any modifier, such as "S", gives null too.
            if (key == Keys.None)
                return mods == (Keys.Control | Keys.Alt) ? new Hotkey(mods, Keys.None, false, true) : null;
            return mods == Keys.None ? null : Combo(mods, key);
        }

        static Keys KeyOf(string name) {
            if (name == "~") return Keys.Oemtilde;
            // Example: "5" maps to D5. Enum.TryParse would read it as the numeric value 5.
            if (name.Length == 1 && char.IsDigit(name[0])) return Keys.D0 + (name[0] - '0');
            Keys k;
            // Only a key's name: Enum.TryParse would also take "65" or "A,B".
            if (!char.IsLetter(name[0]) || name.IndexOf(',') >= 0) return Keys.None;
            // IsDefined rejects values that are not a single named member.
            if (!Enum.TryParse(name, true, out k) || !Enum.IsDefined(typeof(Keys), k)) return Keys.None;
            // Phim bo tro (ControlKey, LWin...) khong duoc lam phim chinh.
            switch (k) {
                case Keys.ControlKey: case Keys.ShiftKey: case Keys.Menu: case Keys.LControlKey: case Keys.RControlKey:
                case Keys.LShiftKey: case Keys.RShiftKey: case Keys.LMenu: case Keys.RMenu: case Keys.LWin: case Keys.RWin:
                case Keys.Control: case Keys.Shift: case Keys.Alt: case Keys.None: case Keys.KeyCode: case Keys.Modifiers:
                    return Keys.None;
            }
            return k;
        }

        static string KeyName(Keys k) {
            if (k == Keys.Oemtilde) return "~";
            // The inverse of KeyOf for "~" and the digits; other keys use the enum name, which
            // Parse reads back.
            if (k >= Keys.D0 && k <= Keys.D9) return ((char)('0' + (k - Keys.D0))).ToString();
            return k.ToString();
        }

        static string TapName(Keys k) { return k == Keys.ControlKey ? "Ctrl" : k == Keys.ShiftKey ? "Shift" : "Alt"; }

        // Chu tren tung phim: {"Ctrl", "×2"}, {"Ctrl", "Alt", "S"}.
        public string[] Parts() {
            // Modifiers always come out as Ctrl, Alt, Shift, so "Shift+Ctrl+S" and "Ctrl+Shift+S"
            // give the same text.
            if (IsDouble) return new[] { TapName(Key), "×2" };
            var p = new List<string>();
            if ((Mods & Keys.Control) != 0) p.Add("Ctrl");
            if ((Mods & Keys.Alt) != 0) p.Add("Alt");
            if ((Mods & Keys.Shift) != 0) p.Add("Shift");
            if (!IsChord) p.Add(KeyName(Key));
            return p.ToArray();
        }

        public override string ToString() {
            // The stored form, with "x2" and an unspaced "+"; Display uses "×2" and " + " for
            // showing to the user.
            return IsDouble ? TapName(Key) + " x2" : string.Join("+", Parts());
        }

        public string Display() {
            return IsDouble ? TapName(Key) + " ×2" : string.Join(" + ", Parts());
        }

        /// <summary>
        /// Compares canonical text, so differences in case, order or spacing in the stored strings
        /// do not matter.
        /// </summary>
        public bool SameAs(Hotkey o) { return o != null && o.ToString() == ToString(); }
    }

    // Mot cap dich: phim tat + ngon ngu cua doi tac.
    internal class Pair {
        public bool Enabled;
        public string Hotkey;
        public string Partner;
        /// <summary>
        /// The hotkey stays as text and is parsed again at each use.
        /// </summary>
        public Pair(bool enabled, string hotkey, string partner) { Enabled = enabled; Hotkey = hotkey; Partner = partner; }
    }

    internal static class Defaults {
        // Model dau tien la model khuyen dung, cac model sau la du phong.
        public static readonly string[] Models = { "gemini-3.5-flash", "gemini-2.5-flash", "gemini-2.5-flash-lite" };
        public static readonly string[] Apps = { "Zalo", "WeChat", "Telegram", "Messenger", "WhatsApp", "Discord", "Skype", "Viber", "LINE", "KakaoTalk" };
    }
}
