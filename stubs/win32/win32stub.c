/*
 * win32stub.c - stands in for the Windows desktop (user32, kernel32, dwmapi, uxtheme, oleacc)
 * so that Fenlator, a WinForms tray app, runs under Mono on Linux.  build.sh builds this file
 * into stubs/bin/libuser32.so and copies it to libkernel32/dwmapi/uxtheme/oleacc.so; Mono run
 * with LD_LIBRARY_PATH=stubs/bin resolves those DllImports here (kernel32: see go_global).
 * Calls keep the Windows semantics of the marshalled signatures (UTF-16 strings for
 * CharSet.Unicode, BOOL = 4-byte int); where nothing happens here they give the plain Windows
 * result (S_OK, TRUE, a handle, no child windows).
 *
 * The foreground app is a state folder named by $WIN32_STUB_DIR (unset or empty: an empty
 * desktop, nothing selected, GetForegroundWindow() == 0).  Its files:
 *   selection      its selected text (UTF-8): Ctrl+C sent with SendInput puts it on the X
 *                  CLIPBOARD (xclip) 40 ms later; empty or missing leaves the clipboard as is.
 *   pasted         Ctrl+V sent with SendInput appends the X CLIPBOARD text here (40 ms later).
 *   sendinput.log  every other key SendInput sends, a line each: "down 0x10", "up 0x25".
 *   process        its process name: GetWindowThreadProcessId(FAKE) gives the pid of a child
 *                  run as <tmp>/win32stub-<uid>/<process>.exe, a copy of cat that ends with us.
 *   class, title   GetClassName / GetWindowText of its window FAKE, which EnumWindows lists.
 *   focus          not read here (another stand-in reads it).
 *   keys           the user's keyboard: lines "down <vk>", "up <vk>", "sleep <ms>" (vk decimal
 *                  or 0x hex), read as they come from the first SetWindowsHookEx/RegisterHotKey
 *                  on, from the top; a rewritten file starts over.  They drive the
 *                  WH_KEYBOARD_LL hook, GetAsyncKeyState and WM_HOTKEY.
 * Mono's X11 driver names an X window (the "whole" window) whose first child (the "client"
 * window) is the handle Mono hands out; PostMessage sends that handle a ClientMessage of type
 * _SWF_PostMessageAtom, which Mono dispatches to its WndProc.
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <dlfcn.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL; typedef uint16_t WCHAR;
typedef intptr_t (*HOOKPROC)(int code, intptr_t wParam, void *lParam);
typedef BOOL (*ENUMPROC)(intptr_t hwnd, intptr_t lParam);
#define FAKE ((intptr_t)0x00AB0001)   /* the foreground app's window */
#define API __attribute__((visibility("default")))
#define LOCK(m) pthread_mutex_lock(&m)
#define UNLOCK(m) pthread_mutex_unlock(&m)
extern char **environ;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;  /* hooks, hot keys, key state, child */
static pthread_mutex_t xmu = PTHREAD_MUTEX_INITIALIZER; /* dpy, our X connection */

/* /etc/mono/config maps kernel32.dll to __Internal, the global symbol scope, which a library
   Mono opened (RTLD_LOCAL) is not part of.  So each copy joins it when loaded; a kernel32 call
   made before any stub library was loaded needs LD_PRELOAD=<abs>/stubs/bin/libkernel32.so. */
__attribute__((constructor)) static void go_global(void)
{
    Dl_info i;
    if (dladdr((void *)go_global, &i) && i.dli_fname) dlopen(i.dli_fname, RTLD_LAZY | RTLD_NOLOAD | RTLD_GLOBAL);
}

/* ---------- state folder ---------- */
static const char *sdir(void) { const char *d = getenv("WIN32_STUB_DIR"); return d && *d ? d : NULL; }

static char *slurp(const char *name, int trim, size_t *len) /* whole file, malloc'd; NULL if none */
{
    const char *d = sdir(); char p[4096], *b; FILE *f; size_t n = 0, cap = 4096, r;
    if (!d) return NULL;
    snprintf(p, sizeof p, "%s/%s", d, name);
    if (!(f = fopen(p, "rb"))) return NULL;
    b = malloc(cap);
    while ((r = fread(b + n, 1, cap - n - 1, f)) > 0)
        if ((n += r) + 1 == cap) b = realloc(b, cap *= 2);
    fclose(f);
    while (trim && n && strchr(" \t\r\n", b[n - 1])) n--;
    b[n] = 0; if (len) *len = n;
    return b;
}

static void append(const char *name, const char *s, size_t n)
{
    char p[4096]; int fd;
    if (!sdir()) return;
    snprintf(p, sizeof p, "%s/%s", sdir(), name);
    if ((fd = open(p, O_WRONLY | O_APPEND | O_CREAT | O_CLOEXEC, 0644)) < 0) return;
    if (write(fd, s, n) < 0) { /* nothing to do */ }
    close(fd);
}

/* ---------- UTF-16 <-> UTF-8 ---------- */
static char *from16(const WCHAR *w)
{
    size_t n = 0, i; char *o, *q;
    if (!w) return NULL;
    while (w[n]) n++;
    q = o = malloc(n * 3 + 1);
    for (i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        int k = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;   /* continuation bytes */
        *q++ = (k ? 0xFF << (7 - k) : 0) | c >> 6 * k;
        while (k--) *q++ = 0x80 | (c >> 6 * k & 63);
    }
    *q = 0;
    return o;
}

/* UTF-8 s into a buffer of max UTF-16 units as GetWindowText fills it: cut to fit,
   NUL-terminated; returns the units copied. */
static int to16(WCHAR *dst, int max, const char *s)
{
    const unsigned char *p = (const unsigned char *)(s ? s : "");
    int n = 0;
    if (!dst || max <= 0) return 0;
    while (*p) {
        uint32_t c = *p++; int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        while (extra-- > 0 && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 63);
        if (n + (c >= 0x10000 ? 3 : 2) > max) break;
        if (c >= 0x10000) { dst[n++] = 0xD800 + ((c - 0x10000) >> 10); dst[n++] = 0xDC00 + (c & 0x3FF); }
        else dst[n++] = c;
    }
    dst[n] = 0;
    return n;
}

/* ---------- X11 ---------- */
static Display *dpy;
static XErrorHandler prev_handler;

/* Errors on our connection (a window gone meanwhile) are dropped; others go on to the handler
   installed before ours (Mono's). */
static int on_xerror(Display *d, XErrorEvent *e) { return d == dpy ? 0 : prev_handler ? prev_handler(d, e) : 0; }

static Display *xd(void) /* with xmu held */
{
    if (!dpy && getenv("DISPLAY")) {
        XInitThreads();
        if ((dpy = XOpenDisplay(NULL))) prev_handler = XSetErrorHandler(on_xerror);
    }
    return dpy;
}

static char *xname(Window w) /* _NET_WM_NAME, else WM_NAME; malloc'd or NULL */
{
    Atom type; int fmt; unsigned long n, after; unsigned char *v = NULL; char *s = NULL, *nm = NULL;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 65536, False,
                           AnyPropertyType, &type, &fmt, &n, &after, &v) == Success && v && n && fmt == 8)
        s = strdup((char *)v);
    if (v) XFree(v);
    if (!s && XFetchName(dpy, w, &nm) && nm) s = strdup(nm);
    if (nm) XFree(nm);
    return s;
}

/* Searches the tree below w.  want != 0: returns want if it is a window there.  Otherwise
   returns the Mono handle (first child, the client window) of the first window named title;
   named windows are not entered, their children are not top-level. */
static Window walk(Window w, Window want, const char *title, int depth)
{
    Window r, p, *kids = NULL, *k2 = NULL, found = 0; unsigned n = 0, m = 0, i;
    if (!XQueryTree(dpy, w, &r, &p, &kids, &n)) return 0;
    for (i = 0; i < n && !found; i++) {
        char *nm;
        if (want) { found = kids[i] == want ? want : walk(kids[i], want, NULL, depth + 1); continue; }
        nm = xname(kids[i]);
        if (nm && !strcmp(nm, title)) {
            found = XQueryTree(dpy, kids[i], &r, &p, &k2, &m) && m ? k2[0] : kids[i];
            if (k2) XFree(k2);
        }
        else if (!nm && depth < 3) found = walk(kids[i], 0, title, depth + 1);
        free(nm);
    }
    if (kids) XFree(kids);
    return found;
}

static int is_xwin(intptr_t h) /* with xmu held */
{
    return h && (uintptr_t)h <= 0xFFFFFFFFu && xd() && walk(DefaultRootWindow(dpy), (Window)h, NULL, 0);
}

static Window sel_owner(void)
{
    Window w = 0;
    LOCK(xmu); if (xd()) w = XGetSelectionOwner(dpy, XInternAtom(dpy, "CLIPBOARD", False)); UNLOCK(xmu);
    return w;
}

API BOOL PostMessage(intptr_t h, int msg, intptr_t w, intptr_t l)
{
    BOOL ok = 0; XEvent e;
    if (h == FAKE) return sdir() != NULL;
    LOCK(xmu);
    if (is_xwin(h)) {
        memset(&e, 0, sizeof e);
        e.xclient.type = ClientMessage; e.xclient.window = (Window)h; e.xclient.format = 32;
        e.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
        e.xclient.data.l[0] = h; e.xclient.data.l[1] = msg; e.xclient.data.l[2] = w; e.xclient.data.l[3] = l;
        ok = XSendEvent(dpy, (Window)h, False, NoEventMask, &e) != 0;
        XFlush(dpy);
    }
    UNLOCK(xmu);
    return ok;
}

API intptr_t FindWindow(const WCHAR *cls, const WCHAR *title) /* the class is not compared */
{
    char *t = from16(title); Window w = 0;
    LOCK(xmu); if (t && xd()) w = walk(DefaultRootWindow(dpy), 0, t, 0); UNLOCK(xmu);
    free(t);
    return (intptr_t)w;
}

/* ---------- the foreground app ---------- */
static pid_t child; static int child_fd = -1;
static char child_name[256], child_exe[2048];

static void end_child(void) /* closing the pipe ends cat */
{
    if (child_fd >= 0) close(child_fd);
    if (child > 0) waitpid(child, NULL, 0);
    child = 0; child_fd = -1;
}

__attribute__((destructor)) static void bye(void) { end_child(); }

static int copy_file(const char *from, const char *to)
{
    char buf[65536]; ssize_t n; int ok, in = open(from, O_RDONLY | O_CLOEXEC), out;
    unlink(to);
    out = open(to, O_WRONLY | O_CREAT | O_EXCL | O_NOFOLLOW | O_CLOEXEC, 0755);
    ok = in >= 0 && out >= 0;
    while (ok && (n = read(in, buf, sizeof buf)) > 0) ok = write(out, buf, n) == n;
    if (in >= 0) close(in);
    if (out >= 0) close(out);
    return ok;
}

/* <tmp>/win32stub-<uid>/<name>.exe (Mono drops ".exe"), made once and kept, never replaced
   under a running child: Mono reads the name from /proc/<pid>/exe. */
static void start_child(const char *name)
{
    char tmp[2100], *t = getenv("TMPDIR"), *argv[] = { (char *)name, NULL };
    int p[2], i, left = 1; posix_spawn_file_actions_t fa;
    snprintf(child_exe, sizeof child_exe, "%s/win32stub-%d", t && *t ? t : "/tmp", (int)getuid());
    mkdir(child_exe, 0700);
    snprintf(child_exe + strlen(child_exe), sizeof child_exe - strlen(child_exe), "/%s.exe", name);
    snprintf(tmp, sizeof tmp, "%s.%d", child_exe, (int)getpid());
    if (access(child_exe, X_OK) && copy_file("/bin/cat", tmp)) rename(tmp, child_exe);
    if (pipe2(p, O_CLOEXEC)) return;
    posix_spawn_file_actions_init(&fa);
    posix_spawn_file_actions_adddup2(&fa, p[0], 0);
    posix_spawn_file_actions_addopen(&fa, 1, "/dev/null", O_WRONLY, 0);
    if (posix_spawn(&child, child_exe, &fa, NULL, argv, environ) == 0) {
        child_fd = p[1];
        snprintf(child_name, sizeof child_name, "%s", name);
        /* until cat is up and reading, Mono may give its path instead of its name */
        if (write(child_fd, "\n", 1) == 1)
            for (i = 0; i < 1000 && !ioctl(child_fd, FIONREAD, &left) && left; i++) usleep(1000);
    } else { child = 0; close(p[1]); }
    close(p[0]); posix_spawn_file_actions_destroy(&fa);
}

static pid_t app_pid(void) /* a live process whose Mono ProcessName is the `process` file */
{
    char *name = slurp("process", 1, NULL), *c; pid_t r; struct pollfd pf;
    if (!name || !*name || strlen(name) > 200) { free(name); return 0; }
    for (c = name; *c; c++) if (*c == '/') *c = '_';
    LOCK(mu);
    pf.fd = child_fd; pf.events = POLLOUT;
    if (child > 0 && (strcmp(name, child_name) || (poll(&pf, 1, 0) == 1 && (pf.revents & (POLLERR | POLLHUP)))))
        end_child();                                   /* renamed, or it was killed */
    if (child <= 0) start_child(name);
    r = child > 0 ? child : 0;
    UNLOCK(mu);
    free(name);
    return r;
}

API intptr_t GetForegroundWindow(void) { return sdir() ? FAKE : 0; }

API uint32_t GetWindowThreadProcessId(intptr_t h, uint32_t *pid)
{
    uint32_t p = h == FAKE ? (uint32_t)app_pid() : h ? (uint32_t)getpid() : 0;
    if (pid) *pid = p;
    return p;
}

API BOOL EnumWindows(ENUMPROC cb, intptr_t l) { if (cb && sdir()) cb(FAKE, l); return 1; }

static int fake_text(intptr_t h, const char *file, const char *other, WCHAR *buf, int max)
{
    char *s = h == FAKE ? slurp(file, 1, NULL) : NULL;
    int n = to16(buf, max, s ? s : h == FAKE || !h ? "" : other);
    free(s);
    return n;
}
API int GetClassName(intptr_t h, WCHAR *buf, int max) { return fake_text(h, "class", "WindowsForms10.Window.8.app.0.1", buf, max); }
API int GetWindowText(intptr_t h, WCHAR *buf, int max) { return fake_text(h, "title", "", buf, max); }

/* ---------- keyboard: hook, key state, hot keys ---------- */
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
static struct { intptr_t h; HOOKPROC fn; } hooks[8];
static struct { intptr_t hwnd; int id; unsigned mods, vk; } hot[64];
static int nhot, reader_started;
static unsigned char held[256];

static int is_alt(unsigned v) { return v == 0x12 || v == 0xA4 || v == 0xA5; }

static unsigned mods_held(void) /* MOD_ALT/CONTROL/SHIFT/WIN of the held keys; mu held */
{
    return (held[0x12] | held[0xA4] | held[0xA5] ? 1 : 0) | (held[0x11] | held[0xA2] | held[0xA3] ? 2 : 0) |
           (held[0x10] | held[0xA0] | held[0xA1] ? 4 : 0) | (held[0x5B] | held[0x5C] ? 8 : 0);
}

/* Mono keeps a thread that once called a delegate attached for good, and Environment.Exit
   then waits forever for it to come back from native code.  So the hooks run on a short-lived
   thread per key, which Mono lets go when it ends. */
typedef struct { HOOKPROC fn[8]; int n; intptr_t wm; KBDLLHOOKSTRUCT st; } HOOKCALL;
static void *run_hooks(void *a)
{
    HOOKCALL *c = a; int i;
    for (i = 0; i < c->n; i++) c->fn[i](0, c->wm, &c->st);
    return NULL;
}

/* One key event: the hooks see it first (GetAsyncKeyState still gives the state before it, as
   on Windows), then the key state changes and a matching hot key posts WM_HOTKEY. */
static void key_event(unsigned vk, int down)
{
    HOOKCALL c; pthread_t t; int np = 0, i, repeat, alt; struct timespec ts;
    struct { intptr_t hwnd; int id; intptr_t lp; } post[64];
    memset(&c, 0, sizeof c);
    clock_gettime(CLOCK_MONOTONIC, &ts);
    LOCK(mu);
    alt = mods_held() & 1;
    c.st.vkCode = vk &= 0xFF;
    c.st.time = (uint32_t)(ts.tv_sec * 1000ull + ts.tv_nsec / 1000000);
    c.st.flags = (down ? 0 : 0x80) | ((is_alt(vk) ? down : alt) ? 0x20 : 0);   /* LLKHF_UP, _ALTDOWN */
    c.wm = (is_alt(vk) || alt ? 0x104 : 0x100) + !down;                        /* WM_(SYS)KEYDOWN/UP */
    for (i = 0; i < 8; i++) if (hooks[i].fn) c.fn[c.n++] = hooks[i].fn;
    UNLOCK(mu);
    if (c.n && pthread_create(&t, NULL, run_hooks, &c) == 0) pthread_join(t, NULL);
    LOCK(mu);
    repeat = down && held[vk];
    held[vk] = down;
    for (i = 0; down && i < nhot; i++)
        if (hot[i].vk == vk && (hot[i].mods & 0xF) == mods_held() && !(repeat && (hot[i].mods & 0x4000))) {
            post[np].hwnd = hot[i].hwnd; post[np].id = hot[i].id;
            post[np++].lp = (intptr_t)(vk << 16 | (hot[i].mods & 0xF));
        }
    UNLOCK(mu);
    for (i = 0; i < np; i++) PostMessage(post[i].hwnd, 0x0312, post[i].id, post[i].lp);
}

static void key_line(const char *s)
{
    char word[16]; unsigned long v; int used = 0;
    if (sscanf(s, " %15s %n", word, &used) != 1) return;
    s += used;
    v = strtoul(s, NULL, s[0] == '0' && (s[1] == 'x' || s[1] == 'X') ? 16 : 10);
    if (!strcmp(word, "down") || !strcmp(word, "up")) key_event(v, word[0] == 'd');
    else if (!strcmp(word, "sleep")) usleep(v * 1000);
}

/* Polls $WIN32_STUB_DIR/keys; off = bytes consumed.  The file is read from the top again when
   it no longer begins with what was consumed, is another file (new inode), or changed without
   growing (rewritten with the same text). */
static void *reader(void *arg)
{
    char *seen = NULL, *buf, *line, *e, path[4096]; size_t off = 0, n;
    struct stat st, last; int known = 0, redo;
    for (;; usleep(10000)) {
        if (!sdir()) continue;
        snprintf(path, sizeof path, "%s/keys", sdir());
        if (stat(path, &st)) { off = 0; known = 0; continue; }
        if (known && st.st_ino == last.st_ino && st.st_size == last.st_size &&
            st.st_mtim.tv_sec == last.st_mtim.tv_sec && st.st_mtim.tv_nsec == last.st_mtim.tv_nsec) continue;
        redo = known && (st.st_ino != last.st_ino || st.st_size == last.st_size);
        if (!(buf = slurp("keys", 0, &n))) continue;
        known = !stat(path, &last) && (size_t)last.st_size == n;   /* else look again next round */
        if (redo || n < off || (off && memcmp(buf, seen, off))) off = 0;
        for (line = buf + off; (e = memchr(line, '\n', buf + n - line)); line = e + 1) {
            *e = 0;
            key_line(line);
            *e = '\n';
            off = e + 1 - buf;
        }
        free(seen);
        seen = buf;
    }
    return arg;
}

static void start_reader(void) /* its signals stay unblocked: Mono's GC suspends with them */
{
    pthread_t t;
    LOCK(mu);
    if (!reader_started && !pthread_create(&t, NULL, reader, NULL)) { reader_started = 1; pthread_detach(t); }
    UNLOCK(mu);
}

API intptr_t SetWindowsHookEx(int id, HOOKPROC fn, void *mod, uint32_t thread)
{
    intptr_t h = 0; int i;
    if (!fn) return 0;
    LOCK(mu);
    for (i = 0; i < 8 && !h; i++)
        if (!hooks[i].h) { h = hooks[i].h = 0x4B00 + i + 1; hooks[i].fn = id == 13 ? fn : NULL; }
    UNLOCK(mu);
    if (h && id == 13) start_reader();
    return h;
}

API BOOL UnhookWindowsHookEx(intptr_t h)
{
    int i, ok = 0;
    LOCK(mu); for (i = 0; i < 8; i++) if (h && hooks[i].h == h) { hooks[i].h = 0; hooks[i].fn = NULL; ok = 1; } UNLOCK(mu);
    return ok;
}

API intptr_t CallNextHookEx(intptr_t h, int code, intptr_t w, intptr_t l) { return 0; }

API short GetAsyncKeyState(int vk)
{
    int down;
    if (vk < 0 || vk > 255) return 0;
    LOCK(mu);
    down = held[vk] || (vk == 0x10 && (mods_held() & 4)) || (vk == 0x11 && (mods_held() & 2)) ||
           (vk == 0x12 && (mods_held() & 1));
    UNLOCK(mu);
    return down ? (short)0x8000 : 0;
}

API BOOL RegisterHotKey(intptr_t hwnd, int id, unsigned mods, unsigned vk)
{
    int i, ok;
    LOCK(mu);
    ok = nhot < 64;
    for (i = 0; i < nhot; i++) if ((hot[i].mods & 0xF) == (mods & 0xF) && hot[i].vk == vk) ok = 0;
    if (ok) { hot[nhot].hwnd = hwnd; hot[nhot].id = id; hot[nhot].mods = mods; hot[nhot++].vk = vk; }
    UNLOCK(mu);
    if (ok) start_reader();
    return ok;
}

API BOOL UnregisterHotKey(intptr_t hwnd, int id)
{
    int i, ok = 0;
    LOCK(mu);
    for (i = 0; i < nhot; i++)
        if (hot[i].hwnd == hwnd && hot[i].id == id) { hot[i--] = hot[--nhot]; ok = 1; }
    UNLOCK(mu);
    return ok;
}

/* ---------- SendInput: what the foreground app does with injected keys ---------- */
typedef struct { uint32_t type; union {
    struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } mi;
    struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } ki; } u; } INPUT;
static int si_ctrl;

/* xclip -selection clipboard -i or -o; *fd gets our end of its stdin or stdout */
static pid_t xclip(int in, int *fd)
{
    char *argv[] = { "xclip", "-selection", "clipboard", in ? "-i" : "-o", NULL };
    posix_spawn_file_actions_t fa; int p[2]; pid_t pid = 0;
    if (!getenv("DISPLAY") || pipe2(p, O_CLOEXEC)) return 0;
    posix_spawn_file_actions_init(&fa);
    posix_spawn_file_actions_adddup2(&fa, p[!in], !in);
    posix_spawn_file_actions_addopen(&fa, in, "/dev/null", in ? O_WRONLY : O_RDONLY, 0);
    posix_spawn_file_actions_addopen(&fa, 2, "/dev/null", O_WRONLY, 0);
    if (posix_spawnp(&pid, "xclip", &fa, NULL, argv, environ)) pid = 0;
    posix_spawn_file_actions_destroy(&fa); close(p[!in]);
    if (pid > 0) *fd = p[in]; else close(p[in]);
    return pid;
}

static Window copied;   /* the X window xclip owned the clipboard with after our last Ctrl+C */

static void copy_selection(void)
{
    size_t n, done = 0; ssize_t w; int fd, i; pid_t pid;
    char *s = slurp("selection", 0, &n);
    Window before = s && n ? sel_owner() : 0, now;
    if (s && n && (pid = xclip(1, &fd)) > 0) {
        while (done < n && (w = write(fd, s + done, n - done)) > 0) done += w;
        close(fd);
        waitpid(pid, NULL, 0);
        for (i = 0; i < 200; i++, usleep(5000))          /* up to 1 s for xclip to own it */
            if ((now = sel_owner()) && now != before) { copied = now; break; }
    }
    free(s);
}

static void paste_clipboard(void)
{
    size_t n = 0, cap = 4096; ssize_t r; int fd, st = 1; pid_t pid; char *b = malloc(cap);
    struct pollfd pf; int i;
    /* An app that copied with Ctrl+C puts its own text on the clipboard before Ctrl+V; Mono
       claims the clipboard only when its UI thread is back in the message loop, so give it
       up to 300 ms to take it from our xclip. */
    for (i = 0; i < 60 && copied && sel_owner() == copied; i++) usleep(5000);
    if ((pid = xclip(0, &fd)) > 0) {
        pf.fd = fd; pf.events = POLLIN;
        while (poll(&pf, 1, 3000) == 1 && (r = read(fd, b + n, cap - n)) > 0)
            if ((n += r) == cap) b = realloc(b, cap *= 2);
        kill(pid, SIGKILL);                                /* no-op unless it hung */
        close(fd);
        waitpid(pid, &st, 0);
        if (WIFEXITED(st) && WEXITSTATUS(st) == 0 && n) append("pasted", b, n);
    }
    free(b);
}

/* The app acts on Ctrl+C/Ctrl+V on its own thread 40 ms later, as a Windows app does.  This is
   needed, not just faithful: Mono sends its X requests when its UI thread goes back to the
   message loop, so a Clipboard.Clear()/SetText() made just before SendInput would reach the X
   server after xclip's and win.  Tickets keep the actions in order. */
static pthread_mutex_t am = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t ac = PTHREAD_COND_INITIALIZER;
static unsigned long tickets, serving;

static void *app_action(void *arg)
{
    uintptr_t a = (uintptr_t)arg;
    usleep(40000);
    LOCK(am); while (serving != a >> 1) pthread_cond_wait(&ac, &am); UNLOCK(am);
    if (a & 1) copy_selection(); else paste_clipboard();
    LOCK(am); serving++; pthread_cond_broadcast(&ac); UNLOCK(am);
    return NULL;
}

API uint32_t SendInput(uint32_t n, INPUT *in, int size)
{
    uint32_t i; char line[64]; pthread_t t;
    if (!in || size != (int)sizeof(INPUT)) return 0;
    for (i = 0; i < n; i++) {
        unsigned vk = in[i].u.ki.wVk, up = in[i].u.ki.dwFlags & 2, ctrl;
        if (in[i].type != 1) { append("sendinput.log", "mouse\n", 6); continue; }
        if (in[i].u.ki.dwFlags & 4) {                      /* KEYEVENTF_UNICODE */
            append("sendinput.log", line, snprintf(line, sizeof line, "%s char 0x%x\n", up ? "up" : "down", in[i].u.ki.wScan));
            continue;
        }
        if (vk == 0x11 || vk == 0xA2 || vk == 0xA3) { si_ctrl = !up; continue; }
        LOCK(mu); ctrl = si_ctrl || (mods_held() & 2); UNLOCK(mu);
        if (ctrl && (vk == 'C' || vk == 'V')) {
            LOCK(am);
            if (!up && sdir() && !pthread_create(&t, NULL, app_action, (void *)(uintptr_t)(tickets << 1 | (vk == 'C'))))
                { tickets++; pthread_detach(t); }
            UNLOCK(am);
            continue;
        }
        append("sendinput.log", line, snprintf(line, sizeof line, "%s 0x%x\n", up ? "up" : "down", vk));
    }
    return n;
}

/* ---------- nothing happens on this desktop ---------- */
API void *GetModuleHandle(const WCHAR *name) { static char self; return &self; }
API BOOL SetForegroundWindow(intptr_t h) { return 1; }
API BOOL AllowSetForegroundWindow(int pid) { return 1; }
API BOOL IsWindow(intptr_t h) { return h != 0; }
API BOOL ShowWindow(intptr_t h, int cmd) { return 1; }
API BOOL ReleaseCapture(void) { return 1; }
API intptr_t SendMessage(intptr_t h, int msg, intptr_t w, intptr_t l) { return 0; }
API BOOL EnumChildWindows(intptr_t parent, ENUMPROC cb, intptr_t l) { return 1; }
API void *GetDC(intptr_t h) { static char dc; return &dc; }
API int ReleaseDC(intptr_t h, void *dc) { return 1; }
API BOOL UpdateLayeredWindow(intptr_t h, void *dst, void *pt, void *size, void *src, void *srcpt,
                             int key, void *blend, int flags) { return 1; }
API int DwmSetWindowAttribute(intptr_t h, int attr, void *val, int size) { return 0; }   /* S_OK */
API int SetWindowTheme(intptr_t h, const WCHAR *app, const WCHAR *ids) { return 0; }
API int AccessibleObjectFromWindow(intptr_t h, uint32_t id, void *iid, void **ppv)
{
    if (ppv) *ppv = NULL;
    return (int)0x80004005;   /* E_FAIL */
}
