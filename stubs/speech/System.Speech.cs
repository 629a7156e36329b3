// Stand-in for System.Speech.dll (version 4.0.0.0), .NET Framework's speech synthesizer.
// Why: Mono has no System.Speech (Debian's mono-complete ships none in its GAC), yet Fenlator is
// compiled against the net48 reference assemblies and reads text aloud through
// System.Speech.Synthesis. This one hands the speaking to espeak-ng:
//   - the installed voices are espeak-ng's (`espeak-ng --voices`), one per culture, each with its
//     language as Culture; a language .NET's CultureInfo cannot construct is left out, except that
//     a voice whose own code is unknown (cmn) may stand for a language it lists as an alias (zh)
//     when no other voice covers that language. Within a language the plain or usual culture
//     comes first (vi, en-US before en-GB, fr-FR before fr-BE).
//   - SpeakAsync runs `espeak-ng -b 1 -v <voice> --stdin` in the background with the text as
//     UTF-8 on its standard input; prompts are spoken one after another, as the real one does.
//   - when the environment variable SPEECH_STUB_WAV names a file, the sound is written there
//     (`-w file`, each prompt overwriting it) instead of going to the sound card.
//   - SpeakAsyncCancelAll drops the queued prompts and kills a running espeak-ng.
// Only the members the app's callers use are here, with the reference assembly's signatures.
// Built by stubs/speech/build.sh into stubs/bin; loaded by Mono through MONO_PATH.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

[assembly: AssemblyTitle("System.Speech stand-in for Mono (espeak-ng)")]
[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Speech.Synthesis
{
    [Serializable]
    public class VoiceInfo
    {
        readonly string name;
        readonly CultureInfo culture;
        internal readonly string Espeak;   // the espeak-ng voice to pass to -v
        internal VoiceInfo(string name, CultureInfo culture, string espeak) { this.name = name; this.culture = culture; Espeak = espeak; }
        public string Name { get { return name; } }
        public CultureInfo Culture { get { return culture; } }
    }

    public class InstalledVoice
    {
        readonly VoiceInfo info;
        internal InstalledVoice(VoiceInfo info) { this.info = info; }
        public VoiceInfo VoiceInfo { get { return info; } }
    }

    public class Prompt
    {
        internal readonly string Text;
        volatile bool completed;
        public Prompt(string textToSpeak)
        {
            if (textToSpeak == null) throw new ArgumentNullException("textToSpeak");
            Text = textToSpeak;
        }
        public bool IsCompleted { get { return completed; } internal set { completed = value; } }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        static readonly object listGate = new object();
        static ReadOnlyCollection<InstalledVoice> voices;

        readonly object gate = new object();
        VoiceInfo voice;              // null: espeak-ng's own default voice
        Task tail = Task.FromResult(0);
        int generation;               // bumped by SpeakAsyncCancelAll; queued prompts of an older one are dropped
        Process running;
        bool disposed;

        public SpeechSynthesizer() { }

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            CheckDisposed();
            lock (listGate) return voices ?? (voices = new ReadOnlyCollection<InstalledVoice>(ReadVoices()));
        }

        public void SelectVoice(string name)
        {
            if (name == null) throw new ArgumentNullException("name");
            var v = GetInstalledVoices().FirstOrDefault(iv => iv.VoiceInfo.Name == name);
            if (v == null) throw new ArgumentException("Cannot set voice. No matching voice is installed or the voice was disabled.", "name");
            lock (gate) voice = v.VoiceInfo;
        }

        // The default audio device is where the sound goes anyway (unless SPEECH_STUB_WAV is set).
        public void SetOutputToDefaultAudioDevice() { CheckDisposed(); }

        public Prompt SpeakAsync(string textToSpeak)
        {
            var prompt = new Prompt(textToSpeak);
            lock (gate)
            {
                CheckDisposed();
                var v = voice; int gen = generation;
                tail = tail.ContinueWith(_ => Speak(prompt, v, gen), TaskScheduler.Default);
            }
            return prompt;
        }

        public void SpeakAsyncCancelAll()
        {
            lock (gate)
            {
                generation++;
                if (running != null) try { running.Kill(); } catch (InvalidOperationException) { } catch (SystemException) { }
            }
        }

        public void Dispose()
        {
            SpeakAsyncCancelAll();
            lock (gate) disposed = true;
        }

        void CheckDisposed() { if (disposed) throw new ObjectDisposedException("SpeechSynthesizer"); }

        void Speak(Prompt prompt, VoiceInfo v, int gen)
        {
            Process p = null;
            try
            {
                lock (gate)
                {
                    if (gen != generation || disposed) return;
                    var args = new StringBuilder("-b 1");
                    if (v != null) args.Append(" -v ").Append(v.Espeak);
                    string wav = Environment.GetEnvironmentVariable("SPEECH_STUB_WAV");
                    if (!string.IsNullOrEmpty(wav)) args.Append(" -w \"").Append(wav.Replace("\"", "\\\"")).Append('"');
                    args.Append(" --stdin");
                    p = Process.Start(new ProcessStartInfo("espeak-ng", args.ToString()) { UseShellExecute = false, RedirectStandardInput = true });
                    running = p;
                }
                var bytes = new UTF8Encoding(false).GetBytes(prompt.Text);
                try { p.StandardInput.BaseStream.Write(bytes, 0, bytes.Length); p.StandardInput.Close(); }
                catch (System.IO.IOException) { }   // killed before it read everything
                p.WaitForExit();
            }
            catch (System.ComponentModel.Win32Exception) { }   // no espeak-ng: nothing is spoken
            finally
            {
                lock (gate) if (running == p) running = null;
                if (p != null) p.Dispose();
                prompt.IsCompleted = true;
            }
        }

        struct Entry { public string Code, Name; public string[] Aliases; }

        static List<InstalledVoice> ReadVoices()
        {
            var entries = new List<Entry>();
            try
            {
                using (var p = Process.Start(new ProcessStartInfo("espeak-ng", "--voices")
                    { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 }))
                {
                    string line = p.StandardOutput.ReadLine();   // the header
                    while ((line = p.StandardOutput.ReadLine()) != null)
                    {
                        // Pty Language Age/Gender VoiceName File Other Languages: "(zh-cmn 5)(zh 5)"
                        var f = line.Split((char[])null, 6, StringSplitOptions.RemoveEmptyEntries);
                        if (f.Length < 5) continue;
                        var aliases = f.Length > 5 ? Regex.Matches(f[5], @"\(([^\s()]+)\s+\d+\)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray() : new string[0];
                        entries.Add(new Entry { Code = f[1], Name = "eSpeak NG " + f[3].Replace('_', ' '), Aliases = aliases });
                    }
                    p.WaitForExit();
                }
            }
            catch (System.ComponentModel.Win32Exception) { return new List<InstalledVoice>(); }

            // First each voice under its own language code, then, for a voice left out, the first
            // alias naming a language that no listed voice covers yet (cmn -> zh).
            var list = new List<VoiceInfo>();
            var listed = new bool[entries.Count];
            for (int i = 0; i < entries.Count; i++)
            {
                var c = TryCulture(entries[i].Code);
                if (c == null || list.Any(x => x.Culture.Name == c.Name || x.Name == entries[i].Name)) continue;
                list.Add(new VoiceInfo(entries[i].Name, c, entries[i].Code));
                listed[i] = true;
            }
            for (int i = 0; i < entries.Count; i++)
            {
                if (listed[i] || list.Any(x => x.Name == entries[i].Name)) continue;
                var c = entries[i].Aliases.Select(TryCulture).FirstOrDefault(a => a != null
                    && !list.Any(x => x.Culture.TwoLetterISOLanguageName == a.TwoLetterISOLanguageName));
                if (c != null) list.Add(new VoiceInfo(entries[i].Name, c, entries[i].Code));
            }
            // A language's plain or usual culture first, then espeak-ng's order.
            return list.Select((v, i) => new { v, i })
                .OrderBy(x => x.v.Culture.TwoLetterISOLanguageName, StringComparer.Ordinal)
                .ThenBy(x => IsUsual(x.v.Culture) ? 0 : 1).ThenBy(x => x.i)
                .Select(x => new InstalledVoice(x.v)).ToList();
        }

        static bool IsUsual(CultureInfo c)
        {
            string two = c.TwoLetterISOLanguageName;
            if (c.Name == two) return true;
            try { return CultureInfo.CreateSpecificCulture(two).Name == c.Name; } catch (ArgumentException) { return false; }
        }

        static CultureInfo TryCulture(string code)
        {
            try { return CultureInfo.GetCultureInfo(code); }
            catch (ArgumentException) { return null; }   // CultureNotFoundException
        }
    }
}
