/*
 * Translates a request through Gemini generateContent calls and judges whether each reply is in
 * the expected language and script. Translate orders the chosen models and runs up to two TryModel
 * tasks at once, starting another model after about seven seconds or when one fails. TryModel
 * steps through three request configurations (Call), retrying a model for wrong language, garbled
 * script or a dropped connection, and records cooldowns, 404s and the configuration that worked in
 * static tables shared by all threads under one lock. Failures come back as flags that Translate
 * merges into one localized error message; CheckKey validates a key separately by listing models.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fenlator
{
    internal static class Gemini
    {
        /// <summary>
        /// The environment variable overrides the endpoint root; model requests append
        /// "/{model}:generateContent" and CheckKey queries the root itself.
        /// </summary>
        private static readonly string Base = Environment.GetEnvironmentVariable("FENLATOR_GEMINI_BASE") ?? "https://generativelanguage.googleapis.com/v1beta/models";
        /// <summary>
        /// Per-model time before which the model is sorted behind others by Order, set on 429, 5xx
        /// and timeouts.
        /// </summary>
        private static readonly Dictionary<string, DateTime> coolUntil = new Dictionary<string, DateTime>();
        /// <summary>
        /// Guards coolUntil, missing and startAttempt, which concurrent TryModel tasks read and
        /// write.
        /// </summary>
        private static readonly object coolGate = new object();
        /// <summary>
        /// Models that answered 404; Order drops them for the rest of the process.
        /// </summary>
        private static readonly HashSet<string> missing = new HashSet<string>();
        /// <summary>
        /// First attempt level per model: once a later configuration has succeeded after 400s,
        /// later calls start there instead of at 0.
        /// </summary>
        private static readonly Dictionary<string, int> startAttempt = new Dictionary<string, int>();

        private static void Cool(string model, TimeSpan t)
        {
            // Uses local wall-clock time, the same clock Order compares against.
            lock (coolGate) coolUntil[model] = DateTime.Now + t;
        }

        /// <summary>
        /// Dedups the list, removes missing models and moves cooling ones to the end while keeping
        /// relative order. Example: [a, b, a, c] with b cooling and c missing gives [a, b]. If
        /// every model is filtered out, the input list is returned unchanged so there is still
        /// something to try.
        /// </summary>
        private static List<string> Order(List<string> models)
        {
            var fresh = new List<string>();
            var cooling = new List<string>();
            lock (coolGate)
            {
                foreach (var m in models)
                {
                    if (fresh.Contains(m) || cooling.Contains(m) || missing.Contains(m)) continue;
                    DateTime until;
                    if (coolUntil.TryGetValue(m, out until) && until > DateTime.Now) cooling.Add(m);
                    else fresh.Add(m);
                }
            }
            fresh.AddRange(cooling);
            if (fresh.Count == 0) fresh.AddRange(models);
            return fresh;
        }

        /// <summary>
        /// A result from a Fix request, a null result or an empty translation is never called
        /// wrong. Otherwise the declared target language is checked first, then the translation's
        /// script against the declared target, or against ExpectedTarget when the model declared
        /// none.
        /// </summary>
        public static bool WrongLanguage(TranslateRequest req, TranslateResult r)
        {
            if (req.Fix || r == null || string.IsNullOrEmpty(r.Translation)) return false;
            var wanted = ExpectedTarget(req, r);
            var got = Langs.Norm(r.Target);
            if (!string.IsNullOrEmpty(req.ForceTarget))
            {
                var forced = Langs.Norm(req.ForceTarget);
                var sourceIsForced = Langs.Same(r.Source, forced);
                // With a forced target, a declared target other than the forced one is wrong,
                // except when the source already is the forced language and the model went to the
                // fallback instead.
                if (got != "" && got != forced && (!sourceIsForced || !Langs.Same(got, req.FallbackTarget))) return true;
            }
            else if (got != "" && !Langs.Same(got, req.Partner) && !Langs.Same(got, req.MyLanguage))
            {
                return true;
            }
            return !ScriptMatches(got != "" ? got : wanted, r.Translation);
        }

        /// <summary>
        /// Picks the language the reply should be in. Example: MyLanguage vi, Partner km, source km
        /// gives vi; source vi gives km; unknown source gives km. With ForceTarget th and source
        /// th, a non-empty FallbackTarget wins. IntoPartner flips to MyLanguage only when the text
        /// already is in the partner's language.
        /// </summary>
        public static string ExpectedTarget(TranslateRequest req, TranslateResult r)
        {
            if (!string.IsNullOrEmpty(req.ForceTarget))
            {
                var forced = Langs.Norm(req.ForceTarget);
                if (r != null && Langs.Same(r.Source, forced) && !string.IsNullOrEmpty(req.FallbackTarget))
                    return Langs.Norm(req.FallbackTarget);
                return forced;
            }
            if (req.IntoPartner) return r != null && Langs.Same(r.Source, req.Partner) ? Langs.Norm(req.MyLanguage) : Langs.Norm(req.Partner);
            if (r != null && r.Source != "" && !Langs.Same(r.Source, req.MyLanguage)) return Langs.Norm(req.MyLanguage);
            return Langs.Norm(req.Partner);
        }

        /// <summary>
        /// True when the text contains at least one character of the language's script; the ranges
        /// are Unicode blocks. Empty text, text without letters and languages not listed all pass,
        /// so only listed languages can fail.
        /// </summary>
        public static bool ScriptMatches(string lang, string text)
        {
            if (string.IsNullOrEmpty(text)) return true;
            var hasLetter = false;
            foreach (var c in text) if (char.IsLetter(c)) { hasLetter = true; break; }
            if (!hasLetter) return true;
            Func<int, int, bool> any = (lo, hi) =>
            {
                foreach (var c in text) if (c >= lo && c <= hi) return true;
                return false;
            };
            switch (Langs.Norm(lang))
            {
                case "km": return any(0x1780, 0x17FF);
                case "th": return any(0x0E00, 0x0E7F);
                case "lo": return any(0x0E80, 0x0EFF);
                case "my": return any(0x1000, 0x109F);
                case "hi": return any(0x0900, 0x097F);
                // Korean passes on Hangul syllables or Hangul Jamo; Japanese on kana or CJK
                // ideographs.
                case "ko": return any(0xAC00, 0xD7AF) || any(0x1100, 0x11FF);
                case "ja": return any(0x3040, 0x30FF) || any(0x4E00, 0x9FFF);
                case "zh": return any(0x4E00, 0x9FFF);
                case "ru": case "uk": return any(0x0400, 0x04FF);
                case "ar": return any(0x0600, 0x06FF);
                // Latin-script languages only need one ASCII letter, so accented-only text would
                // fail here.
                case "vi": case "en": case "id": case "ms": case "tl": case "fr":
                case "de": case "es": case "pt": case "it": case "nl": case "tr": case "pl":
                    foreach (var c in text) if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) return true;
                    return false;
                default: return true;
            }
        }

        /// <summary>
        /// Flags text from one script that uses many characters of the first range of its pair but
        /// none of the second. Example: 12 characters in 0x1780–0x17B3 and none in 0x17B4–0x17DD
        /// returns true; a single character from the second range clears that band. Fewer than ten
        /// hits never flags.
        /// </summary>
        public static bool LooksBroken(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            var bands = new int[][] {
                new int[]{0x1780,0x17B3, 0x17B4,0x17DD},
                new int[]{0x0E01,0x0E30, 0x0E31,0x0E4E},
                new int[]{0x0E81,0x0EB0, 0x0EB1,0x0ECD},
                new int[]{0x1000,0x102A, 0x102B,0x103E},
                new int[]{0x0905,0x0939, 0x093A,0x094F},
            };
            foreach (var b in bands)
            {
                int own = 0, other = 0;
                foreach (var c in s)
                {
                    if (c >= b[0] && c <= b[1]) own++;
                    else if (c >= b[2] && c <= b[3]) other++;
                }
                if (own >= 10 && other == 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Detects a target-script reply polluted by another script: Thai characters in Lao text,
        /// Lao characters in Thai text, or short lowercase ASCII runs touching a script character.
        /// Languages other than the five listed always return false.
        /// </summary>
        public static bool MixedScript(string lang, string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            int lo, hi;
            switch (Langs.Norm(lang))
            {
                case "km": lo = 0x1780; hi = 0x17FF; break;
                case "th": lo = 0x0E00; hi = 0x0E7F; break;
                case "lo": lo = 0x0E80; hi = 0x0EFF; break;
                case "my": lo = 0x1000; hi = 0x109F; break;
                case "hi": lo = 0x0900; hi = 0x097F; break;
                default: return false;
            }
            var lang2 = Langs.Norm(lang);
            foreach (var c in text)
            {
                if (lang2 == "lo" && c >= 0x0E01 && c <= 0x0E5B) return true;
                if (lang2 == "th" && c >= 0x0E81 && c <= 0x0EDF) return true;
            }
            // Scans maximal ASCII letter runs; a run of at most four lowercase letters with a
            // script character right before or after it counts. Example: a Khmer letter followed
            // by "ka" returns true, while "Hello" (capital) or "hello" (five letters) is skipped.
            for (int i = 0; i < text.Length; i++)
            {
                if (!IsAsciiLetter(text[i])) continue;
                var j = i; var lower = true;
                while (j < text.Length && IsAsciiLetter(text[j]))
                {
                    if (text[j] < 'a') lower = false;
                    j++;
                }
                var embedded = (i > 0 && text[i - 1] >= lo && text[i - 1] <= hi) ||
                               (j < text.Length && text[j] >= lo && text[j] <= hi);
                if (lower && j - i <= 4 && embedded) return true;
                i = j;
            }
            return false;
        }

        private static bool IsAsciiLetter(char c) { return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'); }

        /// <summary>
        /// A 429 whose body mentions "PerDay" or "billing" is treated as a daily quota; any other
        /// 429 is treated as a per-minute limit.
        /// </summary>
        private static bool IsDailyQuota(GeminiException ex)
        {
            return ex.Body != null && (ex.Body.IndexOf("PerDay", StringComparison.OrdinalIgnoreCase) >= 0
                || ex.Body.IndexOf("billing", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Gives a copy whose SystemPrompt can be changed for one retry without touching the
        /// caller's request.
        /// </summary>
        private static TranslateRequest Clone(TranslateRequest q)
        {
            return (TranslateRequest)q.MemberwiseCloneCopy();
        }

        /// <summary>
        /// What one model run produced: a result, or an error with flags telling Translate why it
        /// failed.
        /// </summary>
        private class Outcome
        {
            public TranslateResult Result;
            public Exception Error;
            public bool KeyProblem;
            public bool QuotaDay;
            public bool QuotaMinute;
            public bool Overloaded;
            public bool TimedOut;
            public bool Net;
        }

        /// <summary>
        /// Runs one model through up to three attempt levels starting at the stored startAttempt,
        /// within the shared deadline. Each retry for wrong language, broken text or a transient
        /// socket error is allowed once and decrements attempt, so it repeats the same request
        /// configuration. The outcome carries either a result, possibly marked LangMismatch or
        /// Flawed, or an error plus flags.
        /// </summary>
        private static Outcome TryModel(TranslateRequest req, string model, Stopwatch sw, int deadline, int perTry)
        {
            var o = new Outcome();
            var image = req.Png != null;
            var socketRetried = false;
            var brokenTextRetried = false;
            var wrongLangRetried = false;
            var f = req;
            int from;
            lock (coolGate) { int a; from = startAttempt.TryGetValue(model, out a) ? a : 0; }
            for (var attempt = from; attempt < 3; attempt++)
            {
                var left = deadline - (int)sw.ElapsedMilliseconds;
                // Under three seconds left the attempt is not made, so no request starts that the
                // deadline would cut short.
                if (left < 3000)
                {
                    o.TimedOut = true;
                    if (o.Error == null) o.Error = new Exception(L.T("Quá thời gian chờ"));
                    return o;
                }
                try
                {
                    // Each call's timeout is capped by what remains of the overall deadline.
                    var r = Call(f, model, attempt, Math.Min(perTry, left));
                    if (attempt > from) lock (coolGate) startAttempt[model] = attempt;
                    if (WrongLanguage(req, r))
                    {
                        if (!wrongLangRetried)
                        {
                            wrongLangRetried = true;
                            var wanted = ExpectedTarget(req, r);
                            f = Clone(req);
                            // The retry reuses the original prompt plus an instruction naming the
                            // expected language, so the retry text is not appended twice.
                            f.SystemPrompt = req.SystemPrompt + "\nIMPORTANT: the \"translation\" field MUST be written in " + Langs.PromptName(wanted, "") + " (ISO code \"" + wanted + "\"), using its own script. Do not answer in English or in any other language, and never return the original text unchanged: for greetings, slang or very short text use the natural equivalent in that language or transliterate it. Set \"target_language\" to \"" + wanted + "\".\n";
                            attempt--;
                            continue;
                        }
                        // After the retry still fails, the result is kept but marked, and
                        // Translate treats it like a flawed answer.
                        r.LangMismatch = true;
                    }
                    var broken = LooksBroken(r.Translation);
                    // MixedScript judges the declared target, or the expected target when none was
                    // declared; it is skipped when the text already looks broken.
                    var mixed = !broken && MixedScript(Langs.Norm(r.Target) != "" ? r.Target : ExpectedTarget(req, r), r.Translation);
                    if (broken || mixed)
                    {
                        o.Error = new Exception(L.F("AI trả về chữ bị lỗi ({0})", model));
                        if (!brokenTextRetried)
                        {
                            brokenTextRetried = true;
                            attempt--;
                            continue;
                        }
                        // Only mixed text is returned as a flawed result; broken text returns just
                        // the error. Error stays set in both cases, but Translate checks Result
                        // first.
                        if (mixed) { r.Model = model; r.Ms = sw.ElapsedMilliseconds; r.Image = image; r.Flawed = true; o.Result = r; }
                        return o;
                    }
                    r.Model = model;
                    r.Ms = sw.ElapsedMilliseconds;
                    r.Image = image;
                    o.Result = r;
                    return o;
                }
                catch (GeminiException ex)
                {
                    o.Error = ex;
                    if (IsKeyProblem(ex)) { o.KeyProblem = true; return o; }
                    // A 400 that is not a key problem moves to the next attempt level, which sends
                    // fewer generation options (see Call).
                    if (ex.Status == 400) continue;
                    if (ex.Status == 404) { lock (coolGate) missing.Add(model); return o; }
                    if (ex.Status == 429)
                    {
                        var daily = IsDailyQuota(ex);
                        if (daily) o.QuotaDay = true; else o.QuotaMinute = true;
                        // Daily quota cools the model for 60 minutes, per-minute limits for 60
                        // seconds.
                        Cool(model, daily ? TimeSpan.FromMinutes(60) : TimeSpan.FromSeconds(60));
                    }
                    else if (ex.Status >= 500)
                    {
                        o.Overloaded = true;
                        Cool(model, TimeSpan.FromMinutes(2));
                    }
                    // Other statuses, including the status 0 thrown by ParseResponse for blocked
                    // or empty replies, end this model without a cooldown.
                    return o;
                }
                catch (WebException ex)
                {
                    o.Error = new Exception(NetMessage(ex), ex);
                    // A timeout is not retried on this model; it cools for two minutes so Order
                    // tries others first next time.
                    if (ex.Status == WebExceptionStatus.Timeout)
                    {
                        o.TimedOut = true;
                        Cool(model, TimeSpan.FromMinutes(2));
                        return o;
                    }
                    o.Net = true;
                    if (!socketRetried && Transient(ex))
                    {
                        socketRetried = true;
                        attempt--;
                        continue;
                    }
                    return o;
                }
                catch (Exception ex)
                {
                    o.Error = ex;
                    return o;
                }
            }
            // Reached only after a 400 on the last attempt level; Error holds that exception.
            return o;
        }

        /// <summary>
        /// Deadlines are 45 s for text and 75 s for screenshots, with 30 s or 45 s per request. At
        /// most two models run at once; a clean result returns immediately, a mismatched or flawed
        /// one is kept while others are tried, and a key problem aborts everything.
        /// </summary>
        public static TranslateResult Translate(TranslateRequest req)
        {
            var sw = Stopwatch.StartNew();
            var image = req.Png != null;
            var deadline = image ? 75000 : 45000;
            var perTry = image ? 45000 : 30000;
            var models = Order(req.Models);
            if (models.Count == 0) throw new Exception(L.T("Chưa chọn model AI nào"));
            var running = new List<Task<Outcome>>();
            var next = 0;
            // Each call starts the next model in order; callers check next < models.Count before
            // calling.
            Func<Task<Outcome>> start = () =>
            {
                var m = models[next++];
                return Task.Run(() => TryModel(req, m, sw, deadline, perTry));
            };
            running.Add(start());
            var startedAt = (int)sw.ElapsedMilliseconds;
            Exception lastError = null;
            TranslateResult flawed = null;
            var nFlawed = 0;
            var quotaDay = false;
            var quotaMin = false;
            var overloaded = false;
            var timedOut = false;
            var net = false;
            while (running.Count > 0)
            {
                var left = deadline - (int)sw.ElapsedMilliseconds;
                if (left <= 0) { timedOut = true; break; }
                // While another model could start, wait only until seven seconds after the last
                // start (at least 50 ms); otherwise wait for whatever time remains. Example: last
                // start at 2 s, now 6 s gives a 3 s wait.
                var gap = next < models.Count && running.Count < 2
                    ? Math.Max(50, Math.Min(left, 7000 - ((int)sw.ElapsedMilliseconds - startedAt)))
                    : left;
                var idx = Task.WaitAny(running.ToArray(), gap);
                // Nothing finished in time, so a second model is started alongside the slow one.
                if (idx < 0)
                {
                    if (next < models.Count && running.Count < 2) { running.Add(start()); startedAt = (int)sw.ElapsedMilliseconds; }
                    continue;
                }
                var o = running[idx].Result;
                running.RemoveAt(idx);
                // A result that passed both the language check and the script check wins at once,
                // even if another task is still running.
                if (o.Result != null && !o.Result.LangMismatch && !o.Result.Flawed) return o.Result;
                if (o.Result != null)
                {
                    if (flawed == null) flawed = o.Result;
                    nFlawed++;
                    // Up to three imperfect results trigger another model; once none is running,
                    // the first imperfect one is returned.
                    if (nFlawed < 3 && next < models.Count && running.Count < 2) { running.Add(start()); startedAt = (int)sw.ElapsedMilliseconds; }
                    else if (running.Count <= 0) return flawed;
                    continue;
                }
                // A bad key fails on every model, so trying more is pointless.
                if (o.KeyProblem) throw o.Error;
                lastError = o.Error ?? lastError;
                // Flags are merged across models so the final message reflects every failure, not
                // just the last.
                quotaDay |= o.QuotaDay; quotaMin |= o.QuotaMinute; overloaded |= o.Overloaded; timedOut |= o.TimedOut; net |= o.Net;
                if (next < models.Count && running.Count < 2) { running.Add(start()); startedAt = (int)sw.ElapsedMilliseconds; }
            }
            // On deadline break or after all runs end, an imperfect answer beats an error. Tasks
            // still running are not awaited and their outcomes are dropped.
            if (flawed != null) return flawed;
            // Daily quota is reported when it coincides with overload, timeout or a minute limit,
            // or when no network error occurred; with overload or timeout the message points at
            // busy fallback models.
            if (quotaDay && (overloaded || timedOut || quotaMin || !net))
                throw new Exception(overloaded || timedOut ? L.T("API key đã hết lượt miễn phí hôm nay ở model chính, các model dự phòng thì Google đang quá tải. Thử lại sau ít phút") : L.T("API key đã hết lượt miễn phí hôm nay (lượt sẽ có lại vào khoảng 14–15 giờ chiều giờ Việt Nam)"), lastError);
            if (overloaded || timedOut) throw new Exception(L.T("Google Gemini đang quá tải, phản hồi rất chậm. Thử lại sau ít phút"), lastError);
            if (quotaMin) throw new Exception(L.T("Gửi quá nhanh, hết lượt miễn phí trong phút này. Đợi khoảng 1 phút rồi thử lại"), lastError);
            if (lastError != null) throw lastError;
            throw new Exception(L.T("Không dịch được, thử lại nhé"));
        }

        /// <summary>
        /// Connection-level failures that qualify for the single same-attempt retry in TryModel;
        /// timeouts are handled separately there.
        /// </summary>
        private static bool Transient(WebException ex)
        {
            switch (ex.Status)
            {
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.PipelineFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.SecureChannelFailure:
                case WebExceptionStatus.KeepAliveFailure:
                    return true;
                default: return false;
            }
        }

        private static void Fresh(HttpWebRequest req)
        {
            // Keep-alive is off so each request opens its own connection instead of reusing one
            // that may have been dropped.
            req.KeepAlive = false;
            req.ProtocolVersion = HttpVersion.Version11;
        }

        /// <summary>
        /// 401 and 403 always count; a 400 counts only when its body names the API key.
        /// </summary>
        private static bool IsKeyProblem(GeminiException ex)
        {
            if (ex.Status == 401 || ex.Status == 403) return true;
            return ex.Status == 400 && ex.Body != null
                && (ex.Body.IndexOf("API_KEY", StringComparison.Ordinal) >= 0
                    || ex.Body.IndexOf("API key not valid", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Builds the responseSchema for structured JSON output; "original" is added only for
        /// screenshots, where the model must return the text it read.
        /// </summary>
        private static object Schema(bool image)
        {
            var props = new Dictionary<string, object>();
            props["source_language"] = new Dictionary<string, object> { { "type", "STRING" } };
            props["target_language"] = new Dictionary<string, object> { { "type", "STRING" } };
            if (image) props["original"] = new Dictionary<string, object> { { "type", "STRING" } };
            props["translation"] = new Dictionary<string, object> { { "type", "STRING" } };
            var required = new List<object> { "source_language", "target_language" };
            if (image) required.Add("original");
            required.Add("translation");
            return new Dictionary<string, object>
            {
                { "type", "OBJECT" },
                { "properties", props },
                { "required", required }
            };
        }

        /// <summary>
        /// Attempt 0 asks for schema-constrained JSON with a zero thinking budget, attempt 1 drops
        /// the thinking config, attempt 2 drops the JSON options too. ParseResponse still accepts
        /// plain text, so each lower level only loosens what the request enforces.
        /// </summary>
        private static TranslateResult Call(TranslateRequest req, string model, int attempt, int timeoutMs)
        {
            var image = req.Png != null;
            var gen = new Dictionary<string, object>();
            gen["temperature"] = 0.3;
            if (attempt < 2)
            {
                gen["responseMimeType"] = "application/json";
                gen["responseSchema"] = Schema(image);
            }
            if (attempt == 0)
            {
                gen["thinkingConfig"] = new Dictionary<string, object> { { "thinkingBudget", 0 } };
            }
            object content;
            if (image)
            {
                // Screenshots are sent as inline base64 PNG followed by a fixed instruction; the
                // user text is not sent.
                content = new List<object>
                {
                    new Dictionary<string, object> { { "inline_data", new Dictionary<string, object> {
                        { "mime_type", "image/png" },
                        { "data", Convert.ToBase64String(req.Png) } } } },
                    new Dictionary<string, object> { { "text", "Read the chat text in this screenshot and translate it." } }
                };
            }
            else content = new List<object> { new Dictionary<string, object> { { "text", req.Text } } };
            var body = new Dictionary<string, object>();
            body["systemInstruction"] = new Dictionary<string, object> {
                { "parts", new List<object> { new Dictionary<string, object> { { "text", req.SystemPrompt } } } } };
            body["contents"] = new List<object> { new Dictionary<string, object> {
                { "role", "user" }, { "parts", content } } };
            body["generationConfig"] = gen;
            var resp = Post(model, req.ApiKey, Json.WriteCompact(body), timeoutMs);
            // For screenshots the original starts empty and is filled only if the reply contains
            // an "original" field.
            return ParseResponse(resp, image ? "" : req.Text);
        }

        private static string Post(string model, string key, string json, int timeoutMs)
        {
            // The model name is escaped because it becomes a path segment.
            var req = (HttpWebRequest)WebRequest.Create(Base + "/" + Uri.EscapeDataString(model) + ":generateContent");
            req.Method = "POST";
            Fresh(req);
            req.ContentType = "application/json; charset=utf-8";
            req.UserAgent = "Fenlator/2.9";
            req.Headers["x-goog-api-key"] = key;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            var bytes = Encoding.UTF8.GetBytes(json);
            using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            return ReadResponse(req, model);
        }

        /// <summary>
        /// HTTP error responses become GeminiException with the status, a localized message and the
        /// raw body; a WebException without a response (DNS, socket, timeout) is rethrown unchanged
        /// for TryModel's network handling.
        /// </summary>
        private static string ReadResponse(HttpWebRequest req, string model)
        {
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (WebException ex)
            {
                var resp = ex.Response as HttpWebResponse;
                if (resp == null) throw;
                string body;
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) body = sr.ReadToEnd();
                var code = (int)resp.StatusCode;
                throw new GeminiException(code, Friendly(code, body, model), body);
            }
        }

        /// <summary>
        /// Reads the first candidate and concatenates its text parts, skipping parts marked as
        /// thoughts. JSON with a "translation" field supplies translation, languages and original;
        /// any other text is used whole as the translation. Missing candidates, missing parts or
        /// empty text throw GeminiException with status 0.
        /// </summary>
        private static TranslateResult ParseResponse(string resp, string original)
        {
            var root = Json.Obj(Json.Parse(resp));
            var cands = root != null && root.ContainsKey("candidates") ? root["candidates"] as System.Collections.IList : null;
            if (cands == null || cands.Count == 0)
            {
                var reason = "";
                var fb = root != null && root.ContainsKey("promptFeedback") ? Json.Obj(root["promptFeedback"]) : null;
                if (fb != null) reason = Json.GetStr(fb, "blockReason", "");
                // With no candidates, the prompt feedback's block reason is shown when present.
                throw new GeminiException(0, reason != "" ? L.F("AI không trả kết quả (bị chặn: {0})", reason) : L.T("AI không trả kết quả"), resp);
            }
            var cand = Json.Obj(cands[0]);
            var content = cand != null && cand.ContainsKey("content") ? Json.Obj(cand["content"]) : null;
            var parts = content != null && content.ContainsKey("parts") ? content["parts"] as System.Collections.IList : null;
            if (parts == null)
                throw new GeminiException(0, L.F("AI không trả kết quả ({0})", cand != null ? Json.GetStr(cand, "finishReason", "?") : "?"), resp);
            var sb = new StringBuilder();
            foreach (var p in parts)
            {
                var part = Json.Obj(p);
                if (part != null && part.ContainsKey("text") && !Json.GetBool(part, "thought", false))
                    sb.Append(Convert.ToString(part["text"]));
            }
            var text = sb.ToString().Trim();
            if (text == "") throw new GeminiException(0, L.T("AI trả về rỗng"), resp);
            var r = new TranslateResult();
            r.Original = original;
            var parsed = TryJson(text);
            if (parsed != null && parsed.ContainsKey("translation"))
            {
                r.Translation = Json.GetStr(parsed, "translation", "").Trim();
                r.Source = Langs.Norm(Json.GetStr(parsed, "source_language", ""));
                r.Target = Langs.Norm(Json.GetStr(parsed, "target_language", ""));
                var o = Json.GetStr(parsed, "original", "").Trim();
                if (o != "") r.Original = o;
            }
            else r.Translation = text;
            if (r.Translation == "") throw new GeminiException(0, L.T("AI trả về rỗng"), resp);
            return r;
        }

        /// <summary>
        /// Strips a Markdown code fence, then parses the span from the first "{" to the last "}".
        /// Example: "```json\n{...}\n```" drops the first line and the trailing fence, leaving
        /// "{...}". No braces or a parse error returns null.
        /// </summary>
        private static Dictionary<string, object> TryJson(string t)
        {
            t = t.Trim();
            if (t.StartsWith("```"))
            {
                var nl = t.IndexOf('\n');
                if (nl > 0) t = t.Substring(nl + 1);
                var fence = t.LastIndexOf("```", StringComparison.Ordinal);
                if (fence >= 0) t = t.Substring(0, fence);
                t = t.Trim();
            }
            var i = t.IndexOf('{');
            var last = t.LastIndexOf('}');
            if (i < 0 || last <= i) return null;
            try { return Json.Obj(Json.Parse(t.Substring(i, last - i + 1))); }
            catch { return null; }
        }

        /// <summary>
        /// Lists models with the key and reports it valid as soon as that request succeeds. The
        /// model list is filled best-effort: a parse failure leaves Ok true with whatever models
        /// were collected.
        /// </summary>
        public static KeyCheckResult CheckKey(string key)
        {
            var r = new KeyCheckResult();
            if (string.IsNullOrWhiteSpace(key)) { r.Message = L.T("Chưa nhập key"); return r; }
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(Base + "?pageSize=200");
                req.Method = "GET";
                Fresh(req);
                req.UserAgent = "Fenlator/2.9";
                req.Headers["x-goog-api-key"] = key.Trim();
                req.Timeout = 12000;
                req.ReadWriteTimeout = 12000;
                var resp = ReadResponse(req, "");
                r.Ok = true;
                r.Message = L.T("Key hợp lệ");
                try
                {
                    var root = Json.Obj(Json.Parse(resp));
                    var models = root != null && root.ContainsKey("models") ? root["models"] as System.Collections.IList : null;
                    if (models != null)
                        foreach (var m in models)
                        {
                            var md = Json.Obj(m);
                            if (md == null) continue;
                            var name = Json.GetStr(md, "name", "");
                            // The API returns names like "models/x"; the prefix is removed so
                            // names match what Post expects.
                            if (name.StartsWith("models/")) name = name.Substring(7);
                            var methods = Json.GetStrList(md, "supportedGenerationMethods");
                            if (!methods.Contains("generateContent")) continue;
                            if (!UsableModel(name)) continue;
                            if (!r.Models.Contains(name)) r.Models.Add(name);
                        }
                }
                catch { }
            }
            catch (GeminiException ex)
            {
                // Any 400 here is reported as an invalid key, not only those matching
                // IsKeyProblem.
                r.Message = IsKeyProblem(ex) || ex.Status == 400 ? L.T("Key không hợp lệ") : ex.Message;
            }
            catch (WebException ex) { r.Message = NetMessage(ex); }
            catch (Exception ex) { r.Message = ex.Message; }
            return r;
        }

        /// <summary>
        /// Keeps names starting with "gemini" that contain "flash" or "pro" and none of the denied
        /// words. Example: "gemini-pro" passes, "gemini-flash-tts" fails on "tts", "gemini-nano"
        /// fails for lacking flash or pro.
        /// </summary>
        private static bool UsableModel(string name)
        {
            var n = name.ToLowerInvariant();
            if (!n.StartsWith("gemini")) return false;
            var deny = new string[] { "tts", "image", "embedding", "audio", "live", "native", "robotics", "computer-use", "veo", "imagen", "aqa", "learnlm" };
            foreach (var d in deny) if (n.Contains(d)) return false;
            return n.Contains("flash") || n.Contains("pro");
        }

        /// <summary>
        /// Prefers the API's error.message over the raw body as detail. 429 uses the same daily
        /// test as IsDailyQuota; unmatched statuses show the status and detail cut to 160
        /// characters plus an ellipsis.
        /// </summary>
        private static string Friendly(int status, string body, string model)
        {
            var detail = body ?? "";
            try
            {
                var root = Json.Obj(Json.Parse(body));
                var err = root != null && root.ContainsKey("error") ? Json.Obj(root["error"]) : null;
                if (err != null && err.ContainsKey("message")) detail = Convert.ToString(err["message"]);
            }
            catch { }
            if (status == 429)
            {
                if ((body ?? "").IndexOf("PerDay", StringComparison.OrdinalIgnoreCase) >= 0
                    || (body ?? "").IndexOf("billing", StringComparison.OrdinalIgnoreCase) >= 0)
                    return L.F("API key đã hết lượt miễn phí hôm nay cho model {0}", model);
                return L.T("Gửi quá nhanh, đợi khoảng 1 phút rồi thử lại");
            }
            if (status == 404) return L.F("Model \"{0}\" không tồn tại, chọn model khác trong Cài đặt", model);
            if (status == 401 || status == 403 || (status == 400 && (detail.Contains("API_KEY") || detail.Contains("API key") || (body ?? "").Contains("API_KEY"))))
                return L.T("API key không hợp lệ, kiểm tra lại trong Cài đặt");
            if (status >= 500) return L.F("Google Gemini đang quá tải (model {0}), thử lại sau ít phút", model);
            if (detail.Length > 160) detail = detail.Substring(0, 160) + "…";
            return L.F("Lỗi {0}: {1}", status, detail);
        }

        /// <summary>
        /// Maps network failure kinds to localized hints; unlisted statuses fall back to the
        /// exception's own message behind a prefix.
        /// </summary>
        public static string NetMessage(WebException ex)
        {
            switch (ex.Status)
            {
                case WebExceptionStatus.Timeout: return L.T("Quá thời gian chờ (mạng chậm hoặc Google đang quá tải)");
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ConnectFailure: return L.T("Không có mạng hoặc không kết nối được tới Google");
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure: return L.T("Lỗi kết nối bảo mật tới Google (kiểm tra ngày giờ máy tính)");
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                    return L.T("Kết nối tới Google bị ngắt giữa chừng (mạng chập chờn hoặc phần mềm diệt virus/VPN chặn), thử lại nhé");
                default: return L.T("Lỗi mạng: ") + ex.Message;
            }
        }
    }
}
