/*
 * Exercises the program's pure rule functions: hotkey parsing and display, language-code
 * normalising and name parsing, repair of settings read from JSON, prompt text for translate, fix
 * and rewrite, and the checks that judge whether a model answer came back in the wrong language or
 * script. Most theories feed inline rows to one static call and compare a single value or a set of
 * substrings, so each test reads as a table of rules. Settings rows are checked by reading public
 * fields through reflection and flattening them with Show. The answer checks share the Req and Res
 * builders, which fix my language to vi and the partner to zh.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Fenlator;
using Xunit;

// The rules the jobs rest on: hotkey text, language codes, settings repair, prompts, answer checks.
public class RulesTests
{
    [Theory]
    [InlineData("Ctrl x2", "Ctrl x2")]
    [InlineData("shift X2", "Shift x2")]
    [InlineData("Alt x2", "Alt x2")]
    [InlineData("Ctrl+Alt", "Ctrl+Alt")]
    [InlineData("Alt+Ctrl", "Ctrl+Alt")]
    [InlineData("Ctrl+Alt+S", "Ctrl+Alt+S")]
    [InlineData("control + alt + s", "Ctrl+Alt+S")]
    [InlineData("Ctrl+~", "Ctrl+~")]
    [InlineData("Ctrl+Alt+1", "Ctrl+Alt+1")]
    [InlineData("Shift+Ctrl+F8", "Ctrl+Shift+F8")]
    public void HotkeyTextIsParsedToItsCanonicalForm(string text, string canonical)
    {
        // The second parse proves the canonical text is a fixed point, so saving and reloading a
        // hotkey keeps it unchanged; for example "Alt+Ctrl" becomes "Ctrl+Alt" and reparses to
        // "Ctrl+Alt".
        Assert.Equal(canonical, Hotkey.Parse(text).ToString());
        Assert.Equal(canonical, Hotkey.Parse(canonical).ToString());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("S")]
    [InlineData("Win x2")]
    [InlineData("Ctrl+Shift")]
    [InlineData("Ctrl+Ctrl+S")]
    [InlineData("Ctrl+S+T")]
    [InlineData("Ctrl+S+Alt")]
    [InlineData("Ctrl+Nonsense")]
    [InlineData("Ctrl+ShiftKey")]
    [InlineData("Alt+LWin")]
    [InlineData("Ctrl+65")]
    [InlineData("Ctrl+A,B")]
    public void HotkeyRejectsInvalidText(string text)
    {
        // Each row breaks one rule: a bare key, Win as a double tap, a repeated modifier, two
        // keys, a modifier after the key, an unknown key name, a modifier or Win key used as the
        // key, a numeric code or a stray comma. Ctrl+Shift is rejected as a chord even though
        // Ctrl+Alt is accepted, and null or empty text gives null.
        Assert.Null(Hotkey.Parse(text));
    }

    [Fact]
    public void HotkeyKindsAndDisplay()
    {
        Hotkey combo = Hotkey.Combo(Keys.Control | Keys.Shift, Keys.F8);
        Assert.Equal("Ctrl+Shift+F8", combo.ToString());
        // SameAs compares by value, so a combo built from Keys flags equals the one reparsed from
        // its own text.
        Assert.True(combo.SameAs(Hotkey.Parse(combo.ToString())));

        Hotkey tap = Hotkey.Parse("Ctrl x2"), chord = Hotkey.Parse("Ctrl+Alt"), key = Hotkey.Parse("Ctrl+Alt+S");
        Assert.Equal(new[] { true, false, false }, new[] { tap.IsDouble, chord.IsDouble, key.IsDouble });
        Assert.Equal(new[] { false, true, false }, new[] { tap.IsChord, chord.IsChord, key.IsChord });
        // For a double tap, Key holds the modifier's own key code (ControlKey) rather than the
        // Control flag. A chord keeps only Mods and leaves Key as None.
        Assert.Equal(Keys.ControlKey, tap.Key);
        Assert.Equal(Keys.Control | Keys.Alt, chord.Mods);
        Assert.Equal(Keys.None, chord.Key);
        Assert.Equal(Keys.S, key.Key);
        // Display is the form shown to the user, with a multiplication sign and spaced plus signs.
        // ToString is the stored form.
        Assert.Equal("Ctrl ×2", tap.Display());
        Assert.Equal("Ctrl + Alt + S", key.Display());
    }

    [Fact]
    public void LanguageCodesNormaliseAndCompare()
    {
        // Norm trims and lowercases the code and keeps only the primary subtag, so zh-CN becomes
        // zh and vi_VN becomes vi; null and unknown codes such as xx become empty.
        Assert.Equal(new[] { "zh", "en", "", "", "vi" }, new[] { "zh-CN", " EN ", null, "xx", "vi_VN" }.Select(Langs.Norm));
        // Empty or unknown codes never count as the same, even as themselves, so a missing
        // language cannot match. zh-TW and zh match because both normalise to zh.
        Assert.False(Langs.Same("", ""));
        Assert.False(Langs.Same("xx", "xx"));
        Assert.True(Langs.Same("zh-TW", "zh"));
        // For Chinese the variant argument alone picks the name, and the code's region is ignored;
        // other languages ignore the variant.
        Assert.Equal("Traditional Chinese", Langs.PromptName("zh", "traditional"));
        Assert.Equal("Simplified Chinese", Langs.PromptName("zh-TW", "simplified"));
        Assert.Equal("Japanese", Langs.PromptName("ja", "traditional"));
    }

    [Theory]
    [InlineData("English", "vi", "en")]
    [InlineData("Simplified Chinese", "en", "zh")]
    [InlineData("Traditional Chinese", "en", "zh")]
    [InlineData("Tiếng Nhật", "en", "ja")]
    [InlineData("日语", "en", "ja")]
    [InlineData("ko", "en", "ko")]
    [InlineData("all", "all", "all")]
    [InlineData("Klingon", "en", "en")]
    [InlineData("  ", "all", "all")]
    public void LanguageNamesAreParsedToCodes(string text, string def, string code)
    {
        // Parse accepts English names, names written in other languages and bare codes, and passes
        // "all" through. Unknown or blank text gives the default. Both Chinese names map to zh,
        // which drops the variant.
        Assert.Equal(code, Langs.Parse(text, def));
    }

    const string DefaultApps = "Zalo,WeChat,Telegram,Messenger,WhatsApp,Discord,Skype,Viber,LINE,KakaoTalk";

    static string Show(object v)
    {
        var pairs = v as IEnumerable<Pair>;
        if (pairs != null) return string.Join(",", pairs.Select(p => p.Hotkey + "/" + p.Partner));
        var list = v as IEnumerable<string>;
        if (list != null && !(v is string)) return string.Join(",", list);
        return System.Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rows trace the repairs: double_tap_ms is clamped to 150..1000, and unknown strings fall back
    /// to natural, auto, light and fix. A bad pair hotkey becomes Ctrl x2, a bad partner becomes
    /// en, only four pairs are kept, and an empty list restores the two default pairs.
    /// popup_font_x10 125 gives 12.5 but 50 gives 0. An empty apps list stays empty, while a
    /// missing one gets DefaultApps.
    /// </summary>
    [Theory]
    [InlineData("{'double_tap_ms':50}", "DoubleTapMs", "150")]
    [InlineData("{'double_tap_ms':5000}", "DoubleTapMs", "1000")]
    [InlineData("{'tone':'Polite','addressing':'sir','theme':'blue','fix_mode':'x'}", "Tone Addressing Theme FixMode", "natural auto light fix")]
    [InlineData("{'pairs':[{'hotkey':'S','partner':'xx'},{'hotkey':'Shift x2','partner':'ja-JP'}]}", "Pairs", "Ctrl x2/en,Shift x2/ja")]
    [InlineData("{'pairs':[{'partner':'ja'},{'partner':'ko'},{'partner':'th'},{'partner':'fr'},{'partner':'de'}]}", "Pairs", "Ctrl x2/ja,Ctrl x2/ko,Ctrl x2/th,Ctrl x2/fr")]
    [InlineData("{'pairs':[]}", "Pairs", "Ctrl x2/en,Shift x2/zh")]
    [InlineData("{'region_hotkey':'Ctrl x2','read_hotkey':'garbage','fix_hotkey':'Alt+Shift+k'}", "RegionHotkey ReadHotkey FixHotkey", "Ctrl+Alt+S Ctrl+Alt Alt+Shift+K")]
    [InlineData("{'popup_font_x10':125}", "PopupFont", "12.5")]
    [InlineData("{'popup_font_x10':50}", "PopupFont", "0")]
    [InlineData("{'apps':[]}", "Apps", "")]
    [InlineData("{}", "Apps ReadLanguage UiLanguage", DefaultApps + " vi vi")]
    [InlineData("{'pairs':[{'partner':'en','mine':'ja'},{'partner':'zh','mine':'ko'}]}", "ReadLanguage", "ja")]
    // A known my_language wins over a pair's "mine" (as Settings.FromDict's comment says).
    [InlineData("{'my_language':'th','pairs':[{'partner':'en','mine':'ja'}]}", "ReadLanguage", "th")]
    [InlineData("{'read_language':'fr','my_language':'th'}", "ReadLanguage", "fr")]
    public void SettingsFromDictRepairsBadValues(string json, string fields, string expected)
    {
        // Single quotes are swapped for double quotes so the rows stay readable. The fields text
        // names public fields separated by spaces, and each field's value is shown through Show
        // and joined with spaces in the same order.
        Settings s = Settings.FromDict(Json.Obj(Json.Parse(json.Replace('\'', '"'))));
        Assert.Equal(expected, string.Join(" ", fields.Split(' ').Select(f => Show(typeof(Settings).GetField(f).GetValue(s)))));
    }

    const string Forced = "Translate the text into ";
    const string Decide = "Decide the direction";
    const string Already = "If the text is already written in ";

    /// <summary>
    /// Expected and forbidden substrings are separated by | and show which single direction block
    /// is written. With forced ja and no fallback the target is unconditional. With fallback vi it
    /// becomes an already-written rule. zh forced with a zh-TW fallback falls back to the plain
    /// forced block. The into flag and the image flag change the wording.
    /// </summary>
    [Theory]
    [InlineData("ja", null, false, false, Forced + "Japanese.|Always write the translation in Japanese", Decide + "|" + Already)]
    [InlineData("ja", "vi", false, false, Already + "Japanese, translate it into Vietnamese instead.", Decide)]
    [InlineData("zh", "zh-TW", false, false, Forced + "Simplified Chinese.", Already)]
    [InlineData("en", null, true, false, Forced + "English.", Decide)]
    [InlineData(null, null, true, false, "- If the text is written in English (this includes informal writing, slang and abbreviations), it is the other person's message: translate it into Vietnamese.", Forced + "|translate it into English.\n- Otherwise (any")]
    [InlineData(null, null, false, false, "- If the text is written in Vietnamese (this includes informal writing, slang, teen-code, abbreviations and text without diacritics), translate it into English.\n- Otherwise (any other language), translate it into Vietnamese.", Forced + "|other person's message|\"original\"|OCR")]
    [InlineData(null, null, false, true, "read (OCR) the message text|\"original\" = the text you read from the image", Forced)]
    public void TranslatePromptWritesOneDirectionBlock(string force, string fallback, bool into, bool image, string has, string hasNot)
    {
        string p = Prompts.Build(Settings.CreateDefault(), "vi", "en", force, fallback, image, null, into);
        foreach (string part in has.Split('|')) Assert.Contains(part, p);
        foreach (string part in hasNot.Split('|')) Assert.DoesNotContain(part, p);
    }

    [Fact]
    public void TranslatePromptGlossaryIsFilteredAndCapped()
    {
        // These entries show the filter: a newline in a source becomes a space, an empty target
        // repeats the source, a ja entry is dropped when only vi and en are in play, and a blank
        // source is dropped.
        var g = new List<GlossaryEntry> {
            new GlossaryEntry { Source = "Đơn\nhàng", Target = "order", Lang = "en", Note = "shop" },
            new GlossaryEntry { Source = "khách", Target = "", Lang = "vi" },
            new GlossaryEntry { Source = "だめ", Target = "no", Lang = "ja" },
            new GlossaryEntry { Source = "  ", Target = "blank", Lang = "all" },
        };
        // The 250 extra entries exceed the cap of 200 lines: the two kept special entries plus
        // w0..w197 make 200, so w197 is the last line.
        for (int i = 0; i < 250; i++) g.Add(new GlossaryEntry { Source = "w" + i, Target = "t" + i, Lang = "all" });
        string p = Prompts.Build(Settings.CreateDefault(), "vi", "en", null, null, false, g, false);
        string[] lines = p.Split('\n').Where(l => l.StartsWith("- \"")).ToArray();
        Assert.Equal(200, lines.Length);
        Assert.Equal("- \"Đơn hàng\" <-> \"order\" (English) - note: shop", lines[0]);
        Assert.Equal("- \"khách\" <-> \"khách\" (Vietnamese)", lines[1]);
        Assert.Equal("- \"w197\" <-> \"t197\" (any language)", lines[199]);
        Assert.DoesNotContain("だめ", p);
        Assert.DoesNotContain("blank", p);
        // With only dropped entries left, the glossary section is left out entirely.
        Assert.DoesNotContain("Glossary", Prompts.Build(Settings.CreateDefault(), "vi", "en", null, null, false, g.GetRange(2, 2), false));
    }

    [Fact]
    public void FixAndRewritePromptsKeepTheLanguage()
    {
        Settings s = Settings.CreateDefault();
        // The default fix mode only corrects spelling; polish replaces that instruction with one
        // about natural wording.
        Assert.Contains("Only fix spelling", Prompts.BuildFix(s));
        s.FixMode = "polish";
        string polish = Prompts.BuildFix(s);
        Assert.Contains("sounds natural, fluent and polite", polish);
        Assert.DoesNotContain("Only fix spelling", polish);

        s.ChineseVariant = "traditional";
        // A rewrite keeps the text's language and takes the Chinese variant from settings. The
        // Vietnamese pronoun guidance appears only when the language is vi.
        string rw = Prompts.BuildRewrite(s, "zh");
        Assert.Contains("Rewrite it in Traditional Chinese", rw);
        Assert.Contains("Do not translate it into any other language", rw);
        Assert.DoesNotContain("Vietnamese", rw);
        Assert.Contains("When writing Vietnamese, choose pronouns", Prompts.BuildRewrite(s, "vi"));
    }

    static TranslateRequest Req(string force, string fallback, bool into, bool fix = false)
    {
        // A null force or fallback becomes an empty string, which the checks treat as unset.
        return new TranslateRequest { MyLanguage = "vi", Partner = "zh", ForceTarget = force ?? "", FallbackTarget = fallback ?? "", IntoPartner = into, Fix = fix };
    }

    static TranslateResult Res(string src, string dst, string text)
    {
        return new TranslateResult { Source = src, Target = dst, Translation = text };
    }

    [Theory]
    [InlineData(null, null, false, true, "vi", "ja", "hello", false)]    // a fix is never wrong
    [InlineData("ja", null, false, false, "vi", "en", "hello", true)]    // forced ja, answered en
    [InlineData("ja", null, false, false, "vi", "ja", "こんにちは", false)]
    [InlineData("ja", "vi", false, false, "ja", "vi", "xin chào", false)] // source already forced: fallback ok
    [InlineData("ja", "vi", false, false, "en", "vi", "xin chào", true)]  // fallback only when source is forced
    [InlineData("ja", "vi", false, false, "ja", "en", "hello", true)]
    [InlineData(null, null, false, false, "vi", "fr", "bonjour", true)]   // third language
    [InlineData(null, null, false, false, "zh", "vi", "xin chào", false)]
    [InlineData(null, null, false, false, "vi", "zh", "hello", true)]     // zh in Latin letters
    [InlineData(null, null, false, false, "vi", "", "hello", true)]       // no target: expected zh
    [InlineData(null, null, false, false, "vi", "", "你好", false)]
    [InlineData(null, null, false, false, "vi", "zh", "", false)]
    public void WrongLanguageIsDetected(string force, string fallback, bool into, bool fix, string src, string dst, string text, bool wrong)
    {
        // A fix and an empty answer are never wrong. Otherwise the answer's target is compared
        // with ExpectedTarget and the text's script is checked, so "hello" counts as wrong both as
        // a zh target and with no target, because zh is expected.
        Assert.Equal(wrong, Gemini.WrongLanguage(Req(force, fallback, into, fix), Res(src, dst, text)));
    }

    /// <summary>
    /// A forced target wins unless the source already is that language and a fallback exists, as in
    /// ja/vi with source ja giving vi. With into set, a zh source goes to vi and any other source
    /// goes to zh. Without it, vi goes to zh, others go to vi, and an empty source goes to zh.
    /// </summary>
    [Theory]
    [InlineData("ja", null, false, "ja", "ja")]
    [InlineData("ja", "vi", false, "ja", "vi")]
    [InlineData("ja", "vi", false, "en", "ja")]
    [InlineData(null, null, true, "zh", "vi")]
    [InlineData(null, null, true, "en", "zh")]
    [InlineData(null, null, false, "vi", "zh")]
    [InlineData(null, null, false, "en", "vi")]
    [InlineData(null, null, false, "", "zh")]
    public void ExpectedTargetFollowsThePromptRule(string force, string fallback, bool into, string src, string expected)
    {
        Assert.Equal(expected, Gemini.ExpectedTarget(Req(force, fallback, into), Res(src, "", "x")));
    }

    [Theory]
    [InlineData("zh", "123 !! 😀", true)]
    [InlineData("zh", "hello 你", true)]
    [InlineData("zh", "hello", false)]
    [InlineData("ja", "漢字", true)]
    [InlineData("ja", "カタカナ", true)]
    [InlineData("ja", "hello", false)]
    [InlineData("ko", "안녕", true)]
    [InlineData("ko", "你好", false)]
    [InlineData("en", "héllo", true)]
    [InlineData("en", "привет", false)]
    [InlineData("ru", "привет", true)]
    [InlineData("th", "hello", false)]
    [InlineData("xx", "anything", true)]
    public void ScriptMatchesTheLanguage(string lang, string text, bool ok)
    {
        // Text with no letters passes, and one character of the expected script is enough, as in
        // "hello 你". Accented Latin passes for en, and any text passes for an unknown code.
        Assert.Equal(ok, Gemini.ScriptMatches(lang, text));
    }
}
