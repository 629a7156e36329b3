using System;
using System.Drawing;
using System.Reflection;
using System.Speech.Synthesis;
using System.Windows.Forms;

namespace Fenlator
{
    internal static class Clip
    {
        /// <summary>Puts text on the clipboard; another app holding the clipboard gets 10 retries 50 ms apart.</summary>
        public static void SetText(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            try { Clipboard.SetDataObject(text, true, 10, 50); }
            catch (Exception ex) { Log.Write("Không ghi được clipboard: " + ex.Message); }
        }
    }

    internal static class Imaging
    {
        public static Bitmap CaptureScreen(Rectangle r)
        {
            Bitmap b = new Bitmap(Math.Max(1, r.Width), Math.Max(1, r.Height));
            using (Graphics g = Graphics.FromImage(b)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
            return b;
        }
    }

    internal static class ControlExt
    {
        /// <summary>Raises the control's Click on a later turn of its message loop, as a user click would.</summary>
        public static void PerformClickAsync(Control c)
        {
            MethodInfo onClick = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
            c.BeginInvoke((Action)(() => onClick.Invoke(c, new object[] { EventArgs.Empty })));
        }
    }

    internal static class Speech
    {
        static SpeechSynthesizer synth;

        /// <summary>Reads text aloud with a voice of that language; returns null, or the message to show.</summary>
        public static string Speak(string text, string lang)
        {
            try { return SpeakWith(text, lang); }
            catch (Exception ex) { return L.T("Không đọc được: ") + ex.Message; }
        }

        // Kept apart from Speak so a missing System.Speech is caught there.
        static string SpeakWith(string text, string lang)
        {
            if (synth == null) synth = new SpeechSynthesizer();
            var voices = synth.GetInstalledVoices();
            if (voices.Count == 0) return L.T("Máy không có bộ đọc giọng nói");
            InstalledVoice pick = null;
            foreach (InstalledVoice v in voices)
                if (Langs.Same(v.VoiceInfo.Culture.TwoLetterISOLanguageName, lang)) { pick = v; break; }
            if (pick == null) return L.F("Máy chưa cài giọng đọc {0} (Cài đặt Windows > Thời gian & ngôn ngữ > Giọng nói)", Langs.Name(lang));
            synth.SpeakAsyncCancelAll();
            synth.SelectVoice(pick.VoiceInfo.Name);
            synth.SetOutputToDefaultAudioDevice();
            synth.SpeakAsync(text);
            return null;
        }
    }
}
