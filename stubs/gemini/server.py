"""Local stand-in for Google's Gemini REST API (generativelanguage.googleapis.com/v1beta),
for local runs and tests of Fenlator. It CANNOT really translate: it detects the language of
the text from its script and a few words, works out the target language from the rules in the
system prompt, and answers "[<target language's own name>] <original text>". The proofreading
prompt gets a few mechanical fixes (capitals, "i" -> "I", end punctuation, common chat slang).
Screenshots are read with Debian's tesseract.

Start:  python3 stubs/gemini/server.py --port 8765 --key KEY [--key KEY2 ...]
        [--models id1,id2,...] [--ocr-langs vie+eng,chi_sim] [--quiet]
Point the app at it with FENLATOR_GEMINI_BASE=http://127.0.0.1:8765/v1beta/models
Prints "listening on PORT" once ready (--port 0 picks a free port).

Served: GET  /v1beta/models?pageSize=N             (model list, key checked)
        POST /v1beta/models/<id>:generateContent    (key and model checked)
The key is read from the x-goog-api-key header (or ?key=).

OCR packages (Debian, apt-get install -y ...):
    tesseract-ocr tesseract-ocr-eng tesseract-ocr-vie tesseract-ocr-chi-sim
Optional, used only when --ocr-langs names them (e.g. --ocr-langs vie+eng,chi_sim,jpn,kor,tha):
    tesseract-ocr-jpn tesseract-ocr-kor tesseract-ocr-tha
"""
import argparse, base64, json, os, re, subprocess, sys, tempfile, unicodedata
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, unquote, parse_qs

DEFAULT_MODELS = ["gemini-3.5-flash", "gemini-2.5-flash", "gemini-2.5-flash-lite", "gemini-2.5-pro",
                  "gemini-embedding-001"]  # the last one must be dropped by the app's UsableModel
EMBEDDING = {"gemini-embedding-001"}

# English prompt names -> ISO 639-1. In a phrase the earliest name wins (the longest at one spot).
NAMES = {
    "vietnamese": "vi", "english": "en", "simplified chinese": "zh", "traditional chinese": "zh",
    "chinese": "zh", "mandarin": "zh", "japanese": "ja", "korean": "ko", "thai": "th", "lao": "lo",
    "laotian": "lo", "khmer": "km", "cambodian": "km", "indonesian": "id", "malay": "ms",
    "filipino": "tl", "tagalog": "tl", "hindi": "hi", "french": "fr", "german": "de",
    "spanish": "es", "portuguese": "pt", "italian": "it", "russian": "ru", "arabic": "ar",
    "burmese": "my", "myanmar": "my", "dutch": "nl", "turkish": "tr", "polish": "pl",
    "ukrainian": "uk", "bahasa indonesia": "id", "bahasa melayu": "ms",
}
NATIVE = {
    "en": "English", "vi": "Tiếng Việt", "zh": "中文", "ja": "日本語", "ko": "한국어", "th": "ไทย",
    "lo": "ລາວ", "km": "ខ្មែរ", "id": "Bahasa Indonesia", "ms": "Bahasa Melayu", "tl": "Filipino",
    "hi": "हिन्दी", "fr": "Français", "de": "Deutsch", "es": "Español", "pt": "Português",
    "it": "Italiano", "ru": "Русский", "ar": "العربية", "my": "မြန်မာ", "nl": "Nederlands",
    "tr": "Türkçe", "pl": "Polski", "uk": "Українська",
}
NAME_RE = re.compile(r"\b(" + "|".join(sorted(map(re.escape, NAMES), key=len, reverse=True)) + r")\b", re.I)

# Small word lists for Latin-script text (unaccented Vietnamese above all).
WORDS = {
    "vi": "khong ko k dc duoc nha nhe nhé shop chi anh em ban minh roi chua oi ak a ah da vang "
          "cam on vay sao gi lam di toi ne nhieu bao tien con size ship hang mua gui xin chao "
          "dang mai hom nay qua luon nka hok hong j z dzay alo",
    "en": "the is are am was you i to and a an want this that what how it of in on for hello hi "
          "hey please thanks thank can do does have has my me not we with check status just "
          "will would your our they be at so if ok okay yes no good morning see",
    "fr": "je vous est le la les et bonjour merci pas une des pour avec oui très c'est nous",
    "de": "ich und nicht ist das die der danke bitte ein eine sie wir guten tag mit auch",
    "es": "hola gracias el los las por favor que una está muy buenos días pero como quiero",
    "pt": "obrigado obrigada você não sim olá tudo bem muito uma para",
    "it": "ciao grazie sono non che molto questo buongiorno della",
    "id": "saya tidak apa ini itu yang dan terima kasih kamu bisa ada mau sudah belum dengan untuk aku",
    "ms": "tak nak awak boleh sahaja kerana macam mahu",
    "tl": "salamat po ako ikaw ang mga opo kumusta naman",
}
WORDS = {k: set(v.split()) for k, v in WORDS.items()}
VI_ONLY = set("ăđơưĩũĂĐƠƯĨŨ")

SCRIPTS = [  # (code, ranges)
    ("kana", [(0x3040, 0x30FF), (0x31F0, 0x31FF)]), ("han", [(0x4E00, 0x9FFF), (0x3400, 0x4DBF)]),
    ("ko", [(0xAC00, 0xD7AF), (0x1100, 0x11FF), (0x3130, 0x318F)]), ("th", [(0x0E00, 0x0E7F)]),
    ("lo", [(0x0E80, 0x0EFF)]), ("km", [(0x1780, 0x17FF)]), ("my", [(0x1000, 0x109F)]),
    ("hi", [(0x0900, 0x097F)]), ("ru", [(0x0400, 0x04FF)]), ("ar", [(0x0600, 0x06FF)]),
]


def detect(text):
    """ISO 639-1 code of the text, from its script and, for Latin text, a few words."""
    text = unicodedata.normalize("NFC", text or "")
    counts = {}
    for ch in text:
        o = ord(ch)
        for code, ranges in SCRIPTS:
            if any(lo <= o <= hi for lo, hi in ranges):
                counts[code] = counts.get(code, 0) + 1
                break
    latin = sum(1 for ch in text if ch.isalpha() and (ord(ch) < 0x0250 or 0x1E00 <= ord(ch) <= 0x1EFF))
    if counts.get("kana"):
        return "ja"
    if counts:
        code, n = max(counts.items(), key=lambda kv: kv[1])
        if n * 3 >= latin:  # one CJK/Thai/... letter says more than one Latin letter
            if code == "han":
                return "zh"
            if code == "ru" and re.search("[їєіґЇЄІҐ]", text):
                return "uk"
            return code
    if any(ch in VI_ONLY or 0x1EA0 <= ord(ch) <= 0x1EF9 for ch in text):
        return "vi"
    words = re.findall(r"[^\W\d_]+(?:'[^\W\d_]+)?", text.lower())
    scores = {k: sum(1 for w in words if w in v) for k, v in WORDS.items()}
    best = max(scores.values()) if scores else 0
    if best == 0 or scores["en"] == best:
        return "en"
    return "vi" if scores["vi"] == best else max(scores, key=scores.get)


def lang_in(s):
    """The first language name mentioned in s, as an ISO code ("" if none)."""
    m = NAME_RE.search(s or "")
    if m:
        return NAMES[m.group(1).lower()]
    s = (s or "").strip().lower()
    return s if re.fullmatch(r"[a-z]{2,3}", s) else ""


def plan(prompt, source):
    """(mode, target) worked out from the system prompt's own rules."""
    if "You are the proofreader" in prompt:
        mode, target = "fix", source
    elif re.search(r"Rewrite it in (.+?) with ", prompt):
        mode, target = "rewrite", lang_in(re.search(r"Rewrite it in (.+?) with ", prompt).group(1)) or source
    else:
        mode, target = "translate", ""
        forced = re.search(r"Translate the text into (.+?)\.\s*$", prompt, re.M)
        two = re.search(r"^- If the text is written in (.+?), (?:it is [^:\n]*: )?translate it into (.+?)\.\s*$", prompt, re.M)
        other = re.search(r"^- Otherwise \([^)]*\), translate it into (.+?)\.\s*$", prompt, re.M)
        if forced:
            target = lang_in(forced.group(1))
            fb = re.search(r"If the text is already written in (.+?), translate it into (.+?) instead\.", prompt)
            if fb and source == lang_in(fb.group(1)) and lang_in(fb.group(2)):
                target = lang_in(fb.group(2))
        elif two:
            if source == lang_in(two.group(1)):
                target = lang_in(two.group(2))
            elif other:
                target = lang_in(other.group(1))
        if not target:
            target = "vi" if source == "en" else "en"
    important = re.findall(r"IMPORTANT: the \"translation\" field MUST be written in .*?\(ISO code \"([A-Za-z-]+)\"\)", prompt)
    if important and mode != "fix":
        target = important[-1].lower()
    return mode, target


SLANG = {"wanna": "want to", "gonna": "going to", "gotta": "have to", "u": "you", "ur": "your",
         "r": "are", "pls": "please", "plz": "please", "thx": "thanks", "cuz": "because",
         "im": "I'm", "dont": "don't"}
GREETING = re.compile(r"^(\s*)(hello|hi|hey)(\s+)(?!(?:there|everyone|all|guys|team|again)\b)(?=[^\W\d_])", re.I)


def proofread(text, lang):
    """The mechanical fixes the proofreading prompt names. Correct text comes back unchanged."""
    t = text
    if lang == "en":
        def slang(m):
            w = m.group(0)
            rep = SLANG[w.lower()]
            return rep[0].upper() + rep[1:] if w[0].isupper() else rep
        t = re.sub(r"(?<![\w'@/.])(" + "|".join(SLANG) + r")(?![\w'@/])", slang, t, flags=re.I)
        t = re.sub(r"(?<![\w'@/.])i(?=$|[\s,.!?;:]|'(?:m|ve|ll|d)\b)", "I", t)
        t = GREETING.sub(lambda m: m.group(1) + m.group(2) + "," + m.group(3), t)
    if lang in ("zh", "ja"):
        t = re.sub(r"(?<=[\u3040-\u30ff\u4e00-\u9fff])[,!?;:]",
                   lambda m: {",": "，", "!": "！", "?": "？", ";": "；", ":": "："}[m.group(0)], t)
    # Capital letter at the start of the text, of each line and after . ! ? (not in URLs).
    def cap(m):
        word = m.group(2)
        if word.islower() and not re.match(r"(?:https?|www)\b", word):
            return m.group(1) + word[0].upper() + word[1:]
        return m.group(0)
    t = re.sub(r"((?:^|\n|[.!?]\s)[\s\"'(]*)([^\W\d_][\w':/@-]*)", cap, t)
    # End punctuation when the text ends in a letter or digit (and not in a URL or @mention).
    last = t.rstrip()
    tail = last.split()[-1] if last.split() else ""
    if last and (last[-1].isalnum()) and not re.match(r"(?:https?://|www\.|@)", tail) \
            and lang not in ("th", "lo", "km", "my"):
        end = {"zh": "。", "ja": "。", "hi": "।"}.get(lang, ".")
        t = last + end + t[len(last):]
    return t


def ocr(png, groups):
    """Text tesseract reads from a PNG, line by line. Each language group (a tesseract -l value)
    is tried with page segmentation modes 3, 6 and 11; the best mean word confidence wins."""
    fd, path = tempfile.mkstemp(suffix=".png")
    best = (-1.0, "")
    try:
        with os.fdopen(fd, "wb") as f:
            f.write(png)
        for langs in groups:
            for psm in ("3", "6", "11"):
                try:
                    r = subprocess.run(["tesseract", path, "stdout", "-l", langs, "--psm", psm, "tsv"],
                                       capture_output=True, timeout=60)
                except (OSError, subprocess.SubprocessError) as ex:
                    sys.stderr.write("tesseract failed: %s\n" % ex)
                    continue
                lines, confs = {}, []
                for row in r.stdout.decode("utf-8", "replace").splitlines()[1:]:
                    c = row.split("\t")
                    if len(c) == 12 and c[0] == "5" and c[11].strip():
                        lines.setdefault(tuple(c[1:5]), []).append(c[11].strip())
                        confs.append(max(float(c[10]), 0.0))
                if confs and sum(confs) / len(confs) > best[0]:
                    best = (sum(confs) / len(confs), "\n".join(" ".join(w) for w in lines.values()))
    finally:
        os.unlink(path)
    cjk = "\u3000-\u30ff\u3400-\u4dbf\u4e00-\u9fff\uff00-\uffef"
    return re.sub(r"(?<=[%s]) +(?=[%s])" % (cjk, cjk), "", best[1]).strip()


def installed_langs():
    try:
        out = subprocess.run(["tesseract", "--list-langs"], capture_output=True, timeout=20).stdout.decode()
        return set(out.split("\n")[1:])  # the first line is a "List of available languages" header
    except (OSError, subprocess.SubprocessError):
        return set()


def error(code, status, message, details=None):
    e = {"code": code, "message": message, "status": status}
    if details:
        e["details"] = details
    return code, {"error": e}


def answer(body, ocr_langs):
    """The generateContent reply for a request body shaped like Gemini.Call's."""
    try:
        req = json.loads(body.decode("utf-8"))
        sys_parts = ((req.get("systemInstruction") or req.get("system_instruction") or {}).get("parts") or [])
        prompt = "\n".join(p.get("text", "") for p in sys_parts if isinstance(p, dict))
        parts = req["contents"][0]["parts"]
    except (ValueError, KeyError, IndexError, TypeError, AttributeError) as ex:
        return error(400, "INVALID_ARGUMENT", "Invalid JSON payload received. %s" % ex)
    image = None
    texts = []
    for p in parts:
        inline = p.get("inline_data") or p.get("inlineData") if isinstance(p, dict) else None
        if inline:
            try:
                image = base64.b64decode(inline.get("data", ""), validate=True)
            except ValueError:
                return error(400, "INVALID_ARGUMENT", "Invalid value at 'contents[0].parts[0].inline_data.data' (TYPE_BYTES), Base64 decoding failed")
        elif isinstance(p, dict) and "text" in p:
            texts.append(p["text"])
    text = ocr(image, ocr_langs) if image is not None else "\n".join(texts)
    source = detect(text)
    mode, target = plan(prompt, source)
    if mode == "fix":
        out = {"source_language": source, "target_language": source, "translation": proofread(text, source)}
    else:
        result = "[%s] %s" % (NATIVE.get(target, target), text.strip()) if text.strip() else ""
        out = {"source_language": source, "target_language": target}
        if image is not None or '"original"' in prompt:
            out["original"] = text
        out["translation"] = result
    reply = json.dumps(out, ensure_ascii=False)
    return 200, {"candidates": [{"content": {"parts": [{"text": reply}], "role": "model"},
                                 "finishReason": "STOP", "index": 0}],
                 "modelVersion": "stub"}


class Handler(BaseHTTPRequestHandler):
    server_version = "GeminiStub/1.0"
    protocol_version = "HTTP/1.1"  # answers "Expect: 100-continue", which .NET's HttpWebRequest sends on POST

    def log_message(self, fmt, *args):
        if not self.server.quiet:
            sys.stderr.write("%s %s\n" % (self.log_date_time_string(), fmt % args))

    def send(self, code, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=UTF-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def key_error(self):
        url = urlsplit(self.path)
        key = self.headers.get("x-goog-api-key") or (parse_qs(url.query).get("key") or [""])[0]
        if not key:
            return error(403, "PERMISSION_DENIED", "Method doesn't allow unregistered callers (callers without "
                         "established identity). Please use API Key or other form of API consumer identity to call this API.")
        if key not in self.server.keys:
            return error(400, "INVALID_ARGUMENT", "API key not valid. Please pass a valid API key.",
                         [{"@type": "type.googleapis.com/google.rpc.ErrorInfo", "reason": "API_KEY_INVALID",
                           "domain": "googleapis.com", "metadata": {"service": "generativelanguage.googleapis.com"}}])
        return None

    def do_GET(self):
        path = urlsplit(self.path).path.rstrip("/")
        if path != "/v1beta/models":
            return self.send(*error(404, "NOT_FOUND", "Not found: %s" % path))
        bad = self.key_error()
        if bad:
            return self.send(*bad)
        models = [{"name": "models/" + m, "displayName": m, "version": "001",
                   "supportedGenerationMethods": ["embedContent"] if m in EMBEDDING else ["generateContent", "countTokens"]}
                  for m in self.server.models]
        self.send(200, {"models": models})

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length > 0 else b""
        m = re.fullmatch(r"/v1beta/models/([^/:]+):generateContent", urlsplit(self.path).path)
        if not m:
            return self.send(*error(404, "NOT_FOUND", "Not found: %s" % urlsplit(self.path).path))
        bad = self.key_error()
        if bad:
            return self.send(*bad)
        model = unquote(m.group(1))
        if model not in self.server.models or model in EMBEDDING:
            return self.send(*error(404, "NOT_FOUND", "models/%s is not found for API version v1beta, or is not "
                                    "supported for generateContent. Call ListModels to see the list of available "
                                    "models and their supported methods." % model))
        self.send(*answer(body, self.server.ocr_langs))


def main():
    ap = argparse.ArgumentParser(description="Local stand-in for the Gemini API (cannot really translate).")
    ap.add_argument("--port", type=int, default=0)
    ap.add_argument("--key", action="append", required=True, help="accepted API key (repeatable)")
    ap.add_argument("--models", action="append", help="served model ids, comma-separated (repeatable)")
    ap.add_argument("--ocr-langs", default="", help="comma-separated tesseract -l groups, e.g. vie+eng,chi_sim,jpn "
                    "(default: vie+eng and chi_sim, as far as installed)")
    ap.add_argument("--quiet", action="store_true", help="no request log on stderr")
    a = ap.parse_args()
    srv = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    srv.daemon_threads = True
    srv.keys = set(a.key)
    srv.models = [m.strip() for s in a.models for m in s.split(",") if m.strip()] if a.models else DEFAULT_MODELS
    have = installed_langs()
    default = ["+".join(l for l in ("vie", "eng") if l in have) or "eng"] + (["chi_sim"] if "chi_sim" in have else [])
    srv.ocr_langs = [g.strip() for g in a.ocr_langs.split(",") if g.strip()] or default
    srv.quiet = a.quiet
    print("listening on %d" % srv.server_address[1], flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
