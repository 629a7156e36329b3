/*
 * Tests the settings, glossary, history, settings window, theme and interface language through the
 * same calls the program uses. Most tests start on a fresh temporary data folder from
 * FreshDataDir. Parallel runs are turned off for the whole assembly because these tests and
 * HotkeyJobTests share static state: App.Cfg, App.Glossary, App.History, the folder Paths points
 * to, and the UI thread. Settings, glossary and history each get a save-then-load round trip
 * compared with what was saved. The window tests collect problems as strings on the UI thread and
 * assert on them afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Fenlator;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One test per job, each through the code path the program itself uses.
public class JobsTests
{
    internal static string FreshDataDir()
    {
        // A GUID-named folder under the temp path is new on each call. Paths.Override points every
        // data file into it.
        string dir = Path.Combine(Path.GetTempPath(), "fenlator-tests-" + Guid.NewGuid().ToString("N"));
        Paths.Override(dir);
        return Paths.DataDir; // created on first access
    }

    /// <summary>
    /// Compares whole settings by their serialized form, so a field that is not checked one by one
    /// is still covered.
    /// </summary>
    static string JsonOf(Settings s) { return Json.Write(s.ToDict()); }

    [Fact]
    public void SettingsAreWrittenAndLoadedBack()
    {
        App.Cfg = Settings.CreateDefault();
        FreshDataDir();
        // First start: no settings.json gives the defaults and writes the file.
        App.Cfg = Settings.Load();
        Assert.True(File.Exists(Paths.SettingsFile));
        Assert.Equal(JsonOf(Settings.CreateDefault()), JsonOf(App.Cfg));

        Settings c = App.Cfg;
        // Changes a field of each kind: pairs, languages, hotkeys, theme, app list and font size.
        c.Pairs[0].Partner = "ko";
        c.Pairs[1].Enabled = false;
        c.Pairs.Add(new Pair(true, "Ctrl+Alt+1", "ja"));
        c.MyLanguage = "zh-TW";
        c.RegionHotkey = "Ctrl+Shift+F8";
        c.ReadHotkey = "Alt x2";
        c.FixHotkey = "Ctrl+Alt+F";
        c.Theme = "dark";
        c.UiLanguage = "zh";
        c.ChineseVariant = "traditional";
        c.AllApps = false;
        c.Apps = new List<string> { "Zalo", "Slack" };
        c.PopupFont = 12.5f;
        App.SaveNow();

        Settings back = Settings.Load();
        // Pair 0 keeps its hotkey with the new partner, the second default pair comes back
        // disabled, and the added pair follows them in order.
        Assert.Equal(new[] { "True Ctrl x2 ko", "False Shift x2 zh", "True Ctrl+Alt+1 ja" },
            back.Pairs.Select(p => p.Enabled + " " + p.Hotkey + " " + p.Partner));
        // Saved as zh-TW, the language loads back as zh.
        Assert.Equal("zh", back.MyLanguage);
        Assert.Equal(new[] { "Ctrl+Shift+F8", "Alt x2", "Ctrl+Alt+F" }, new[] { back.RegionHotkey, back.ReadHotkey, back.FixHotkey });
        Assert.Equal(new[] { "dark", "zh", "traditional" }, new[] { back.Theme, back.UiLanguage, back.ChineseVariant });
        Assert.False(back.AllApps);
        Assert.Equal(new[] { "Zalo", "Slack" }, back.Apps);
        Assert.Equal(12.5f, back.PopupFont);
        Assert.Equal(JsonOf(c), JsonOf(back));
    }

    static GlossaryEntry E(string src, string dst, string lang, string note)
    {
        return new GlossaryEntry { Source = src, Target = dst, Lang = lang, Note = note };
    }

    /// <summary>
    /// One string per entry joins its four fields with '|', so two stores can be compared in order.
    /// </summary>
    static string[] Dump(GlossaryStore g) { return g.Items.Select(e => e.Source + "|" + e.Target + "|" + e.Lang + "|" + e.Note).ToArray(); }

    [Fact]
    public void GlossaryCsvExportsAndImportsBack()
    {
        string dir = FreshDataDir();
        var g = new GlossaryStore();
        // These entries contain commas, quotes, a line break, a semicolon and non-Latin text,
        // which the CSV export has to quote and the import has to read back unchanged.
        g.Items.Add(E("a, b", "say \"hi\"", "en", "line 1\nline 2"));
        g.Items.Add(E("semi;colon", "Xin chào các bạn", "vi", ""));
        g.Items.Add(E("Đơn hàng", "订单", "zh", "note, with comma"));
        g.Items.Add(E("SKU", "SKU", "all", ""));
        string csv = Path.Combine(dir, "out.csv");
        g.ExportCsv(csv);

        var back = new GlossaryStore();
        // ImportCsv returns how many rows it added or updated: all 4 into an empty store.
        Assert.Equal(4, back.ImportCsv(csv));
        Assert.Equal(Dump(g), Dump(back));

        // A spreadsheet's ';' file: same source in other case and same language updates; a new row adds.
        string semi = Path.Combine(dir, "semi.csv");
        // Semicolon-separated with a header row, and languages given by name. Tiếng Trung is read
        // as zh and German as de. The first row matches Đơn hàng in another case and the same
        // language, so it updates that entry, including its source text. The second row is new, so
        // the result is 2.
        File.WriteAllText(semi, "Source;Translation;Language;Note\r\nĐƠN HÀNG;đơn;Tiếng Trung;x\r\nnew;neu;German;\r\n");
        Assert.Equal(2, back.ImportCsv(semi));
        Assert.Equal(new[] { "a, b", "semi;colon", "ĐƠN HÀNG", "SKU", "new" }, back.Items.Select(e => e.Source));
        Assert.Equal("đơn|zh|x", back.Items[2].Target + "|" + back.Items[2].Lang + "|" + back.Items[2].Note);
        Assert.Equal("de", back.Items[4].Lang);

        // Import saved glossary.json, which the next start loads.
        var again = new GlossaryStore();
        // A new store loads glossary.json, which the import has already saved.
        again.Load();
        Assert.Equal(Dump(back), Dump(again));

        // A glossary.json that can't be read is kept aside before the next save overwrites it.
        string bad = "[{\"source\":\"khách\",";
        File.WriteAllText(Paths.GlossaryFile, bad);
        // Load cannot parse the truncated file. The following Save copies the old content to
        // glossary.json.bak before overwriting it.
        again.Load();
        again.Items.Add(E("SKU", "SKU", "all", ""));
        again.Save();
        Assert.Equal(bad, File.ReadAllText(Paths.GlossaryFile + ".bak"));
    }

    [Fact]
    public void HistoryKeepsNewestFirstAndLoadsBack()
    {
        FreshDataDir();
        App.History.Clear();
        // Adds Max + 3 items, o0 to o(Max+2). The oldest three drop out, so o(Max+2), the only Fix
        // item, comes first and o3 comes last.
        for (int i = 0; i < HistoryStore.Max + 3; i++)
            App.AddHistory(new TranslateResult { Source = "vi", Target = "en", Original = "o" + i, Translation = "t" + i, Fix = i == HistoryStore.Max + 2 });
        List<HistoryItem> items = App.History.Items;
        Assert.Equal(HistoryStore.Max, items.Count);
        Assert.Equal("o" + (HistoryStore.Max + 2), items[0].Original);
        Assert.True(items[0].Fix);
        Assert.Equal("o3", items[HistoryStore.Max - 1].Original);
        string[] before = items.Select(h => h.Src + h.Dst + h.Original + h.Translation + h.Fix).ToArray();

        Assert.True(File.Exists(Paths.HistoryFile));
        App.History.Load();
        Assert.Equal(before, App.History.Items.Select(h => h.Src + h.Dst + h.Original + h.Translation + h.Fix));
    }

    /// <summary>
    /// Yields every control under the collection, depth first, each parent before its children.
    /// </summary>
    static IEnumerable<Control> All(Control.ControlCollection cs)
    {
        foreach (Control c in cs)
        {
            yield return c;
            foreach (Control d in All(c.Controls)) yield return d;
        }
    }

    /// <summary>
    /// Returns the text of a label that starts with the localized page-error prefix, or null when
    /// the page built without error.
    /// </summary>
    static string PageError(SettingsForm f)
    {
        string prefix = L.T("Lỗi hiển thị trang: ");
        Label err = All(f.Controls).OfType<Label>().FirstOrDefault(l => l.Text.StartsWith(prefix));
        return err == null ? null : err.Text;
    }

    [Fact]
    public void EverySettingsPageBuildsAndRebuildsOnLanguageChange()
    {
        FreshDataDir();
        App.Cfg = Settings.CreateDefault(); // empty ApiKey: page 0 starts no key check
        App.Glossary.Items.Add(E("Đơn hàng", "order", "en", ""));
        App.History.Clear();
        App.AddHistory(new TranslateResult { Source = "vi", Target = "en", Original = "xin chào", Translation = "hello" });
        string[] errors = UiThread.Do(() =>
        {
            var f = new SettingsForm(0);
            var found = new List<string>();
            f.Show();
            Application.DoEvents();
            // Tab moves the focus on from a hotkey box that is not recording.
            f.ShowPage(1);
            Application.DoEvents();
            HotkeyBox hb = All(f.Controls).OfType<HotkeyBox>().First();
            hb.Focus();
            // Sends Tab to the focused hotkey box. PreProcessMessage must handle it and move the
            // focus away, or the problem is recorded.
            Message tab = Message.Create(hb.Handle, 0x100, (IntPtr)Keys.Tab, IntPtr.Zero);
            if (!hb.Focused || !hb.PreProcessMessage(ref tab) || hb.Focused) found.Add("Tab stays in the hotkey box");
            for (int i = 0; i < Sidebar.PageCount; i++)
            {
                f.ShowPage(i);
                Application.DoEvents();
                // A page that shows an error label or has at most one control counts as not built.
                if (PageError(f) != null || f.PageControlCount <= 1) found.Add("page " + i + ": " + PageError(f));
            }
            // A language switch rebuilds the open page (posted to the form's thread).
            App.SetUiLanguage("vi");
            Application.DoEvents();
            // After the switch, the rebuilt page must contain the Vietnamese label text.
            if (PageError(f) != null || !All(f.Controls).OfType<Label>().Any(l => l.Text == "Ủng hộ & góp ý")) found.Add("after vi: " + PageError(f));
            // Switches back to English so later tests see the interface language they expect.
            App.SetUiLanguage("en");
            f.Close();
            f.Dispose();
            return found.ToArray();
        });
        // Removes the glossary entry added above, since App.Glossary is shared with other tests.
        App.Glossary.Items.Clear();
        Assert.Empty(errors);
    }

    [Fact]
    public void ThemeAndInterfaceLanguageSwitch()
    {
        FreshDataDir();
        int fired = 0;
        Action count = () => fired++;
        // Counts Changed events: each Apply should raise exactly one.
        Theme.Changed += count;
        try
        {
            Theme.Apply("dark");
            Assert.True(Theme.P.Dark);
            Assert.Equal(1, fired);
            Theme.Apply("light");
            Assert.False(Theme.P.Dark);
            Assert.Equal(2, fired);

            // For each language, checks L.Ui, the saved setting and the first sidebar page name.
            foreach (var c in new[] { new[] { "vi", "Chung" }, new[] { "zh", "常规" }, new[] { "en", "General" } })
            {
                UiThread.Do(() => App.SetUiLanguage(c[0]));
                Assert.Equal(c[0], L.Ui);
                Assert.Equal(c[0], App.Cfg.UiLanguage);
                Assert.Equal(c[1], Sidebar.Names[0]);
            }
        }
        finally
        {
            Theme.Changed -= count;
            // Always restores the light theme and English, even if an assertion failed.
            Theme.Apply("light");
            UiThread.Do(() => App.SetUiLanguage("en"));
        }
    }
}
