/*
 * win32.c: a stand-in for the Win32 libraries (user32, gdi32, kernel32, dwmapi,
 * shell32, shcore) on Linux, for Mono. It exports just the functions Desktop Pets
 * imports; each exe's .config maps those DLLs here (see win32.targets).
 *
 * Where X11 can answer, it does: the pointer and its buttons, the monitors,
 * the pet window (Mono's client window, lifted to the root so that Mono's own
 * top-level is never configured; its image and a shape cut from its alpha),
 * click-through, idle time, the window stacking, key presses and wheel steps
 * (XInput2 raw events) posted to the raw-input window as WM_INPUT. Processes
 * come from /proc. The rest keeps plain state or answers as a Windows desktop
 * at rest would.
 *
 * Build: gcc -shared -fPIC -O2 -fvisibility=hidden -o libwin32stub.so win32.c -lX11 -lXext -lXss -ldl -lpthread
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <X11/extensions/shape.h>
#include <X11/extensions/scrnsaver.h>
#include <X11/extensions/XI2.h>
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))
typedef int BOOL;
typedef uint32_t UINT;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cx, cy; } SIZE;
typedef struct { int32_t left, top, right, bottom; } RECT;

/* Win32 error codes, left in errno for SetLastError=true imports. */
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_WINDOW_HANDLE 1400

/* ------------------------------------------------------------ X connection */

static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static Display *dpy;
static Window root;
static int depth_in, failed;
static XErrorHandler prev_handler;
static XID bases[8];                 /* resource bases of this process's connections */
/* Xlib's public display struct names resource_base and resource_mask private3 and private4. */
static int nbases;

static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) { failed = e->error_code; return 0; }
    return prev_handler ? prev_handler(d, e) : 0;
}

static void note_base(XID id)
{
    XID base = id & ~((_XPrivDisplay)dpy)->private4;
    for (int i = 0; i < nbases; i++) if (bases[i] == base) return;
    if (nbases < 8) bases[nbases++] = base;
}

/* Takes the lock and traps X errors on our connection (a window may be gone)
   until x_end; Xlib's default handler would end the process. */
static int x_begin(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy) {
        XInitThreads();
        if (!(dpy = XOpenDisplay(NULL))) { pthread_mutex_unlock(&lock); return 0; }
        root = DefaultRootWindow(dpy);
        note_base(((_XPrivDisplay)dpy)->private3);
    }
    if (depth_in++ == 0) { XSync(dpy, False); failed = 0; prev_handler = XSetErrorHandler(on_error); }
    return 1;
}

static int x_end(void)
{
    int ok = !failed;
    if (--depth_in == 0) { XSync(dpy, False); XSetErrorHandler(prev_handler); }
    pthread_mutex_unlock(&lock);
    return ok;
}

static int is_local(Window w)
{
    XID base = w & ~((_XPrivDisplay)dpy)->private4;
    for (int i = 0; i < nbases; i++) if (bases[i] == base) return 1;
    return 0;
}

static long prop_long(Window w, const char *name, Atom type)
{
    Atom at; int fmt; unsigned long n, left; unsigned char *data = NULL; long v = 0;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1, False, type,
                           &at, &fmt, &n, &left, &data) == Success && data && n > 0 && fmt == 32)
        v = *(long *)data;
    if (data) XFree(data);
    return v;
}

static Window toplevel(Window w)
{
    Window r, parent, *kids;
    unsigned int n;
    while (w && w != root && XQueryTree(dpy, w, &r, &parent, &kids, &n)) {
        if (kids) XFree(kids);
        if (parent == root) return w;
        w = parent;
    }
    return 0;
}

/* The application window under a window manager's frame: the one with WM_STATE. */
static Window client_of(Window w, int depth)
{
    Atom wm_state = XInternAtom(dpy, "WM_STATE", False), at;
    int fmt; unsigned long n, left; unsigned char *data = NULL;
    XGetWindowProperty(dpy, w, wm_state, 0, 0, False, AnyPropertyType, &at, &fmt, &n, &left, &data);
    if (data) XFree(data);
    if (at != None || depth > 2) return at != None ? w : 0;
    Window r, parent, *kids, found = 0;
    unsigned int k;
    if (!XQueryTree(dpy, w, &r, &parent, &kids, &k)) return 0;
    for (unsigned int i = 0; i < k && !found; i++) found = client_of(kids[i], depth + 1);
    if (kids) XFree(kids);
    return found;
}

/* UTF-8 to NUL-terminated UTF-16; the units written, or -1 when max is too small. */
static int to_utf16(const char *s, uint16_t *out, int max)
{
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        else if (c >= 0x80) c = 0xFFFD;
        for (; more > 0 && (*p & 0xC0) == 0x80; more--) c = (c << 6) | (*p++ & 0x3F);
        if (more) c = 0xFFFD;
        if (n + (c > 0xFFFF ? 2 : 1) >= max) return -1;
        if (c > 0xFFFF) { c -= 0x10000; out[n++] = 0xD800 | (c >> 10); out[n++] = 0xDC00 | (c & 0x3FF); }
        else out[n++] = c;
    }
    if (max > 0) out[n] = 0;
    return max > 0 ? n : -1;
}

/* ------------------------------------------------------------ pointer, idle, clocks */

API BOOL GetCursorPos(POINT *pt)
{
    Window r, c; int rx = 0, ry = 0, wx, wy; unsigned int mask;
    if (!x_begin()) return 0;
    Bool on = XQueryPointer(dpy, root, &r, &c, &rx, &ry, &wx, &wy, &mask);
    pt->x = rx; pt->y = ry;
    return x_end() && on;
}

API UINT GetTickCount(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (UINT)((uint64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

typedef struct { UINT cbSize, dwTime; } LASTINPUTINFO;

API BOOL GetLastInputInfo(LASTINPUTINFO *li)
{
    static XScreenSaverInfo *info;
    int ev, er, ok = 0;
    if (li->cbSize != sizeof *li || !x_begin()) return 0;
    if (XScreenSaverQueryExtension(dpy, &ev, &er)) {
        if (!info) info = XScreenSaverAllocInfo();
        if (info && XScreenSaverQueryInfo(dpy, root, info)) { li->dwTime = GetTickCount() - (UINT)info->idle; ok = 1; }
    }
    return x_end() && ok;
}

API int GetSystemMetrics(int index)
{
    if (index == 36 || index == 37) return 4;        /* SM_CXDOUBLECLK, SM_CYDOUBLECLK */
    return 0;
}

API UINT GetDoubleClickTime(void) { return 500; }

API BOOL SystemParametersInfoW(UINT action, UINT ui, void *pv, UINT ini)
{
    if (action == 0x1042 && pv) { *(BOOL *)pv = 1; return 1; }  /* SPI_GETCLIENTAREAANIMATION: on */
    errno = ERROR_INVALID_PARAMETER;
    return 0;
}

/* Presses of buttons 1-3 seen by the raw input watcher (below), for GetAsyncKeyState's low bit. */
static volatile unsigned presses[3];

API short GetAsyncKeyState(int vk)
{
    static unsigned seen[3];
    Window r, c; int rx, ry, wx, wy; unsigned int mask = 0;
    if (!x_begin()) return 0;
    XQueryPointer(dpy, root, &r, &c, &rx, &ry, &wx, &wy, &mask);
    x_end();
    unsigned int bit = vk == 1 ? Button1Mask : vk == 2 ? Button3Mask : vk == 4 ? Button2Mask : 0; /* VK_[LRM]BUTTON */
    int i = vk == 1 ? 0 : vk == 2 ? 2 : vk == 4 ? 1 : -1, pressed = 0;
    /* The low bit: pressed since the last query, so a click too short to be seen down still counts. */
    if (i >= 0 && presses[i] != seen[i]) { seen[i] = presses[i]; pressed = 1; }
    return (short)(((mask & bit) ? 0x8000 : 0) | pressed);
}

/* Display-off notices never come; the registration succeeds. */
API void *RegisterPowerSettingNotification(void *recipient, void *guid, int flags) { return (void *)1; }

/* ------------------------------------------------------------ monitors */

typedef struct { int screen; short x, y, w, h; } XineramaScreen;
typedef struct { int32_t cbSize; RECT monitor, work; UINT flags; } MONITORINFO;
typedef int (*MonitorProc)(void *monitor, void *dc, void *rect, void *lp);
static RECT monitors[16];
static int nmonitors;

/* The monitors (Xinerama when loaded and active, else the whole screen). */
static void read_monitors(void)
{
    static void *xin;
    int n = 0;
    XineramaScreen *s = NULL;
    if (!xin) xin = dlopen("libXinerama.so.1", RTLD_NOW);
    Bool (*active)(Display *) = xin ? dlsym(xin, "XineramaIsActive") : NULL;
    XineramaScreen *(*query)(Display *, int *) = xin ? dlsym(xin, "XineramaQueryScreens") : NULL;
    if (active && query && active(dpy)) s = query(dpy, &n);
    nmonitors = 0;
    for (int i = 0; s && i < n && nmonitors < 16; i++)
        monitors[nmonitors++] = (RECT){ s[i].x, s[i].y, s[i].x + s[i].w, s[i].y + s[i].h };
    if (s) XFree(s);
    if (!nmonitors) monitors[nmonitors++] = (RECT){ 0, 0, DisplayWidth(dpy, DefaultScreen(dpy)), DisplayHeight(dpy, DefaultScreen(dpy)) };
}

API BOOL EnumDisplayMonitors(void *dc, void *clip, MonitorProc cb, void *lp)
{
    if (!x_begin()) return 0;
    read_monitors();
    int n = nmonitors;
    x_end();
    for (int i = 0; i < n; i++) if (!cb((void *)(intptr_t)(i + 1), NULL, &monitors[i], lp)) break;
    return 1;
}

/* The work area is the monitor cut by the window manager's _NET_WORKAREA (panels, docks). */
API BOOL GetMonitorInfoW(void *monitor, MONITORINFO *info)
{
    intptr_t i = (intptr_t)monitor - 1;
    if (i < 0 || i >= nmonitors || info->cbSize < (int)sizeof *info) { errno = ERROR_INVALID_PARAMETER; return 0; }
    RECT m = monitors[i], w = m;
    Atom at; int fmt; unsigned long n, left; unsigned char *data = NULL;
    if (!x_begin()) return 0;
    long desk = prop_long(root, "_NET_CURRENT_DESKTOP", XA_CARDINAL);
    if (XGetWindowProperty(dpy, root, XInternAtom(dpy, "_NET_WORKAREA", False), desk * 4, 4, False, XA_CARDINAL,
                           &at, &fmt, &n, &left, &data) == Success && data && n == 4 && fmt == 32) {
        long *a = (long *)data;
        if (a[0] > w.left) w.left = a[0];
        if (a[1] > w.top) w.top = a[1];
        if (a[0] + a[2] < w.right) w.right = a[0] + a[2];
        if (a[1] + a[3] < w.bottom) w.bottom = a[1] + a[3];
        if (w.right <= w.left || w.bottom <= w.top) w = m;
    }
    if (data) XFree(data);
    x_end();
    info->monitor = m;
    info->work = w;
    info->flags = m.left == 0 && m.top == 0;      /* MONITORINFOF_PRIMARY: the one at the origin */
    return 1;
}

/* The desktop's scale as an effective DPI: Xft.dpi, as Linux desktops set it, else 96. */
API int32_t GetDpiForMonitor(void *monitor, int type, UINT *x, UINT *y)
{
    int dpi = 96;
    if (!x_begin()) return (int32_t)0x80004005;   /* E_FAIL */
    const char *res = XResourceManagerString(dpy), *at = res ? strstr(res, "Xft.dpi:") : NULL;
    if (at && atoi(at + 8) > 0) dpi = atoi(at + 8);
    x_end();
    *x = *y = dpi;
    return 0;
}

/* ------------------------------------------------------------ the pet window */

typedef struct {
    Window w;
    int ex, lifted, x, y, cw, ch;
    unsigned char *mask;             /* last bounding shape, to skip unchanged ones */
    int mw, mh;
} Win;

static Win wins[32];
static int nwins;

static Win *win_of(Window w, int add)
{
    for (int i = 0; i < nwins; i++) if (wins[i].w == w) return &wins[i];
    if (!add || !w) return NULL;
    Win *p = &wins[nwins < 32 ? nwins++ : 31];
    free(p->mask);
    memset(p, 0, sizeof *p);
    p->w = w;
    p->ex = 0x080800A8;              /* the pet's: NOACTIVATE|LAYERED|TOOLWINDOW|TRANSPARENT|TOPMOST */
    note_base(w);
    return p;
}

/* WS_EX_TRANSPARENT: an empty input shape lets every click through. */
static void apply_input(Win *p)
{
    if (p->ex & 0x20) XShapeCombineRectangles(dpy, p->w, ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
    else XShapeCombineMask(dpy, p->w, ShapeInput, 0, 0, None, ShapeSet);
}

/* Moves Mono's client window out of its top-level onto the root, unmapped and
   override-redirect; from then on only this window is configured. */
static Win *lifted(Window w)
{
    Win *p = win_of(w, 1);
    if (p && !p->lifted) {
        XSetWindowAttributes sa;
        sa.override_redirect = True;
        XUnmapWindow(dpy, w);
        XChangeWindowAttributes(dpy, w, CWOverrideRedirect, &sa);
        XReparentWindow(dpy, w, root, p->x, p->y);
        apply_input(p);
        p->lifted = 1;
    }
    return p;
}

static void place(Win *p)
{
    if (p->cw > 0 && p->ch > 0) XMoveResizeWindow(dpy, p->w, p->x, p->y, p->cw, p->ch);
    else XMoveWindow(dpy, p->w, p->x, p->y);
}

API BOOL ShowWindow(void *hwnd, int cmd)
{
    XWindowAttributes a;
    if (!hwnd || !x_begin()) return 0;
    Win *p = lifted((Window)hwnd);
    int was = XGetWindowAttributes(dpy, p->w, &a) && a.map_state != IsUnmapped;
    if (cmd == 0) XUnmapWindow(dpy, p->w);       /* SW_HIDE */
    else { place(p); XMapRaised(dpy, p->w); }
    x_end();
    return was;
}

API BOOL SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, UINT flags)
{
    if (!hwnd || !x_begin()) return 0;
    Win *p = lifted((Window)hwnd);
    if (!(flags & 0x2)) { p->x = x; p->y = y; }                   /* SWP_NOMOVE */
    if (!(flags & 0x1) && cx > 0 && cy > 0) { p->cw = cx; p->ch = cy; } /* SWP_NOSIZE */
    place(p);
    if (!(flags & 0x4) && ((intptr_t)after == -1 || after == NULL)) XRaiseWindow(dpy, p->w); /* TOPMOST, TOP */
    return x_end();
}

API BOOL GetWindowRect(void *hwnd, RECT *r)
{
    XWindowAttributes a; Window c; int x = 0, y = 0;
    if (!x_begin()) return 0;
    int ok = XGetWindowAttributes(dpy, (Window)hwnd, &a)
          && XTranslateCoordinates(dpy, (Window)hwnd, root, 0, 0, &x, &y, &c);
    /* The outer edge, border included, as Windows counts a window's frame. */
    if (ok) { int b = a.border_width; r->left = x - b; r->top = y - b; r->right = x + a.width + b; r->bottom = y + a.height + b; }
    if (!x_end() || !ok) { errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }
    return 1;
}

API int GetWindowLongW(void *hwnd, int index)
{
    XWindowAttributes a;
    int v = 0;
    if (index != -20 || !x_begin()) return 0;                      /* GWL_EXSTYLE only */
    Win *p = win_of((Window)hwnd, 0);
    if (p) v = p->ex;
    else if (XGetWindowAttributes(dpy, (Window)hwnd, &a) && a.override_redirect) v = 0x8; /* menus, popups: topmost */
    x_end();
    return v;
}

API int SetWindowLongW(void *hwnd, int index, int value)
{
    if (index != -20 || !hwnd || !x_begin()) return 0;
    Win *p = win_of((Window)hwnd, 1);
    int old = p->ex;
    p->ex = value;
    apply_input(p);
    x_end();
    return old;
}

/* Device contexts and DIBs: plain memory. */
typedef struct { int magic, w, h, topdown; uint32_t *bits; } Dib;
typedef struct { int magic; Dib *sel; } Dc;
enum { DC_MAGIC = 0x44430001, DIB_MAGIC = 0x44494201 };
static Dc screen_dc = { DC_MAGIC, NULL };
static Dib stock_bitmap = { DIB_MAGIC, 1, 1, 1, NULL };

API void *GetDC(void *hwnd) { return &screen_dc; }
API int ReleaseDC(void *hwnd, void *dc) { return 1; }
API void *CreateCompatibleDC(void *dc)
{
    Dc *d = calloc(1, sizeof *d);
    if (d) { d->magic = DC_MAGIC; d->sel = &stock_bitmap; }
    return d;
}

typedef struct { int32_t biSize, biWidth, biHeight; int16_t biPlanes, biBitCount; } BIH;

API void *CreateDIBSection(void *dc, const BIH *bi, UINT usage, void **bits, void *section, UINT offset)
{
    int w = bi->biWidth, h = bi->biHeight < 0 ? -bi->biHeight : bi->biHeight;
    if (bits) *bits = NULL;
    if (bi->biBitCount != 32 || w <= 0 || h <= 0) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    Dib *d = calloc(1, sizeof *d);
    if (!d || !(d->bits = calloc((size_t)w * h, 4))) { free(d); return NULL; }
    d->magic = DIB_MAGIC; d->w = w; d->h = h; d->topdown = bi->biHeight < 0;
    if (bits) *bits = d->bits;
    return d;
}

API void *SelectObject(void *dc, void *obj)
{
    Dc *d = dc;
    if (!d || d->magic != DC_MAGIC || !obj || ((Dib *)obj)->magic != DIB_MAGIC) return NULL;
    Dib *old = d->sel;
    d->sel = obj;
    return old;
}

API BOOL DeleteDC(void *dc)
{
    Dc *d = dc;
    if (!d || d == &screen_dc || d->magic != DC_MAGIC) return 0;
    d->magic = 0; free(d);
    return 1;
}

API BOOL DeleteObject(void *obj)
{
    Dib *d = obj;
    if (!d || d == &stock_bitmap || d->magic != DIB_MAGIC) return 0;
    d->magic = 0; free(d->bits); free(d);
    return 1;
}

typedef struct { uint8_t op, flags, alpha, format; } BLENDFUNCTION;

/* The DIB's premultiplied pixels: those at least half opaque are shown in their
   own colour (un-premultiplied), the rest are cut away by the window's shape.
   The screen has no alpha visual, so this halves the worst error either way. */
static void paint(Win *p, Dib *dib, int sx, int sy, int w, int h)
{
    XWindowAttributes a;
    if (!XGetWindowAttributes(dpy, p->w, &a) || a.depth < 24) return;
    int bpl = (w + 7) / 8;
    uint32_t *px = malloc((size_t)w * h * 4);
    unsigned char *mask = calloc((size_t)bpl * h, 1);
    if (!px || !mask) { free(px); free(mask); return; }
    for (int y = 0; y < h; y++) {
        int row = sy + y;
        if (!dib->topdown) row = dib->h - 1 - row;
        for (int x = 0; x < w; x++) {
            uint32_t c = 0, v = (row >= 0 && row < dib->h && sx + x < dib->w) ? dib->bits[(size_t)row * dib->w + sx + x] : 0;
            unsigned al = v >> 24;
            if (al >= 128) {
                unsigned r = ((v >> 16) & 255) * 255 / al, g = ((v >> 8) & 255) * 255 / al, b = (v & 255) * 255 / al;
                c = (r > 255 ? 255 : r) << 16 | (g > 255 ? 255 : g) << 8 | (b > 255 ? 255 : b);
                mask[y * bpl + x / 8] |= 1 << (x & 7);
            }
            px[(size_t)y * w + x] = c;
        }
    }
    XImage *img = XCreateImage(dpy, a.visual, a.depth, ZPixmap, 0, (char *)px, w, h, 32, w * 4);
    if (img) {
        Pixmap pm = XCreatePixmap(dpy, p->w, w, h, a.depth);
        GC gc = XCreateGC(dpy, pm, 0, NULL);
        XPutImage(dpy, pm, gc, img, 0, 0, 0, 0, w, h);
        XSetWindowBackgroundPixmap(dpy, p->w, pm);
        XClearWindow(dpy, p->w);
        XFreeGC(dpy, gc);
        XFreePixmap(dpy, pm);
        XDestroyImage(img);          /* frees px */
    } else free(px);
    if (p->mask && p->mw == w && p->mh == h && !memcmp(p->mask, mask, (size_t)bpl * h)) { free(mask); return; }
    Pixmap shape = XCreateBitmapFromData(dpy, p->w, (char *)mask, w, h);
    XShapeCombineMask(dpy, p->w, ShapeBounding, 0, 0, shape, ShapeSet);
    XFreePixmap(dpy, shape);
    free(p->mask);
    p->mask = mask; p->mw = w; p->mh = h;
}

API BOOL UpdateLayeredWindow(void *hwnd, void *dcDst, POINT *dst, SIZE *size, void *dcSrc,
                             POINT *src, UINT key, BLENDFUNCTION *blend, UINT flags)
{
    Dc *d = dcSrc;
    if (!hwnd || !x_begin()) return 0;
    Win *p = lifted((Window)hwnd);
    if (dst) { p->x = dst->x; p->y = dst->y; }
    if (size && size->cx > 0 && size->cy > 0) { p->cw = size->cx; p->ch = size->cy; }
    place(p);
    if (d && d->magic == DC_MAGIC && d->sel && d->sel->bits && p->cw > 0)
        paint(p, d->sel, src ? src->x : 0, src ? src->y : 0, p->cw, p->ch);
    return x_end();
}

API BOOL GetLayeredWindowAttributes(void *hwnd, UINT *key, uint8_t *alpha, UINT *flags) { return 0; }

/* X's implicit pointer grab already keeps a drag's moves coming; capture is a stored value. */
static void *capture;
API void *SetCapture(void *hwnd) { void *old = capture; capture = hwnd; return old; }
API void *GetCapture(void) { return capture; }
API BOOL ReleaseCapture(void) { capture = NULL; return 1; }

/* ------------------------------------------------------------ other windows */

typedef int (*EnumProc)(void *hwnd, void *lp);

/* Top-level windows, front to back. */
API BOOL EnumWindows(EnumProc cb, void *lp)
{
    Window r, parent, *kids = NULL, *list = NULL;
    unsigned int n = 0;
    if (!x_begin()) return 0;
    if (XQueryTree(dpy, root, &r, &parent, &kids, &n) && n && (list = malloc(n * sizeof *list)))
        memcpy(list, kids, n * sizeof *list);
    if (kids) XFree(kids);
    x_end();
    for (unsigned int i = n; list && i-- > 0;) if (!cb((void *)list[i], lp)) break;
    free(list);
    return 1;
}

API void *GetWindow(void *hwnd, UINT cmd)
{
    Window r, parent, *kids = NULL, found = 0;
    unsigned int n = 0;
    if ((cmd != 2 && cmd != 3) || !x_begin()) return NULL;           /* GW_HWNDNEXT, GW_HWNDPREV */
    Window top = toplevel((Window)hwnd);
    if (top && XQueryTree(dpy, root, &r, &parent, &kids, &n))
        for (unsigned int i = 0; i < n; i++)
            if (kids[i] == top) { found = cmd == 3 ? (i + 1 < n ? kids[i + 1] : 0) : (i > 0 ? kids[i - 1] : 0); break; }
    if (kids) XFree(kids);
    x_end();
    return (void *)found;
}

API BOOL IsWindowVisible(void *hwnd)
{
    XWindowAttributes a;
    if (!x_begin()) return 0;
    int v = XGetWindowAttributes(dpy, (Window)hwnd, &a) && a.map_state == IsViewable && a.class == InputOutput;
    x_end();
    return v;
}

API BOOL IsIconic(void *hwnd) { return 0; }

API UINT GetWindowThreadProcessId(void *hwnd, UINT *pid)
{
    XWindowAttributes a;
    long p = 0;
    if (pid) *pid = 0;
    if (!x_begin()) return 0;
    Window w = (Window)hwnd, c;
    int exists = XGetWindowAttributes(dpy, w, &a);
    if (exists) {
        if (is_local(w)) p = getpid();
        else if (!(p = prop_long(w, "_NET_WM_PID", XA_CARDINAL)) && (c = client_of(w, 0)))
            p = is_local(c) ? getpid() : prop_long(c, "_NET_WM_PID", XA_CARDINAL);
    }
    x_end();
    if (pid) *pid = (UINT)p;
    return exists ? (p ? (UINT)p : 1) : 0;
}

/* The class: desktops and docks answer as the Windows shell's own, else WM_CLASS. */
API int GetClassNameW(void *hwnd, uint16_t *buf, int max)
{
    XClassHint hint = { NULL, NULL };
    char name[256] = "";
    if (!x_begin()) return 0;
    Window w = (Window)hwnd, c = client_of(w, 0);
    if (!c) c = w;
    Atom type = (Atom)prop_long(c, "_NET_WM_WINDOW_TYPE", XA_ATOM);
    if (type && type == XInternAtom(dpy, "_NET_WM_WINDOW_TYPE_DESKTOP", False)) strcpy(name, "Progman");
    else if (type && type == XInternAtom(dpy, "_NET_WM_WINDOW_TYPE_DOCK", False)) strcpy(name, "Shell_TrayWnd");
    else if (XGetClassHint(dpy, c, &hint) && hint.res_class) snprintf(name, sizeof name, "%s", hint.res_class);
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    x_end();
    int n = to_utf16(name, buf, max);
    if (n < 0) { name[0] = 0; n = 0; if (max > 0) buf[0] = 0; errno = ERROR_INSUFFICIENT_BUFFER; }
    return n;
}

API void *GetForegroundWindow(void)
{
    Window w = 0;
    int rev;
    if (!x_begin()) return NULL;
    w = (Window)prop_long(root, "_NET_ACTIVE_WINDOW", XA_WINDOW);
    if (!w) { XGetInputFocus(dpy, &w, &rev); w = w > PointerRoot ? toplevel(w) : 0; }
    x_end();
    return (void *)w;
}

/* A window's title (_NET_WM_NAME, else WM_NAME) and class (WM_CLASS), as FindWindow compares them. */
static int named(Window w, const char *cls, const char *title)
{
    Atom at; int fmt; unsigned long n, left; unsigned char *data = NULL; char *name = NULL;
    XClassHint hint = { NULL, NULL };
    int ok = 1;
    if (title) {
        if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 1024, False,
                               XInternAtom(dpy, "UTF8_STRING", False), &at, &fmt, &n, &left, &data) == Success && data && fmt == 8)
            ok = n == strlen(title) && !memcmp(data, title, n);
        else ok = XFetchName(dpy, w, &name) && !strcmp(name, title);
        if (data) XFree(data);
        if (name) XFree(name);
    }
    if (ok && cls) {
        ok = XGetClassHint(dpy, w, &hint) && ((hint.res_class && !strcasecmp(hint.res_class, cls)) || (hint.res_name && !strcasecmp(hint.res_name, cls)));
        if (hint.res_name) XFree(hint.res_name);
        if (hint.res_class) XFree(hint.res_class);
    }
    return ok;
}

/* The frontmost top-level window (the client in a window manager's frame) with that title and class. */
API void *FindWindowA(const char *cls, const char *title)
{
    Window r, parent, *kids = NULL, found = 0;
    unsigned int n = 0;
    if (!x_begin()) return NULL;
    if (XQueryTree(dpy, root, &r, &parent, &kids, &n))
        for (unsigned int i = n; i-- > 0 && !found;) {
            Window c = client_of(kids[i], 0);
            if (named(c ? c : kids[i], cls, title)) found = c ? c : kids[i];
        }
    if (kids) XFree(kids);
    x_end();
    return (void *)found;
}

/* Raises the window and gives it the focus: by _NET_ACTIVE_WINDOW where a window manager runs,
   else directly. A window that is not shown (the pet's menu owner) is left alone: Mono takes the
   restack of a window that is not a Control for one and throws. */
API BOOL SetForegroundWindow(void *hwnd)
{
    XWindowAttributes a;
    if (!hwnd || !x_begin()) return 0;
    Window w = (Window)hwnd, top = toplevel(w), c = top ? client_of(top, 0) : 0;
    if (!XGetWindowAttributes(dpy, w, &a) || a.map_state != IsViewable) { x_end(); return 0; }
    if (prop_long(root, "_NET_SUPPORTING_WM_CHECK", XA_WINDOW)) {
        XEvent e;
        memset(&e, 0, sizeof e);
        e.xclient.type = ClientMessage;
        e.xclient.window = c ? c : w;
        e.xclient.message_type = XInternAtom(dpy, "_NET_ACTIVE_WINDOW", False);
        e.xclient.format = 32;
        e.xclient.data.l[0] = 2;                      /* from a pager: no focus-stealing check */
        e.xclient.data.l[1] = CurrentTime;
        XSendEvent(dpy, root, False, SubstructureRedirectMask | SubstructureNotifyMask, &e);
    } else {
        XRaiseWindow(dpy, top ? top : w);
        XSetInputFocus(dpy, w, RevertToParent, CurrentTime);
    }
    return x_end();
}

/* Nothing is cloaked; the frame is the window's rectangle. */
API int32_t DwmGetWindowAttribute(void *hwnd, UINT attr, void *pv, UINT cb)
{
    if (attr == 14 && cb >= 4) { *(int32_t *)pv = 0; return 0; }   /* DWMWA_CLOAKED */
    if (attr == 9 && cb >= sizeof(RECT))                             /* DWMWA_EXTENDED_FRAME_BOUNDS */
        return GetWindowRect(hwnd, pv) ? 0 : (int32_t)0x80070006;   /* E_HANDLE */
    return (int32_t)0x80070057;                                      /* E_INVALIDARG */
}

/* 2 (QUNS_BUSY: a full-screen application is running) when the active window is full screen:
   _NET_WM_STATE_FULLSCREEN, or a rectangle that covers the whole monitor it is on; else 5
   (QUNS_ACCEPTS_NOTIFICATIONS). */
API int32_t SHQueryUserNotificationState(int *state)
{
    Window w = (Window)GetForegroundWindow();
    int full = 0;
    RECT r;
    *state = 5;
    if (!w || !x_begin()) return 0;
    Window c = client_of(w, 0);
    Atom at, fs = XInternAtom(dpy, "_NET_WM_STATE_FULLSCREEN", False);
    int fmt; unsigned long n, left; unsigned char *data = NULL;
    if (XGetWindowProperty(dpy, c ? c : w, XInternAtom(dpy, "_NET_WM_STATE", False), 0, 64, False, XA_ATOM,
                           &at, &fmt, &n, &left, &data) == Success && data && fmt == 32)
        for (unsigned long i = 0; i < n; i++) if ((Atom)((long *)data)[i] == fs) full = 1;
    if (data) XFree(data);
    if (!full && GetWindowRect((void *)w, &r)) {
        read_monitors();
        int x = (r.left + r.right) / 2, y = (r.top + r.bottom) / 2;
        for (int i = 0; i < nmonitors; i++) {
            RECT m = monitors[i];
            if (x >= m.left && x < m.right && y >= m.top && y < m.bottom)
                full = r.left <= m.left && r.top <= m.top && r.right >= m.right && r.bottom >= m.bottom;
        }
    }
    x_end();
    if (full) *state = 2;
    return 0;
}

/* ------------------------------------------------------------ raw input */

typedef struct { uint16_t page, usage; UINT flags; void *target; } RAWINPUTDEVICE;
typedef struct { int deviceid, mask_len; unsigned char *mask; } XIEventMask_;
typedef struct { int mask_len; unsigned char *mask; double *values; } XIValuatorState_;
typedef struct {
    int type; unsigned long serial; Bool send_event; Display *display; int extension, evtype;
    Time time; int deviceid, sourceid, detail, flags; XIValuatorState_ valuators; double *raw_values;
} XIRawEvent_;
typedef struct { int type, sourceid, number, scroll_type; double increment; int flags; } XIScrollClassInfo_;
typedef struct { int deviceid; char *name; int use, attachment; Bool enabled; int num_classes; XIScrollClassInfo_ **classes; } XIDeviceInfo_;

static Window key_target, mouse_target;
static Display *rdpy;
static Atom post_atom;
static UINT last_post[3];

/* lParam tokens that GetRawInputData reads back: key press, wheel step, horizontal step, 0x10 = negative. */
enum { TOKEN = 0x5700, T_KEY = 1, T_WHEEL = 2, T_HWHEEL = 4, T_NEG = 0x10 };

/* Mono dispatches a _SWF_PostMessageAtom client message to the window's WndProc. */
static void post(int kind)
{
    Window to = kind == T_KEY ? key_target : mouse_target;
    int slot = (kind & 0xF) >> 1;
    UINT now = GetTickCount();
    if (!to || now - last_post[slot] < 20) return;
    last_post[slot] = now;
    XEvent ev;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = to;
    ev.xclient.message_type = post_atom;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = to;
    ev.xclient.data.l[1] = 0x00FF;                /* WM_INPUT */
    ev.xclient.data.l[2] = 1;                     /* RIM_INPUTSINK */
    ev.xclient.data.l[3] = TOKEN | kind;
    XSendEvent(rdpy, to, False, NoEventMask, &ev);
    XFlush(rdpy);
}

/* XInput2 raw events (libXi, loaded if present): every key press, wheel button
   (4-7) and smooth-scroll valuator step on any device. */
static int watch_xi2(void)
{
    void *xi = dlopen("libXi.so.6", RTLD_NOW);
    Status (*version)(Display *, int *, int *) = xi ? dlsym(xi, "XIQueryVersion") : NULL;
    int (*select)(Display *, Window, XIEventMask_ *, int) = xi ? dlsym(xi, "XISelectEvents") : NULL;
    XIDeviceInfo_ *(*query)(Display *, int, int *) = xi ? dlsym(xi, "XIQueryDevice") : NULL;
    void (*freeinfo)(XIDeviceInfo_ *) = xi ? dlsym(xi, "XIFreeDeviceInfo") : NULL;
    int opcode, ev, er, major = 2, minor = 2, n = 0;
    if (!version || !select || !query || !freeinfo || !XQueryExtension(rdpy, "XInputExtension", &opcode, &ev, &er)
        || version(rdpy, &major, &minor) != Success) return 0;
    static uint32_t vscroll[256], hscroll[256];   /* per device: its scroll valuators */
    XIDeviceInfo_ *devs = query(rdpy, XIAllDevices, &n);
    for (int i = 0; i < n; i++)
        for (int k = 0; k < devs[i].num_classes; k++) {
            XIScrollClassInfo_ *c = devs[i].classes[k];
            if (c->type == XIScrollClass && devs[i].deviceid < 256 && c->number < 32)
                (c->scroll_type == XIScrollTypeVertical ? vscroll : hscroll)[devs[i].deviceid] |= 1u << c->number;
        }
    if (devs) freeinfo(devs);
    unsigned char bits[4] = { 0 };
    XIEventMask_ mask = { XIAllDevices, sizeof bits, bits };
    XISetMask(bits, XI_RawKeyPress); XISetMask(bits, XI_RawButtonPress); XISetMask(bits, XI_RawMotion);
    select(rdpy, root, &mask, 1);
    XFlush(rdpy);
    for (;;) {
        XEvent e;
        XNextEvent(rdpy, &e);
        XGenericEventCookie *ck = &e.xcookie;
        if (ck->type != GenericEvent || ck->extension != opcode || !XGetEventData(rdpy, ck)) continue;
        XIRawEvent_ *r = ck->data;
        if (ck->evtype == XI_RawKeyPress) post(T_KEY);
        else if (ck->evtype == XI_RawButtonPress && r->detail >= 1 && r->detail <= 3) presses[r->detail - 1]++;
        else if (ck->evtype == XI_RawButtonPress && r->detail >= 4 && r->detail <= 7)
            post((r->detail < 6 ? T_WHEEL : T_HWHEEL) | (r->detail == 5 || r->detail == 6 ? T_NEG : 0));
        else if (ck->evtype == XI_RawMotion && r->deviceid >= 0 && r->deviceid < 256 && r->sourceid >= 0 && r->sourceid < 256) {
            uint32_t vs = vscroll[r->deviceid] | vscroll[r->sourceid], hs = hscroll[r->deviceid] | hscroll[r->sourceid];
            int at = 0;
            for (int b = 0; b < r->valuators.mask_len * 8 && b < 32; b++) {
                if (!XIMaskIsSet(r->valuators.mask, b)) continue;
                double v = r->valuators.values[at++];
                if (v != 0 && (vs >> b & 1)) post(T_WHEEL | (v > 0 ? T_NEG : 0));
                if (v != 0 && (hs >> b & 1)) post(T_HWHEEL | (v < 0 ? T_NEG : 0));
            }
        }
        XFreeEventData(rdpy, ck);
    }
}

static void *watch(void *arg)
{
    char was[32] = { 0 }, now[32];
    if (watch_xi2()) return NULL;
    for (;;) {                                    /* without XInput2: key-down edges, polled */
        XQueryKeymap(rdpy, now);
        for (int i = 0; i < 32; i++) if (now[i] & ~was[i]) { post(T_KEY); break; }
        memcpy(was, now, sizeof was);
        usleep(10000);
    }
    return NULL;
}

API BOOL RegisterRawInputDevices(RAWINPUTDEVICE *devs, UINT count, UINT size)
{
    if (size != sizeof(RAWINPUTDEVICE) || !devs) { errno = ERROR_INVALID_PARAMETER; return 0; }
    if (!x_begin()) { errno = 1; return 0; }     /* ERROR_INVALID_FUNCTION: no display */
    int ok = 1;
    if (!rdpy) {
        XInitThreads();
        if ((rdpy = XOpenDisplay(NULL))) {
            pthread_t t;
            post_atom = XInternAtom(rdpy, "_SWF_PostMessageAtom", False);
            ok = pthread_create(&t, NULL, watch, NULL) == 0;
            if (ok) pthread_detach(t);
        } else ok = 0;
    }
    for (UINT i = 0; ok && i < count; i++) {
        Window to = (devs[i].flags & 0x1) ? 0 : (Window)devs[i].target;   /* RIDEV_REMOVE */
        if (devs[i].page == 1 && devs[i].usage == 6) key_target = to;
        else if (devs[i].page == 1 && devs[i].usage == 2) mouse_target = to;
        if (to) note_base(to);
    }
    x_end();
    if (!ok) errno = 1;
    return ok;
}

/* A RAWINPUT for a token: header (type, size, device, wParam), then RAWKEYBOARD
   (MakeCode, Flags, Reserved, VKey, Message, Extra) or RAWMOUSE (usFlags, pad,
   usButtonFlags, usButtonData, ...). */
API UINT GetRawInputData(void *h, UINT cmd, void *data, UINT *size, UINT header)
{
    uintptr_t t = (uintptr_t)h;
    UINT hdr = 8 + 2 * sizeof(void *);
    if (cmd != 0x10000003 || header != hdr || (t & ~(uintptr_t)0xFF) != TOKEN || !size) { errno = ERROR_INVALID_PARAMETER; return (UINT)-1; }
    int key = (t & 0xF) == T_KEY;
    UINT need = hdr + (key ? 16 : 24);
    if (!data) { *size = need; return 0; }
    if (*size < need) { errno = ERROR_INSUFFICIENT_BUFFER; return (UINT)-1; }
    unsigned char *b = data;
    memset(b, 0, need);
    UINT type = key ? 1 : 0, wparam = 1;
    memcpy(b, &type, 4);
    memcpy(b + 4, &need, 4);
    memcpy(b + 16, &wparam, 4);
    if (key) { UINT msg = 0x0100; memcpy(b + hdr + 8, &msg, 4); }   /* WM_KEYDOWN, Flags 0: a press */
    else {
        uint16_t flags = (t & T_HWHEEL) ? 0x0800 : 0x0400;
        int16_t delta = (t & T_NEG) ? -120 : 120;
        memcpy(b + hdr + 4, &flags, 2);
        memcpy(b + hdr + 6, &delta, 2);
    }
    return need;
}

/* ------------------------------------------------------------ processes, from /proc */

#define PTAG 0x5E7E00000000ULL
static int pid_of(void *h) { return ((uint64_t)(uintptr_t)h >> 32 << 32) == PTAG ? (int)((uintptr_t)h & 0xFFFFFFFF) : -1; }

static int proc_stat(int pid, char *state, unsigned long long *ut, unsigned long long *st, unsigned long long *start)
{
    char path[64], buf[1024];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    char *p = strrchr(buf, ')');
    return p && sscanf(p + 2, "%c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %llu %llu %*d %*d %*d %*d %*d %*d %llu",
                       state, ut, st, start) == 4;
}

API void *OpenProcess(UINT access, BOOL inherit, UINT pid)
{
    char path[32];
    struct stat s;
    snprintf(path, sizeof path, "/proc/%u", pid);
    if (pid == 0 || stat(path, &s) != 0) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    return (void *)(uintptr_t)(PTAG | pid);
}

API BOOL CloseHandle(void *h)
{
    if (pid_of(h) < 0) { errno = ERROR_INVALID_HANDLE; return 0; }
    return 1;
}

/* FILETIMEs: creation since 1601, kernel and user time, all in 100 ns. */
API BOOL GetProcessTimes(void *h, int64_t *created, int64_t *exited, int64_t *kernel, int64_t *user)
{
    char state, line[256];
    unsigned long long ut, st, start, boot = 0;
    long tck = sysconf(_SC_CLK_TCK);
    int pid = pid_of(h);
    if (pid < 0 || !proc_stat(pid, &state, &ut, &st, &start)) { errno = ERROR_INVALID_HANDLE; return 0; }
    FILE *f = fopen("/proc/stat", "r");
    while (f && fgets(line, sizeof line, f)) if (sscanf(line, "btime %llu", &boot) == 1) break;
    if (f) fclose(f);
    *created = (int64_t)(boot * 10000000ULL + start * 10000000ULL / tck + 116444736000000000ULL);
    *exited = 0;
    *kernel = (int64_t)(st * 10000000ULL / tck);
    *user = (int64_t)(ut * 10000000ULL / tck);
    return 1;
}

API BOOL QueryFullProcessImageNameW(void *h, UINT flags, uint16_t *buf, UINT *size)
{
    char path[64], exe[4096];
    int pid = pid_of(h);
    if (pid < 0) { errno = ERROR_INVALID_HANDLE; return 0; }
    snprintf(path, sizeof path, "/proc/%d/exe", pid);
    ssize_t n = readlink(path, exe, sizeof exe - 1);
    if (n <= 0) { errno = 5; return 0; }         /* ERROR_ACCESS_DENIED: another user's process */
    exe[n] = 0;
    int k = to_utf16(exe, buf, (int)*size);
    if (k < 0) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    *size = (UINT)k;
    return 1;
}

API BOOL GetExitCodeProcess(void *h, UINT *code)
{
    char state;
    unsigned long long ut, st, start;
    int pid = pid_of(h);
    if (pid < 0) { errno = ERROR_INVALID_HANDLE; return 0; }
    *code = proc_stat(pid, &state, &ut, &st, &start) && state != 'Z' ? 259 : 0;   /* STILL_ACTIVE */
    return 1;
}
