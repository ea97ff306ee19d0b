/*
 * Stand-in for the Win32 user32/kernel32 entries that WinWindowHelper imports, implemented over
 * X11 (windows) and /proc (processes) so the launcher runs under Mono on Linux. build.sh builds it
 * twice, as libuser32.so and libkernel32.so, which Mono loads for user32.dll and kernel32.dll.
 * Types follow Mono's marshalling: BOOL (WINBOOL here) is a 4-byte int, strings are UTF-16, HWND is
 * the X Window id.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>
#include <X11/Xlibint.h>
#include <X11/Xutil.h>
#include <X11/extensions/XResproto.h>

typedef int WINBOOL;   // Win32 BOOL, 4 bytes; Xmd.h already has a one-byte BOOL
typedef uint16_t WCHAR;
typedef void *HANDLE;
typedef void *HWND;

#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
#define TH32CS_SNAPPROCESS 0x2
#define STILL_ACTIVE 259
#define GW_OWNER 4
#define SW_SHOW 5
#define SW_RESTORE 9
#define WM_CLOSE 0x0010
#define WIN(h) ((Window)(uintptr_t)(h))

/* Laid out as on Windows x64: natural alignment puts 4 bytes of padding before the heap id. */
typedef struct
{
    uint32_t dwSize;
    uint32_t cntUsage;
    uint32_t th32ProcessID;
    uintptr_t th32DefaultHeapID;
    uint32_t th32ModuleID;
    uint32_t cntThreads;
    uint32_t th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    WCHAR szExeFile[260];
} PROCESSENTRY32W;

/* ---- processes, from /proc ---- */

typedef struct
{
    uint32_t pid, ppid;
    char name[64];
} Entry;

/* One type serves both handle kinds: a process (pid) and a snapshot (entries). */
typedef struct
{
    int pid;
    size_t count, next;
    Entry *entries;
} Handle;

/* Reads name, state and parent pid from /proc/PID/stat. The name is taken between the first '('
 * and the last ')' since it may itself hold spaces and parentheses. */
static WINBOOL read_stat(int pid, char *name, size_t cap, char *state, int *ppid)
{
    char path[64], buf[4096];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    char *open = strchr(buf, '('), *close = strrchr(buf, ')');
    if (!open || !close || close < open || sscanf(close + 1, " %c %d", state, ppid) != 2)
        return 0;
    if (name)
    {
        size_t len = (size_t)(close - open - 1) < cap ? (size_t)(close - open - 1) : cap - 1;
        memcpy(name, open + 1, len);
        name[len] = 0;
    }
    return 1;
}

/* UTF-8 to UTF-16 with a terminator; bytes that are not UTF-8 become U+FFFD. Returns the length
 * in units, or -1 when the string and its terminator do not fit in cap units. */
static int to_utf16(const char *s, WCHAR *out, int cap)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p)
    {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if ((c >= 0x80 && c < 0xC0) || c >= 0xF8)
            c = 0xFFFD;
        else if (extra)
        {
            c &= 0x3F >> extra;
            for (int i = 0; i < extra; i++, p++)
            {
                if ((*p & 0xC0) != 0x80)
                {
                    c = 0xFFFD;
                    break;
                }
                c = c << 6 | (*p & 0x3F);
            }
            if (c > 0x10FFFF)
                c = 0xFFFD;
        }
        if (n + (c >= 0x10000 ? 2 : 1) >= cap)
            return -1;
        if (c >= 0x10000)
        {
            out[n++] = (WCHAR)(0xD800 | (c - 0x10000) >> 10);
            out[n++] = (WCHAR)(0xDC00 | (c & 0x3FF));
        }
        else
            out[n++] = (WCHAR)c;
    }
    if (cap < 1)
        return -1;
    out[n] = 0;
    return n;
}

/* The .exe a Mono process runs: the first argument after the runtime that ends in .exe, made
 * absolute against the process's own working directory, since Windows reports the app's exe. */
static WINBOOL mono_assembly(int pid, char *out)
{
    static const size_t cap = 65536;
    char path[64], *args = malloc(cap);
    WINBOOL found = 0;
    snprintf(path, sizeof path, "/proc/%d/cmdline", pid);
    FILE *f = args ? fopen(path, "r") : NULL;
    if (f)
    {
        size_t n = fread(args, 1, cap - 1, f);
        fclose(f);
        args[n] = 0;
        for (char *a = args + strlen(args) + 1; !found && a < args + n; a += strlen(a) + 1)
        {
            size_t len = strlen(a);
            if (len < 4 || strcasecmp(a + len - 4, ".exe") != 0)
                continue;
            char full[PATH_MAX + 64];
            if (a[0] == '/')
                snprintf(full, sizeof full, "%s", a);
            else
                snprintf(full, sizeof full, "/proc/%d/cwd/%s", pid, a);
            found = realpath(full, out) != NULL;
        }
    }
    free(args);
    return found;
}

static WINBOOL image_path(int pid, char *out)
{
    char link[64];
    snprintf(link, sizeof link, "/proc/%d/exe", pid);
    ssize_t n = readlink(link, out, PATH_MAX - 1);
    if (n <= 0)
        return 0;
    out[n] = 0;
    const char *base = strrchr(out, '/');
    base = base ? base + 1 : out;
    if (strncmp(base, "mono", 4) == 0)
    {
        char assembly[PATH_MAX];
        if (mono_assembly(pid, assembly))
            strcpy(out, assembly);
    }
    return 1;
}

HANDLE OpenProcess(uint32_t desiredAccess, WINBOOL inherit, int pid)
{
    char path[64];
    struct stat st;
    snprintf(path, sizeof path, "/proc/%d", pid);
    if (pid <= 0 || stat(path, &st) != 0)
        return NULL;
    Handle *p = calloc(1, sizeof *p);
    if (p)
        p->pid = pid;
    return p;
}

WINBOOL GetExitCodeProcess(HANDLE h, uint32_t *code)
{
    Handle *p = h;
    char state;
    int ppid;
    // A zombie has exited and only waits to be reaped; the real exit code is not ours to read.
    *code = read_stat(p->pid, NULL, 0, &state, &ppid) && state != 'Z' && state != 'X' ? STILL_ACTIVE : 0;
    return 1;
}

WINBOOL QueryFullProcessImageNameW(HANDLE h, int flags, WCHAR *name, int *size)
{
    Handle *p = h;
    char path[PATH_MAX];
    if (!image_path(p->pid, path))
        return 0;
    int n = to_utf16(path, name, *size);
    if (n < 0)
        return 0;
    *size = n;
    return 1;
}

HANDLE CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    if (!(flags & TH32CS_SNAPPROCESS))
        return INVALID_HANDLE_VALUE;
    DIR *dir = opendir("/proc");
    Handle *s = dir ? calloc(1, sizeof *s) : NULL;
    if (!s)
    {
        if (dir)
            closedir(dir);
        return INVALID_HANDLE_VALUE;
    }
    size_t cap = 0;
    struct dirent *d;
    while ((d = readdir(dir)))
    {
        char *end, state;
        int ppid;
        long id = strtol(d->d_name, &end, 10);
        Entry e;
        // Skips non-process entries and processes that ended since the directory was read.
        if (*end || id <= 0 || !read_stat((int)id, e.name, sizeof e.name, &state, &ppid))
            continue;
        if (s->count == cap)
        {
            Entry *grown = realloc(s->entries, (cap = cap ? cap * 2 : 256) * sizeof *grown);
            if (!grown)
                break;
            s->entries = grown;
        }
        e.pid = (uint32_t)id;
        e.ppid = (uint32_t)ppid;
        s->entries[s->count++] = e;
    }
    closedir(dir);
    return s;
}

/* Shared by First and Next as a static, so First never binds to the other library's copy of Next
 * (Mono may load both libraries into the global symbol scope). */
static WINBOOL next_entry(Handle *s, PROCESSENTRY32W *entry)
{
    if (entry->dwSize < sizeof *entry || s->next >= s->count)
        return 0;
    Entry *e = &s->entries[s->next++];
    uint32_t size = entry->dwSize;
    memset(entry, 0, sizeof *entry);
    entry->dwSize = size;
    entry->th32ProcessID = e->pid;
    entry->th32ParentProcessID = e->ppid;
    entry->cntThreads = 1;
    to_utf16(e->name, entry->szExeFile, 260);
    return 1;
}

WINBOOL Process32FirstW(HANDLE h, PROCESSENTRY32W *entry)
{
    Handle *s = h;
    s->next = 0;
    return next_entry(s, entry);
}

WINBOOL Process32NextW(HANDLE h, PROCESSENTRY32W *entry)
{
    return next_entry(h, entry);
}

WINBOOL CloseHandle(HANDLE h)
{
    Handle *p = h;
    free(p->entries);
    free(p);
    return 1;
}

/* ---- windows, from X11 ---- */

/* One connection of our own, shared by the UI thread and background threads under this lock. */
static pthread_mutex_t x_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static XErrorHandler prev_handler;
static int x_error;

/* An error on our connection (usually a window that vanished mid-call) is noted, not fatal;
 * errors on other connections go on to whichever handler was there before (Mono's own). */
static int on_x_error(Display *d, XErrorEvent *e)
{
    if (d == dpy)
    {
        x_error = e->error_code;
        return 0;
    }
    return prev_handler ? prev_handler(d, e) : 0;
}

/* Takes the lock and opens the display on first use; returns 0 (lock released) without X. */
static WINBOOL x_begin(void)
{
    pthread_mutex_lock(&x_lock);
    if (!dpy)
        dpy = XOpenDisplay(NULL);
    if (!dpy)
    {
        pthread_mutex_unlock(&x_lock);
        return 0;
    }
    // Set again on every call since whoever sets a handler after us (Mono does) replaces ours.
    XErrorHandler old = XSetErrorHandler(on_x_error);
    if (old != on_x_error)
        prev_handler = old;
    x_error = 0;
    return 1;
}

/* Releases the lock; with sync, first waits for the server so the requests' errors are in. */
static WINBOOL x_end(WINBOOL sync)
{
    if (sync)
        XSync(dpy, False);
    WINBOOL ok = x_error == 0;
    pthread_mutex_unlock(&x_lock);
    return ok;
}

/* First 32-bit item of a window property, or 0 when the window or the property is missing. */
static unsigned long prop32(Window w, const char *name)
{
    Atom type;
    int format;
    unsigned long count, after, value = 0;
    unsigned char *data = NULL;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1, False, AnyPropertyType,
                           &type, &format, &count, &after, &data) == Success
        && data && format == 32 && count)
        value = ((unsigned long *)data)[0];
    if (data)
        XFree(data);
    return value;
}

/* The pid of the local client that created a window, asked of the server (X-Resource 1.2), for
 * windows without _NET_WM_PID: Mono's Windows Forms does not set it on its forms. Written against
 * Xlib's request macros so only libX11 is needed; 0 when the server cannot tell. */
static unsigned long client_pid(Window w)
{
    static int opcode = -1;
    int event, error;
    if (opcode < 0 && !XQueryExtension(dpy, XRES_NAME, &opcode, &event, &error))
        opcode = 0;
    if (!opcode)
        return 0;
    xXResQueryClientIdsReq *req;
    xXResQueryClientIdsReply rep;
    unsigned long pid = 0;
    LockDisplay(dpy);
    GetReqExtra(XResQueryClientIds, sz_xXResClientIdSpec, req);
    req->reqType = (CARD8)opcode;
    req->XResReqType = X_XResQueryClientIds;
    req->numSpecs = 1;
    CARD32 *spec = (CARD32 *)(req + 1);
    spec[0] = (CARD32)w;
    spec[1] = X_XResLocalClientPIDMask;
    if (_XReply(dpy, (xReply *)&rep, 0, xFalse))
    {
        // Each id is client, mask, length in bytes, then the value; one spec gives one pid at most.
        if (rep.length >= 4 && rep.length <= 64)
        {
            CARD32 data[64];
            _XRead(dpy, (char *)data, (long)rep.length * 4);
            if (data[1] == X_XResLocalClientPIDMask && data[2] >= 4)
                pid = data[3];
        }
        else if (rep.length)
            _XEatDataWords(dpy, rep.length);
    }
    UnlockDisplay(dpy);
    SyncHandle();
    return pid;
}

static WINBOOL viewable(Window w)
{
    XWindowAttributes a;
    return XGetWindowAttributes(dpy, w, &a) && a.map_state == IsViewable;
}

/* The window a window manager manages within w: w or one below it whose WM_STATE is normal or
 * iconic, or 0. Looks two levels down, enough for a frame and a wrapper, so that without a window
 * manager the many child windows of a form are not all walked. */
static Window client_in(Window w, int depth)
{
    Window root, parent, *kids = NULL, found = 0;
    unsigned int n = 0;
    if (prop32(w, "WM_STATE"))
        return w;
    if (depth == 0 || !XQueryTree(dpy, w, &root, &parent, &kids, &n))
        return 0;
    for (unsigned int i = n; !found && i-- > 0;)
        found = client_in(kids[i], depth - 1);
    if (kids)
        XFree(kids);
    return found;
}

WINBOOL EnumWindows(WINBOOL (*callback)(HWND, intptr_t), intptr_t lParam)
{
    Window root, parent, *kids = NULL, *list = NULL;
    unsigned int n = 0;
    if (!callback || !x_begin())
        return 0;
    WINBOOL ok = XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n) != 0;
    if (ok && n && (list = malloc(n * sizeof *list)))
    {
        // A reparenting window manager puts each top-level window in a frame of its own; the
        // window inside it is the one Windows would list.
        for (unsigned int i = 0; i < n; i++)
        {
            Window client = client_in(kids[i], 2);
            list[i] = client ? client : kids[i];
        }
    }
    if (kids)
        XFree(kids);
    x_end(0);
    if (!list)
        return ok && n == 0;
    // Called unlocked since the callback calls the other entries. XQueryTree lists bottom to top;
    // Windows enumerates the topmost first.
    for (unsigned int i = n; i-- > 0;)
    {
        if (!callback((HWND)(uintptr_t)list[i], lParam))
            break;
    }
    free(list);
    return 1;
}

uint32_t GetWindowThreadProcessId(HWND hwnd, uint32_t *pid)
{
    unsigned long value = 0;
    if (x_begin())
    {
        value = prop32(WIN(hwnd), "_NET_WM_PID");
        if (!value)
            value = client_pid(WIN(hwnd));
        x_end(0);
    }
    if (pid)
        *pid = (uint32_t)value;
    // No thread id is known; the pid stands in, as the main thread's id equals it on Linux.
    return (uint32_t)value;
}

WINBOOL IsWindowVisible(HWND hwnd)
{
    if (!x_begin())
        return 0;
    // A minimised window stays visible on Windows; a window manager unmaps it.
    WINBOOL visible = viewable(WIN(hwnd)) || prop32(WIN(hwnd), "WM_STATE") == IconicState;
    x_end(0);
    return visible;
}

HWND GetWindow(HWND hwnd, uint32_t cmd)
{
    Window owner = 0;
    if (cmd != GW_OWNER || !x_begin())
        return NULL;
    // A transient for the root window is a group hint, not an owner.
    if (!XGetTransientForHint(dpy, WIN(hwnd), &owner) || owner == DefaultRootWindow(dpy))
        owner = 0;
    x_end(0);
    return (HWND)(uintptr_t)owner;
}

WINBOOL IsIconic(HWND hwnd)
{
    if (!x_begin())
        return 0;
    WINBOOL iconic = prop32(WIN(hwnd), "WM_STATE") == IconicState;
    x_end(0);
    return iconic;
}

WINBOOL ShowWindow(HWND hwnd, int cmd)
{
    if (!x_begin())
        return 0;
    // Like Windows, the result is whether the window was visible before.
    WINBOOL was = viewable(WIN(hwnd));
    if (cmd == SW_SHOW || cmd == SW_RESTORE)
        XMapRaised(dpy, WIN(hwnd));
    x_end(1);
    return was;
}

/* Sends target a client message of the given type about w, with a first value and the time. */
static WINBOOL client_message(Window target, long mask, Window w, const char *type, long first)
{
    XEvent ev;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = w;
    ev.xclient.message_type = XInternAtom(dpy, type, False);
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = first;
    ev.xclient.data.l[1] = CurrentTime;
    return XSendEvent(dpy, target, False, mask, &ev) != 0;
}

WINBOOL SetForegroundWindow(HWND hwnd)
{
    if (!x_begin())
        return 0;
    XRaiseWindow(dpy, WIN(hwnd));
    XSetInputFocus(dpy, WIN(hwnd), RevertToParent, CurrentTime);
    // A window manager raises the frame only when asked to activate the window; source 2 (a
    // pager) is not held back as focus stealing.
    client_message(DefaultRootWindow(dpy), SubstructureRedirectMask | SubstructureNotifyMask,
                   WIN(hwnd), "_NET_ACTIVE_WINDOW", 2);
    return x_end(1);
}

WINBOOL PostMessageW(HWND hwnd, uint32_t msg, uintptr_t wParam, intptr_t lParam)
{
    // Only WM_CLOSE has an X counterpart: the window manager's close request, which Mono turns
    // into WM_CLOSE for the form.
    if (msg != WM_CLOSE || !x_begin())
        return 0;
    WINBOOL sent = client_message(WIN(hwnd), NoEventMask, WIN(hwnd), "WM_PROTOCOLS",
                                  (long)XInternAtom(dpy, "WM_DELETE_WINDOW", False));
    return x_end(1) && sent;
}
