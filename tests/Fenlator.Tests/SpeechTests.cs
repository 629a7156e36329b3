/*
 * Checks Speech.Speak from end to end: a language with an installed voice returns null and writes
 * audio to the WAV path named by SPEECH_STUB_WAV, while a language with no voice returns a
 * localised message naming that language.
 */
using System;
using System.IO;
using System.Threading;
using Fenlator;
using Xunit;

// "Đọc to" in the popup: Speech.Speak through the System.Speech stand-in (espeak-ng).
public class SpeechTests
{
    [Fact]
    public void SpeaksWithAVoiceOfTheLanguageOrSaysItIsMissing()
    {
        string wav = Path.Combine(Path.GetTempPath(), "fenlator-speech-" + Guid.NewGuid().ToString("N") + ".wav");
        Environment.SetEnvironmentVariable("SPEECH_STUB_WAV", wav);
        try
        {
            Assert.Null(Speech.Speak("Xin chào, shop còn hàng không?", "vi"));
            // The file can appear after Speak returns, so the test waits up to ten seconds (100 ×
            // 100 ms) for more than 2000 bytes.
            for (int i = 0; i < 100 && (!File.Exists(wav) || new FileInfo(wav).Length < 2000); i++) Thread.Sleep(100);
            Assert.True(new FileInfo(wav).Length >= 2000);
            // espeak-ng has no Khmer voice.
            Assert.Equal(L.F("Máy chưa cài giọng đọc {0} (Cài đặt Windows > Thời gian & ngôn ngữ > Giọng nói)", Langs.Name("km")),
                Speech.Speak("សួស្តី", "km"));
        }
        finally { Environment.SetEnvironmentVariable("SPEECH_STUB_WAV", null); }
    }
}
