/*
 * Runs the Gemini translation and key-check calls against a local Python server that the
 * GeminiServer fixture starts once for the test class. GeminiServer finds the repository root,
 * starts the script on the port named by FENLATOR_GEMINI_BASE so the app's requests reach it, and
 * accepts only good-key. TryIt overwrites App.Cfg with defaults, a key and a model list before
 * each translation, so no setting from another test carries over.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Fenlator;
using Xunit;

// The Gemini stand-in (stubs/gemini/server.py) on the port FENLATOR_GEMINI_BASE names (run.sh sets it).
public sealed class GeminiServer : IDisposable
{
    readonly Process server;

    public static string Repo()
    {
        // Walks up from the test binaries' folder one directory at a time until it reaches the
        // folder that holds stubs/gemini/server.py.
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "stubs", "gemini", "server.py"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        return d;
    }

    public GeminiServer()
    {
        // Only the port of the URL is used. An unset variable makes new Uri(null) throw, so the
        // fixture fails before any test runs.
        int port = new Uri(Environment.GetEnvironmentVariable("FENLATOR_GEMINI_BASE")).Port;
        server = Process.Start(new ProcessStartInfo("python3",
            Path.Combine(Repo(), "stubs", "gemini", "server.py") + " --quiet --key good-key --port " + port)
            { UseShellExecute = false, RedirectStandardOutput = true });
        // Blocks until the server prints its first line, so the first request cannot arrive before
        // it listens.
        server.StandardOutput.ReadLine(); // "listening on PORT"
    }

    /// <summary>
    /// Waiting for exit after Kill lets the port be released before a later fixture starts a server
    /// on it.
    /// </summary>
    public void Dispose() { server.Kill(); server.WaitForExit(); }
}

public class GeminiTests : IClassFixture<GeminiServer>
{
    static TranslateResult TryIt(string key, params string[] models)
    {
        App.Cfg = Settings.CreateDefault();
        App.Cfg.ApiKey = key;
        App.Cfg.Models = new List<string>(models);
        // As Văn phong → Dịch thử asks it: the first pair, my text into the partner's language.
        return Gemini.Translate(App.MakeRequest("vi", "en", null, true, "Dạ shop còn size M nha chị", null, true));
    }

    [Fact]
    public void TranslateFallsBackToTheNextModelWhenOneIsMissing()
    {
        // The first model is missing on the server, so the result's Model is the second one,
        // gemini-2.5-flash.
        TranslateResult r = TryIt("good-key", "gemini-9-missing", "gemini-2.5-flash");
        Assert.Equal("[English] Dạ shop còn size M nha chị", r.Translation);
        Assert.Equal(new[] { "vi", "en", "gemini-2.5-flash" }, new[] { r.Source, r.Target, r.Model });
    }

    [Fact]
    public void TranslateWithABadKeyStopsWithTheKeyMessage()
    {
        // ThrowsAny leaves the exception type open: only the localized message is checked.
        Exception ex = Assert.ThrowsAny<Exception>(() => TryIt("bad-key", "gemini-3.5-flash", "gemini-2.5-flash"));
        Assert.Equal(L.T("API key không hợp lệ, kiểm tra lại trong Cài đặt"), ex.Message);
    }

    [Fact]
    public void CheckKeyListsUsableModelsOrRejectsTheKey()
    {
        KeyCheckResult good = Gemini.CheckKey("good-key");
        Assert.True(good.Ok);
        Assert.Contains("gemini-3.5-flash", good.Models);
        // The listed models leave out embedding models, which cannot translate.
        Assert.DoesNotContain(good.Models, m => m.Contains("embedding"));

        KeyCheckResult bad = Gemini.CheckKey("bad-key");
        Assert.False(bad.Ok);
        Assert.Equal(L.T("Key không hợp lệ"), bad.Message);
    }
}
