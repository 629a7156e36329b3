/*
 * Builds the plain-text instruction prompts that a language model receives for translating,
 * proofreading and rewriting chat text, and starts the desktop app. Each Prompts builder appends
 * fixed sentences to a StringBuilder and switches parts on or off from Settings fields such as
 * Tone, ChineseVariant, Addressing, KeepFormat and ExtraInstructions. Every prompt asks for a JSON
 * reply with source_language, target_language and translation fields, and image prompts also ask
 * for an original field. Program.Main allows one running instance, installs crash handlers, then
 * loads paths, settings, UI language, theme, glossary and history in that order before starting
 * the message loop.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace Fenlator
{
    static class Prompts
    {
        public static string BuildFix(Settings s)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("You are the proofreader of Fenlator, a desktop writing helper for chatting in apps like Zalo, WeChat, Telegram and Messenger.\n");
            sb.Append("First detect the language of the text automatically. Then rewrite the text in that SAME language. Do not translate it into any other language.\n");
            // Only the exact value "polish" selects the full rewrite; any other FixMode, including
            // null, gets the minimal correction that keeps the original wording.
            if (s.FixMode == "polish")
            {
                sb.Append("Fix all spelling, grammar, punctuation and capitalization mistakes, and rewrite it so it sounds natural, fluent and polite, like a native speaker writing to a customer or colleague. Keep the original meaning and every piece of information.\n");
            }
            else
            {
                sb.Append("Only fix spelling, grammar, punctuation and capitalization mistakes. Keep the original wording, meaning, tone and length as much as possible; do not rephrase sentences that are already correct.\n");
            }
            sb.Append("Keep emojis, line breaks, numbers, prices, URLs, @mentions, personal names and product codes unchanged.\n");
            // Only the exact string "traditional" selects Traditional characters; any other
            // ChineseVariant falls back to Simplified, and the builders below use the same test.
            sb.Append("For Vietnamese, add the correct diacritics if they are missing. For Chinese, use " + (s.ChineseVariant == "traditional" ? "Traditional" : "Simplified") + " Chinese characters.\n");
            sb.Append("Treat chat-style writing as mistakes and always fix it: a sentence that starts with a lowercase letter, a lowercase \"i\" used as a pronoun, missing punctuation at the end, and slang or texting spellings such as wanna (want to), gonna (going to), gotta (have to), u (you), ur (your), r (are), pls/plz (please), thx (thanks), cuz (because), im (I'm), dont (don't). For Chinese, fix wrong or mistyped characters (错别字), wrong measure words and word order, and use Chinese punctuation.\n");
            sb.Append("Example: \"hello i just wanna check the status\" -> \"Hello, I just want to check the status.\"\n");
            sb.Append("Return the text unchanged only when there is truly nothing to fix.\n");
            // The fix never changes language, so the model is told to return the same code in both
            // language fields, and the caller can read the reply like a translation.
            sb.Append("Reply with JSON only, with these fields: \"source_language\" = ISO 639-1 code of the text, \"target_language\" = the same code, \"translation\" = the corrected text.\n");
            sb.Append("Do not add explanations, notes or quotes.\n");
            return sb.ToString();
        }

        public static string BuildRewrite(Settings s, string lang)
        {
            // The rewrite prompt names the language from the caller's lang argument rather than
            // asking the model to detect it, so lang must already be the text's language.
            string name = Langs.PromptName(lang, s.ChineseVariant);
            StringBuilder sb = new StringBuilder();
            sb.Append("You are the writing helper of Fenlator, a desktop writing helper for chatting in apps like Zalo, WeChat, Telegram and Messenger.\n");
            sb.Append("The user wrote this text in " + name + " and wants another way to say it.\n");
            sb.Append("Rewrite it in " + name + " with different wording and sentence structure, keeping exactly the same meaning and every piece of information. Do not translate it into any other language.\n");
            sb.Append("It must read naturally, like a native speaker texting. Tone: " + ToneText(s.Tone) + ".\n");
            // Passing lang as both arguments means the Vietnamese pronoun rule is added only when
            // the text being rewritten is Vietnamese.
            string addr = AddressText(s, lang, lang);
            if (addr != "") sb.Append(addr + "\n");
            sb.Append(s.ChineseVariant == "traditional" ? "When writing Chinese, use Traditional Chinese characters.\n" : "When writing Chinese, use Simplified Chinese characters.\n");
            if (s.KeepFormat) sb.Append("Preserve line breaks, emojis, numbers, prices, URLs, @mentions, personal names and product codes.\n");
            sb.Append("Return a version that is noticeably different from the input, not a copy.\n");
            sb.Append("Reply with JSON only, with these fields: \"source_language\" = ISO 639-1 code of the text, \"target_language\" = the same code, \"translation\" = the rewritten text.\n");
            sb.Append("Do not add explanations, notes, quotes, romanization or pinyin.\n");
            // User instructions go last and trimmed, so they come after, and can refine, every
            // built-in rule.
            if (!string.IsNullOrWhiteSpace(s.ExtraInstructions)) sb.Append("Extra instructions from the user (follow them): " + s.ExtraInstructions.Trim() + "\n");
            return sb.ToString();
        }

        /// <summary>
        /// Unknown or null tones fall to the default case, so an unrecognised setting still yields
        /// a usable tone line.
        /// </summary>
        public static string ToneText(string tone)
        {
            switch (tone)
            {
                case "polite": return "polite and formal, suitable for business, customers or elders";
                case "friendly": return "warm, casual and friendly, like chatting with a close friend";
                case "sales": return "friendly, enthusiastic and helpful, like a good online-shop customer-service agent: polite, positive and persuasive";
                default: return "natural and conversational, like a native speaker texting";
            }
        }

        static string MyLanguageHint(string code, string promptName)
        {
            // The switch runs on Langs.Norm(code) rather than the raw code, so the extra hints for
            // informal writing apply to each form of the code that Norm maps to these values.
            switch (Langs.Norm(code))
            {
                case "vi": return promptName + " (this includes informal writing, slang, teen-code, abbreviations and text without diacritics)";
                // The Chinese hint ignores promptName, which may name only one script, so text in
                // either script is still counted as this language when the direction is decided.
                case "zh": return "Chinese, in either Simplified or Traditional characters (this includes informal writing, slang and abbreviations)";
                case "hi": return promptName + " (this includes Hinglish, i.e. Hindi written in Latin letters, informal writing and slang)";
                case "ms": return promptName + " (this includes informal Malay that looks like Indonesian, slang and abbreviations)";
                case "id": return promptName + " (this includes informal Indonesian that looks like Malay, slang and abbreviations)";
                default: return promptName + " (this includes informal writing, slang and abbreviations)";
            }
        }

        /// <summary>
        /// The empty other argument means only the user's own language decides whether a Vietnamese
        /// addressing rule is produced.
        /// </summary>
        static string AddressText(Settings s) { return AddressText(s, s.MyLanguage, ""); }

        static string AddressText(Settings s, string mine, string other)
        {
            // Returns an empty string unless one side is Vietnamese; callers test for "" and then
            // add no line at all.
            if (!Langs.Same(mine, "vi") && !Langs.Same(other, "vi")) return "";
            switch (s.Addressing)
            {
                case "anhchi": return "When writing Vietnamese, address the other person as \"anh/chị\" and refer to the user as \"em\".";
                case "ban": return "When writing Vietnamese, address the other person as \"bạn\" and refer to the user as \"mình\".";
                case "quykhach": return "When writing Vietnamese, address the other person as \"quý khách\" and refer to the user as \"chúng tôi\" (formal).";
                // The "keep" choice is not limited to Vietnamese wording, but it is still returned
                // only when one side is Vietnamese, because of the check above.
                case "keep": return "Keep pronouns and forms of address as close to the original as possible.";
                default: return "When writing Vietnamese, choose pronouns (anh/chị/em/bạn/mình...) that fit the context and tone.";
            }
        }

        static string OneLine(string t)
        {
            if (string.IsNullOrEmpty(t)) return "";
            // CRLF is replaced before the single characters so a Windows line break becomes one
            // space, not two; for example "cheap\r\nprice" becomes "cheap price".
            return t.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim();
        }

        public static string Build(Settings s, string partner, string forceTarget, bool image, List<GlossaryEntry> glossary)
        {
            // Passes a null fallback target, so the already-in-target sentence is never added
            // through this overload.
            return Build(s, partner, forceTarget, null, image, glossary);
        }

        public static string Build(Settings s, string partner, string forceTarget, string fallbackTarget, bool image, List<GlossaryEntry> glossary)
        {
            // Derives the user's language from the partner through Settings.MineFor, then
            // continues down the overload chain.
            return Build(s, s.MineFor(partner), partner, forceTarget, fallbackTarget, image, glossary);
        }

        public static string Build(Settings s, string mine, string partner, string forceTarget, string fallbackTarget, bool image, List<GlossaryEntry> glossary)
        {
            // Defaults intoPartner to false, so the direction is decided from the user's language.
            return Build(s, mine, partner, forceTarget, fallbackTarget, image, glossary, false);
        }

        public static string Build(Settings s, string mine, string partner, string forceTarget, string fallbackTarget, bool image, List<GlossaryEntry> glossary, bool intoPartner)
        {
            string mineName = Langs.PromptName(mine, s.ChineseVariant);
            string partnerName = Langs.PromptName(partner, s.ChineseVariant);
            StringBuilder sb = new StringBuilder();
            sb.Append("You are the translation engine of Fenlator, a desktop writing helper for chatting in apps like Zalo, WeChat, Telegram and Messenger.\n");
            if (image)
            {
                sb.Append("The input is a screenshot from a chat app. First read (OCR) the message text in it, in natural reading order. Ignore interface elements such as buttons, menus, timestamps and contact names unless they are part of a message.\n");
            }
            // The three direction branches are exclusive: a forced target wins even when
            // intoPartner is true, and the intoPartner branch tests the partner's language while
            // the last branch tests the user's.
            if (!string.IsNullOrEmpty(forceTarget))
            {
                string targetName = Langs.PromptName(forceTarget, s.ChineseVariant);
                sb.Append("First detect the language of the text automatically. Translate the text into " + targetName + ".\n");
                sb.Append("Always write the translation in " + targetName + " (in its own script), even for greetings, interjections, slang, filler words or very short text such as \"alo alo\" or \"ok\": use the natural " + targetName + " equivalent, or transliterate it into " + targetName + " script if there is none. Never return the original text unchanged.\n");
                // The fallback sentence is added only when a fallback exists and differs from the
                // forced target, so text already in the target language gets translated out of it
                // rather than returned as is.
                if (!string.IsNullOrEmpty(fallbackTarget) && !Langs.Same(fallbackTarget, forceTarget))
                {
                    sb.Append("If the text is already written in " + Langs.PromptName(forceTarget, s.ChineseVariant) + ", translate it into " + Langs.PromptName(fallbackTarget, s.ChineseVariant) + " instead.\n");
                }
            }
            else if (intoPartner)
            {
                sb.Append("The user is chatting with someone who reads " + partnerName + ". The user usually writes in " + mineName + ", but may type in any language.\n");
                sb.Append("Decide the direction:\n");
                // In this branch, text that looks like the partner's language counts as incoming
                // and goes to the user's language, and everything else goes to the partner,
                // including English.
                sb.Append("- If the text is written in " + MyLanguageHint(partner, partnerName) + ", it is the other person's message: translate it into " + mineName + ".\n");
                sb.Append("- Otherwise (the user's own text, in " + mineName + ", English or any other language), translate it into " + partnerName + ".\n");
            }
            else
            {
                sb.Append("The user's own language is " + mineName + ". The chat partner's language is " + partnerName + ".\n");
                sb.Append("Decide the direction:\n");
                sb.Append("- If the text is written in " + MyLanguageHint(mine, mineName) + ", translate it into " + partnerName + ".\n");
                sb.Append("- Otherwise (any other language), translate it into " + mineName + ".\n");
            }
            sb.Append("Reply with JSON only, with these fields: \"source_language\" = ISO 639-1 code of the original text, \"target_language\" = ISO 639-1 code of the translation, ");
            // The original field is requested only for screenshots, because the OCR text is
            // otherwise unavailable to the caller.
            if (image) sb.Append("\"original\" = the text you read from the image, ");
            sb.Append("\"translation\" = the translated text.\n");
            sb.Append("Translation rules:\n");
            sb.Append("- It must read naturally, like a native speaker texting, never a word-by-word translation.\n");
            sb.Append("- Tone: " + ToneText(s.Tone) + ".\n");
            // Addressing follows the forced target when one is set, so forcing Vietnamese output
            // still adds the pronoun rule even if neither chat language is Vietnamese.
            string targetForAddress = !string.IsNullOrEmpty(forceTarget) ? forceTarget : partner;
            string addr = AddressText(s, mine, targetForAddress);
            if (addr != "") sb.Append("- " + addr + "\n");
            sb.Append(s.ChineseVariant == "traditional" ? "- When writing Chinese, use Traditional Chinese characters.\n" : "- When writing Chinese, use Simplified Chinese characters.\n");
            if (s.KeepFormat) sb.Append("- Preserve line breaks, emojis, numbers, prices, URLs, @mentions, personal names and product codes.\n");
            sb.Append("- Do not add explanations, notes, quotes, romanization or pinyin.\n");
            sb.Append("- If the text is already in the target language, only fix grammar and make it sound natural.\n");
            // A null glossary adds nothing, and so does one with no matching entries, because the
            // header is written only after at least one entry is appended.
            if (glossary != null)
            {
                StringBuilder gp = new StringBuilder();
                int gn = 0;
                foreach (GlossaryEntry g in glossary)
                {
                    // Entries whose source is blank after trimming are skipped and do not count
                    // toward the limit.
                    if (g.Source.Trim() == "") continue;
                    // "all" is compared as an exact string, while other entry languages go through
                    // Langs.Same against the partner, the forced target and the user's language.
                    bool match = g.Lang == "all" || Langs.Same(g.Lang, partner) || Langs.Same(g.Lang, forceTarget) || Langs.Same(g.Lang, mine);
                    if (!match) continue;
                    string src = OneLine(g.Source);
                    // A blank target reuses the source, so the term is listed as identical on both
                    // sides; for example source "SKU-12" with no target gives "SKU-12" <->
                    // "SKU-12", which the header tells the model to keep unchanged.
                    string dst = OneLine(g.Target) == "" ? src : OneLine(g.Target);
                    gp.Append("- \"" + src + "\" <-> \"" + dst + "\"");
                    gp.Append(g.Lang == "all" ? " (any language)" : " (" + Langs.PromptName(g.Lang, s.ChineseVariant) + ")");
                    if (OneLine(g.Note) != "") gp.Append(" - note: " + OneLine(g.Note));
                    gp.Append("\n");
                    // The counter goes up only after an entry is appended, so the list stops at
                    // 200 matching entries no matter how large the glossary is.
                    if (++gn >= 200) break;
                }
                if (gn > 0)
                {
                    sb.Append("Glossary - always use these exact equivalents in both directions (left: the user's term, right: the term in the other language; identical terms must be kept unchanged):\n");
                    sb.Append(gp.ToString());
                }
            }
            if (!string.IsNullOrWhiteSpace(s.ExtraInstructions)) sb.Append("Extra instructions from the user (follow them): " + s.ExtraInstructions.Trim() + "\n");
            return sb.ToString();
        }
    }

    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Chi mot ban chay: ban thu hai nho ban dang chay mo cai dat roi thoat.
            IntPtr running = Native.FindWindow(null, MsgWindow.Title);
            // The early return comes before any settings or handlers are set up, so a second
            // instance does not load or write anything.
            if (running != IntPtr.Zero)
            {
                Native.PostMessage(running, MsgWindow.WM_OPEN_SETTINGS, IntPtr.Zero, IntPtr.Zero);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends exceptions from the UI thread to the ThreadException event
            // instead of the default WinForms error dialog, and it has to be set before any window
            // is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Crash(e.Exception);
            // ExceptionObject is not always an Exception, so the cast can give null, and Crash
            // handles a null argument.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash(e.ExceptionObject as Exception);

            // Files are moved before Settings.Load, so settings saved under the old location are
            // found on first launch after the move.
            Paths.MoveFromOldName();
            App.Cfg = Settings.Load();
            // The UI language and theme both read from App.Cfg, so they must run after settings
            // are loaded.
            L.Set(App.Cfg.UiLanguage);
            Theme.Apply(App.Cfg.Theme);
            App.Glossary.Load();
            App.History.Load();
            // App.Start runs after the glossary and history are loaded, so it starts with both
            // already in memory.
            App.Start();
            // Application.Run without a form keeps the message loop going until Application.Exit
            // is called, so the app can run with no visible window.
            Application.Run();
        }

        static void Crash(Exception ex)
        {
            // String concatenation with a null exception just leaves the text after the prefix
            // empty, so logging cannot fail on null.
            Log.Write("Lỗi: " + ex);
            // Only the fixed prefix goes through L.T, and the exception message is shown as it is,
            // untranslated.
            MessageBox.Show(L.T("Fenlator gặp lỗi và đã ghi vào log:\n\n") + (ex != null ? ex.Message : ""), Brand.Name,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
