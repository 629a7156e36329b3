/*
 * Drives the whole program the way a user would. RunningApp starts it once on the UI thread with a
 * fresh data folder, one model, and an empty glossary and history. Tests steer it through files in
 * $WIN32_STUB_DIR: selection, focus, process and class describe the foreground app, keys takes key
 * lines to replay, and pasted receives whatever the program pastes. Each test either appends key
 * lines or calls App.Run directly, then polls with Until for a paste, the popup, or a phrase in
 * the last line of probe.log. The HotkeyJobTests constructor resets pause, mode and app-list
 * settings because every test in the class shares one running program.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Fenlator;
using Xunit;

// The program as Program.Main joins it (App.Start on a UI thread running Application.Run), with the
// desktop stand-in's foreground app in $WIN32_STUB_DIR and the Gemini stand-in answering.
public sealed class RunningApp : IDisposable
{
    /// <summary>
    /// Folder the tests write the foreground app's state into and read the pasted text back from.
    /// </summary>
    public readonly string Desk = Environment.GetEnvironmentVariable("WIN32_STUB_DIR");
    /// <summary>
    /// Field initializers run before the constructor body, so the server is already listening when
    /// App.Start runs.
    /// </summary>
    readonly GeminiServer gemini = new GeminiServer();

    public RunningApp()
    {
        // A new data folder keeps probe.log, history and settings from earlier runs out of these
        // tests.
        JobsTests.FreshDataDir();
        App.Cfg = Settings.CreateDefault();
        App.Cfg.ApiKey = "good-key";
        App.Cfg.Models = new System.Collections.Generic.List<string> { "gemini-2.5-flash" };
        App.Glossary.Items.Clear();
        App.History.Items.Clear();
        // Starts with nothing selected and no focused element, so App.Start sees an idle
        // foreground app.
        Set("", "none", "Zalo");
        // App.Start runs on the thread that runs Application.Run, which owns the program's forms.
        UiThread.Do(App.Start);
    }

    public T Do<T>(Func<T> f) { return UiThread.Do(f); }
    public void Do(Action a) { UiThread.Do(a); }

    /// <summary>
    /// All four files are rewritten, and pasted is emptied, so a non-empty Pasted afterwards comes
    /// only from the current test.
    /// </summary>
    public void Set(string selection, string focus, string process)
    {
        File.WriteAllText(Path.Combine(Desk, "selection"), selection);
        File.WriteAllText(Path.Combine(Desk, "focus"), focus);
        File.WriteAllText(Path.Combine(Desk, "process"), process);
        File.WriteAllText(Path.Combine(Desk, "pasted"), "");
    }

    /// <summary>
    /// Read from disk on every access, so polling with Until sees a paste as soon as it is written.
    /// </summary>
    public string Pasted { get { return File.ReadAllText(Path.Combine(Desk, "pasted")); } }

    /// <summary>Key lines for the stand-in's keyboard: "down 0xA2", "sleep 80"…</summary>
    public void Keys(params string[] lines) { File.AppendAllLines(Path.Combine(Desk, "keys"), lines); }

    /// <summary>
    /// Last line of probe.log, or empty before anything is logged. Tests search it for a decision
    /// phrase or compare it with an earlier value.
    /// </summary>
    public string LastDecision()
    {
        string log = Path.Combine(Paths.DataDir, "probe.log");
        return File.Exists(log) ? File.ReadAllLines(log).Last() : "";
    }

    /// <summary>
    /// Polls every 50 ms until done() is true or ms milliseconds have passed. The default of 8000
    /// allows about 160 checks. It returns false on timeout, so Assert.True fails instead of
    /// hanging.
    /// </summary>
    public static bool Until(Func<bool> done, int ms = 8000)
    {
        for (Stopwatch sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < ms; Thread.Sleep(50))
            if (done()) return true;
        return false;
    }

    /// <summary>
    /// Read on the UI thread. A popup that exists but is hidden also gives null, so null means no
    /// visible popup.
    /// </summary>
    internal TranslatePopup Popup() { return Do(() => TranslatePopup.Current != null && TranslatePopup.Current.Visible ? TranslatePopup.Current : null); }

    public void Dispose()
    {
        // Overlays are closed on the UI thread before the server stops.
        Do(App.CloseOverlays);
        gemini.Dispose();
    }
}

public class HotkeyJobTests : IClassFixture<RunningApp>
{
    readonly RunningApp app;
    /// <summary>
    /// Two press-and-release pairs 80 ms apart: the first pair's default hotkey, Ctrl x2, as the
    /// settings test expects.
    /// </summary>
    static readonly string[] CtrlTwice = { "down 0xA2", "up 0xA2", "sleep 80", "down 0xA2", "up 0xA2" };

    public HotkeyJobTests(RunningApp app)
    {
        this.app = app;
        // xUnit makes a new instance of this class for each test but keeps the fixture, so
        // settings a previous test changed are reset here.
        app.Do(() =>
        {
            App.CloseOverlays();
            App.SetPaused(false);
            App.Cfg.OwnTextMode = "replace";
            App.Cfg.AllApps = true;
            App.Cfg.ClipboardFallback = true;
        });
        // A paste puts the user's clipboard back 400 ms later (RestoreClipboard): let it land.
        Thread.Sleep(700);
    }

    // ---------------------------------------------------------------- the desktop stand-in

    [Fact]
    public void CopyAndPasteGoThroughTheForegroundApp()
    {
        app.Set("xin chào", "edit", "Zalo");
        Assert.Equal("xin chào", app.Do(() =>
        {
            // Asks the foreground app to copy its selection. The 200 ms pause lets the clipboard
            // fill before it is read.
            Native.SendCtrl('c');
            Thread.Sleep(200);
            return Clipboard.GetText();
        }));
        // The check polls instead of reading pasted once, so a paste that finishes after the call
        // returns still counts.
        app.Do(() => App.PasteInto(Native.GetForegroundWindow(), "chào bạn"));
        Assert.True(RunningApp.Until(() => app.Pasted == "chào bạn"));
    }

    [Fact]
    public async System.Threading.Tasks.Task TheFocusedControlDecidesEditability()
    {
        // Each focus word maps to an expected Editability: edit gives Editable, text gives
        // ReadOnly, and none gives Unknown. FocusProbe waits up to 3 s for each.
        foreach (var c in new[] { Tuple.Create("edit", Editability.Editable), Tuple.Create("text", Editability.ReadOnly), Tuple.Create("none", Editability.Unknown) })
        {
            app.Set("", c.Item1, "Zalo");
            Assert.Equal(c.Item2, (await FocusProbe.Wait(FocusProbe.Start(), 3000)).Where);
        }
    }

    [Fact]
    public void TheOldAutoHotkeyVersionIsFoundByItsWindow()
    {
        // The class file sets the window class the foreground app reports. The finally block
        // deletes it so later tests see no class.
        File.WriteAllText(Path.Combine(app.Desk, "class"), "AutoHotkey");
        try
        {
            // With the same class, only a title naming the old script counts as a match. Any other
            // title gives no match.
            File.WriteAllText(Path.Combine(app.Desk, "title"), @"C:\Tools\dichnhanh.ahk - AutoHotkey v1.1");
            Assert.Single(Win.FindOldAhkWindows());
            File.WriteAllText(Path.Combine(app.Desk, "title"), "Other script");
            Assert.Empty(Win.FindOldAhkWindows());
        }
        finally { File.Delete(Path.Combine(app.Desk, "class")); }
    }

    [Fact]
    public void ASecondStartOpensTheFirstOnesSettings()
    {
        // Starts a second copy of the program. It must exit within 20 s, and the first copy must
        // then show its settings window. Killing it on timeout keeps it from outliving the test.
        Process second = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(App).Assembly.Location + "\"") { UseShellExecute = false });
        bool exited = second.WaitForExit(20000);
        if (!exited) second.Kill();
        Assert.True(exited);
        Assert.True(RunningApp.Until(() => app.Do(() => Application.OpenForms.OfType<SettingsForm>().Any(f => f.Visible))));
        // Closes the settings windows it opened, so later tests start with none open.
        app.Do(() => { foreach (Form f in Application.OpenForms.OfType<SettingsForm>().ToList()) f.Close(); });
    }

    // ---------------------------------------------------------------- one test per action

    [Fact]
    public void PairKeyReplacesOwnTextWithItsTranslation()
    {
        // The selection has spaces at both ends. The paste keeps them around the translation,
        // while history stores the trimmed translation.
        app.Set(" xin chào, shop còn hàng không ", "edit", "Zalo");
        app.Keys(CtrlTwice);
        Assert.True(RunningApp.Until(() => app.Pasted != ""));
        Assert.Equal(" [English] xin chào, shop còn hàng không ", app.Pasted);
        Assert.Equal("[English] xin chào, shop còn hàng không", App.History.Items[0].Translation);
    }

    [Fact]
    public void PairKeyRewritesOwnTextAlreadyInThePartnersLanguage()
    {
        app.Set("Do you have size M?", "edit", "Zalo");
        // App.Run(0) runs the first pair's action directly, without key lines. Text already in the
        // partner's language is rewritten, and probe.log records the choice as "Editable
        // rewrite".
        app.Do(() => App.Run(0));
        Assert.True(RunningApp.Until(() => app.Pasted != ""));
        Assert.Equal("[English] Do you have size M?", app.Pasted);
        Assert.Contains("Editable  rewrite", app.LastDecision());
    }

    [Fact]
    public void PairKeyShowsSomeoneElsesMessageInThePopupWithReply()
    {
        // A read-only focus means the text is someone else's. It goes to the popup as an incoming
        // translation that offers a reply, and nothing is pasted.
        app.Set("Do you have size M?", "text", "Zalo");
        app.Do(() => App.Run(0));
        Assert.True(RunningApp.Until(() => app.Popup() != null));
        TranslateResult r = app.Popup().Result;
        Assert.Equal("[Tiếng Việt] Do you have size M?", r.Translation);
        Assert.False(app.Popup().Outgoing);
        Assert.True(app.Popup().HasReplace);
        Assert.Equal("", app.Pasted);
    }

    [Fact]
    public void OwnTextModePopupShowsThePopupInsteadOfReplacing()
    {
        // With popup mode, even editable own text opens the popup. The replace it offers
        // (QcReplace) is what pastes the translation.
        app.Do(() => App.Cfg.OwnTextMode = "popup");
        app.Set("xin chào", "edit", "Zalo");
        app.Do(() => App.Run(0));
        Assert.True(RunningApp.Until(() => app.Popup() != null));
        Assert.True(app.Popup().HasReplace && app.Popup().Outgoing);
        app.Do(() => app.Popup().QcReplace());
        Assert.True(RunningApp.Until(() => app.Pasted == "[English] xin chào"));
    }

    [Fact]
    public void ReadKeyShowsThePopupOnlyAndEscCloses()
    {
        app.Set("Do you have size M?", "edit", "Zalo");
        // These key lines make up the read hotkey. Its popup shows the translation with no replace
        // and remembers the target. The Esc lines that follow close it without pasting.
        app.Keys("down 0xA2", "down 0xA4", "sleep 60", "up 0xA4", "up 0xA2");
        Assert.True(RunningApp.Until(() => app.Popup() != null));
        Assert.Equal("[Tiếng Việt] Do you have size M?", app.Popup().Result.Translation);
        Assert.False(app.Popup().HasReplace);
        Assert.True(app.Popup().RememberTarget);
        app.Keys("down 0x1B", "up 0x1B");
        Assert.True(RunningApp.Until(() => app.Popup() == null));
        Assert.Equal("", app.Pasted);
    }

    [Fact]
    public void FixKeyReplacesTheCorrectedTextOrSaysItIsCorrect()
    {
        app.Set("hello i just wanna check the status", "edit", "Zalo");
        // Key lines for the fix hotkey. The corrected sentence replaces the selection.
        app.Keys("down 0xA2", "down 0xC0", "up 0xC0", "up 0xA2");
        Assert.True(RunningApp.Until(() => app.Pasted != ""));
        Assert.Equal("Hello, I just want to check the status.", app.Pasted);

        app.Set("Hello, I just want to check the status.", "edit", "Zalo");
        // App.Run(-4) runs the same fix action. Text that is already correct is logged as "fix
        // unchanged" and nothing is pasted.
        app.Do(() => App.Run(-4));
        Assert.True(RunningApp.Until(() => app.LastDecision().Contains("fix unchanged")));
        Assert.Equal("", app.Pasted);
    }

    [Fact]
    public void FixKeyOutsideAnEditableFieldShowsThePopup()
    {
        app.Set("hello i just wanna check the status", "text", "Zalo");
        // Outside an editable field, the fix result appears in the popup, marked Fix, instead of
        // being pasted.
        app.Do(() => App.Run(-4));
        Assert.True(RunningApp.Until(() => app.Popup() != null));
        Assert.True(app.Popup().Result.Fix);
        Assert.Equal("Hello, I just want to check the status.", app.Popup().Result.Translation);
    }

    [Fact]
    public void RegionKeyReadsTheDraggedAreaAndShowsItsTranslation()
    {
        // A borderless white form with large black text at known screen bounds, so the region read
        // has clear text to recognize. The 800 ms pause lets it paint before the capture.
        Form sign = app.Do(() =>
        {
            Form f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 600, 120), BackColor = Color.White };
            f.Controls.Add(new Label { Text = "Hello world", Font = new Font(FontFamily.GenericSansSerif, 36f), ForeColor = Color.Black, AutoSize = true, Location = new Point(20, 20) });
            f.Show();
            return f;
        });
        Thread.Sleep(800);
        app.Do(() => App.Run(-1));
        Assert.True(RunningApp.Until(() => app.Do(() => RegionSelector.IsOpen)));
        app.Do(() =>
        {
            // Simulate sets the dragged rectangle to the form's bounds. Finish is private, so it
            // is called through reflection.
            RegionSelector.Current.Simulate(new Rectangle(100, 100, 600, 120));
            typeof(RegionSelector).GetMethod("Finish", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(RegionSelector.Current, null);
        });
        // Recognizing text and then translating it takes longer, so this wait is 20 s instead of
        // the default.
        Assert.True(RunningApp.Until(() => app.Popup() != null, 20000));
        TranslateResult r = app.Popup().Result;
        Assert.True(r.Image);
        Assert.Equal("Hello world", r.Original);
        Assert.Equal("[Tiếng Việt] Hello world", r.Translation);
        app.Do(() => sign.Close());
    }

    // ---------------------------------------------------------------- the decisions they rest on

    [Fact]
    public void NothingSelectedUsesWhatWasJustCopiedOnlyWithTheFallback()
    {
        // Nothing is selected. With the clipboard fallback on, the popup uses the text just copied
        // and offers no replace, since there is no selection to replace.
        app.Set("", "edit", "Zalo");
        app.Do(() => Clip.SetText("vừa sao chép"));
        app.Do(() => App.Run(0));
        Assert.True(RunningApp.Until(() => app.Popup() != null));
        Assert.Equal("vừa sao chép", app.Popup().Result.Original);
        Assert.False(app.Popup().HasReplace);
        app.Do(App.CloseOverlays);

        app.Do(() => App.Cfg.ClipboardFallback = false);
        // With the fallback off, the run stops at "nothing selected", shows no popup, and leaves
        // the clipboard as it was.
        app.Do(() => App.Run(-3));
        Assert.True(RunningApp.Until(() => app.LastDecision().Contains("nothing selected")));
        Assert.Null(app.Popup());
        Assert.Equal("vừa sao chép", app.Do(() => Clipboard.GetText()));
    }

    [Fact]
    public void PausedOrAnAppOutsideTheListDoesNothing()
    {
        app.Set("xin chào", "edit", "Zalo");
        // Paused runs and runs in an unlisted app log nothing, so the last decision must still
        // equal this value.
        string before = app.LastDecision();
        app.Do(() => { App.SetPaused(true); App.Run(0); App.SetPaused(false); });
        app.Do(() => { App.Cfg.AllApps = false; App.Cfg.Apps = new System.Collections.Generic.List<string> { "Telegram" }; });
        app.Do(() => App.Run(0));
        // There is no event to wait for when nothing should happen, so a fixed pause gives any
        // action time to show.
        Thread.Sleep(1500);
        Assert.Equal("", app.Pasted);
        Assert.Equal(before, app.LastDecision());

        // The listed name is lower case with .exe while the process file says the app's name
        // without it. The test expects this entry to count as a match.
        app.Do(() => App.Cfg.Apps.Add("zalo.exe"));
        app.Do(() => App.Run(0));
        Assert.True(RunningApp.Until(() => app.Pasted == "[English] xin chào"));
    }
}
