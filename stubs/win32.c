/*
 * 替身：Windows 的 user32 / gdi32 / dwmapi 在 Mono 下没有，这里用 Xlib 做一个小替身，
 * 只实现自动爆灯缩小态调用到的那几个函数（AutoBaodeng.exe.config 把三个 dll 映射到本库）。
 * Mono 里 Control.Handle 是窗口客户区的 X 窗口；顶层窗口的标题在 _NET_WM_NAME（UTF-8）。
 * 编译：gcc -shared -fPIC -o libwin32stub.so win32.c -lX11 -lpthread
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>

typedef int BOOL;
typedef struct { int L, T, R, B; } RECT;
typedef struct { int X, Y; } PNT;
typedef struct { int W, H; } SZ;
typedef struct { int biSize, biWidth, biHeight; short biPlanes, biBitCount; int rest[6]; } BMIH;
typedef struct { int w, h; uint32_t *bits; } Bitmap;      /* 自上而下的 32 位像素 */
typedef struct { Bitmap *sel; } Dc;
typedef BOOL (*EnumProc)(void *h, void *p);

static Display *dpy;
static int ignore(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }
static int (*prev)(Display *, XErrorEvent *);

/* 每次调用前后：窗口可能已经没了，X 错误一律吞掉，不让进程退出 */
static Display *X(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    if (dpy) prev = XSetErrorHandler(ignore);
    return dpy;
}
static void Done(void) { XSync(dpy, False); XSetErrorHandler(prev); }

/* ---------------- user32：扩展样式只记住，不改窗口 ---------------- */
static struct { long h; int v; } styles[64];

int GetWindowLong(void *h, int i)
{
    (void)i;
    for (int k = 0; k < 64; k++) if (styles[k].h == (long)h) return styles[k].v;
    return 0;
}

int SetWindowLong(void *h, int i, int v)
{
    (void)i;
    int k = 0;
    while (k < 63 && styles[k].h && styles[k].h != (long)h) k++;
    int old = styles[k].h == (long)h ? styles[k].v : 0;
    styles[k].h = (long)h; styles[k].v = v;
    return old;
}

void *GetDC(void *h) { return h ? h : (void *)1; }
int ReleaseDC(void *h, void *dc) { (void)h; (void)dc; return 1; }

/* 顶层窗口：有窗口管理器时用它的 _NET_CLIENT_LIST，否则是根窗口的子窗口 */
BOOL EnumWindows(EnumProc cb, void *p)
{
    if (!X()) return 0;
    Window root = DefaultRootWindow(dpy), r, parent, *kids = NULL;
    unsigned int n = 0;
    Atom type; int fmt; unsigned long cnt = 0, after; unsigned char *list = NULL;
    if (XGetWindowProperty(dpy, root, XInternAtom(dpy, "_NET_CLIENT_LIST", False), 0, 4096, False,
                           XA_WINDOW, &type, &fmt, &cnt, &after, &list) == Success && list && cnt)
    {
        kids = malloc(cnt * sizeof(Window));
        memcpy(kids, list, cnt * sizeof(Window));
        n = (unsigned int)cnt;
    }
    else XQueryTree(dpy, root, &r, &parent, &kids, &n);
    if (list) XFree(list);
    Done();
    for (unsigned int i = 0; i < n; i++)
        if (!cb((void *)kids[i], p)) break;
    if (kids) free(kids);
    return 1;
}

/* 标题（UTF-8）转成 UTF-16 写进 buf，最多 n-1 个字符 */
int GetWindowTextW(void *h, uint16_t *buf, int n)
{
    int len = 0;
    if (n <= 0) return 0;
    buf[0] = 0;
    if (!X()) return 0;
    Atom type; int fmt; unsigned long cnt = 0, after; unsigned char *s = NULL;
    XGetWindowProperty(dpy, (Window)h, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 1024, False,
                       XInternAtom(dpy, "UTF8_STRING", False), &type, &fmt, &cnt, &after, &s);
    if (!s || !cnt) { if (s) XFree(s); s = NULL; XFetchName(dpy, (Window)h, (char **)&s); cnt = s ? strlen((char *)s) : 0; }
    for (unsigned long i = 0; i < cnt && len < n - 1; )
    {
        unsigned c = s[i], cp, more;
        if (c < 0x80) { cp = c; more = 0; }
        else if (c < 0xE0) { cp = c & 0x1F; more = 1; }
        else if (c < 0xF0) { cp = c & 0x0F; more = 2; }
        else { cp = c & 0x07; more = 3; }
        for (i++; more && i < cnt; more--, i++) cp = (cp << 6) | (s[i] & 0x3F);
        if (cp >= 0x10000 && len < n - 2) { cp -= 0x10000; buf[len++] = 0xD800 | (cp >> 10); buf[len++] = 0xDC00 | (cp & 0x3FF); }
        else if (cp < 0x10000) buf[len++] = (uint16_t)cp;
    }
    buf[len] = 0;
    if (s) XFree(s);
    Done();
    return len;
}

/* 窗口在屏幕上的位置和大小 */
BOOL GetWindowRect(void *h, RECT *r)
{
    if (!X()) return 0;
    XWindowAttributes a; Window child; int x = 0, y = 0;
    BOOL ok = XGetWindowAttributes(dpy, (Window)h, &a) &&
              XTranslateCoordinates(dpy, (Window)h, DefaultRootWindow(dpy), 0, 0, &x, &y, &child);
    Done();
    if (!ok) return 0;
    r->L = x; r->T = y; r->R = x + a.width; r->B = y + a.height;
    return 1;
}

/* 最小化（图标化）或没映射的窗口都算 */
BOOL IsIconic(void *h)
{
    if (!X()) return 0;
    XWindowAttributes a;
    BOOL ok = XGetWindowAttributes(dpy, (Window)h, &a);
    Done();
    return ok && a.map_state != IsViewable;
}

/* 分层窗口保持 UpdateLayeredWindow 给的大小（和 Windows 一样）：Mono 从最小化恢复后会按它记着的
   旧大小把窗口改回去，这里每 0.1 秒看一次，窗口还是分层的就再改回来 */
static volatile Window lay_win, lay_top;
static volatile int lay_w, lay_h;
static pthread_t keeper;

/* 改成 w×h：窗口管理器按 WM_NORMAL_HINTS 限大小（Mono 给固定边框的窗口设过最小 = 最大），先改掉 */
static void Fit(Display *d, Window top, Window win, int w, int h, PNT *pd)
{
    XSizeHints *sh = XAllocSizeHints();
    long sup = 0;
    XGetWMNormalHints(d, top, sh, &sup);
    sh->flags |= PMinSize | PMaxSize;
    sh->min_width = sh->max_width = w;
    sh->min_height = sh->max_height = h;
    XSetWMNormalHints(d, top, sh);
    XFree(sh);
    if (pd) XMoveResizeWindow(d, top, pd->X, pd->Y, w, h);
    else XResizeWindow(d, top, w, h);
    if (top != win) XResizeWindow(d, win, w, h);
}

static void *Keep(void *arg)
{
    (void)arg;
    Display *d = XOpenDisplay(NULL);
    if (!d) return NULL;
    for (;;)
    {
        struct timespec t = { 0, 100000000 };
        nanosleep(&t, NULL);
        XWindowAttributes a;
        if (!lay_top || !(GetWindowLong((void *)lay_win, -20) & 0x80000)) continue;
        if (!XGetWindowAttributes(d, lay_top, &a)) { lay_top = 0; continue; }
        if (a.width == lay_w && a.height == lay_h) continue;
        Fit(d, lay_top, lay_win, lay_w, lay_h, NULL);
        XFlush(d);
    }
}

/* 和 Windows 一样把窗口挪到 pd、改成 sz 大小，再把 DC 里选中的位图贴上去：
   做成窗口背景，窗口被挡住再露出来时 X 自己会重画 */
BOOL UpdateLayeredWindow(void *h, void *dst, PNT *pd, SZ *sz, void *src, PNT *ps, int key, void *blend, int flags)
{
    (void)dst; (void)key; (void)blend; (void)flags;
    Bitmap *b = src ? ((Dc *)src)->sel : NULL;
    if (!b || !sz || !X()) return 0;
    int w = sz->W < b->w ? sz->W : b->w, hh = sz->H < b->h ? sz->H : b->h;
    int sx = ps ? ps->X : 0, sy = ps ? ps->Y : 0;
    Window win = (Window)h, root, top, *kids = NULL;
    unsigned int n;
    XWindowAttributes a;
    /* h 是客户区，它的父窗口才是顶层窗口 */
    if (!XQueryTree(dpy, win, &root, &top, &kids, &n) || top == root) top = win;
    if (kids) XFree(kids);
    if (XGetWindowAttributes(dpy, top, &a) && (a.width != w || a.height != hh))
        Fit(dpy, top, win, w, hh, pd);
    lay_win = win; lay_top = top; lay_w = w; lay_h = hh;
    if (!keeper) pthread_create(&keeper, NULL, Keep, NULL);
    int scr = DefaultScreen(dpy);
    Pixmap pm = XCreatePixmap(dpy, win, w, hh, DefaultDepth(dpy, scr));
    XImage *img = XCreateImage(dpy, DefaultVisual(dpy, scr), DefaultDepth(dpy, scr), ZPixmap, 0,
                               (char *)(b->bits + sy * b->w + sx), w, hh, 32, b->w * 4);
    GC gc = XCreateGC(dpy, pm, 0, NULL);
    XPutImage(dpy, pm, gc, img, 0, 0, 0, 0, w, hh);
    img->data = NULL;
    XDestroyImage(img);
    XFreeGC(dpy, gc);
    XSetWindowBackgroundPixmap(dpy, win, pm);
    XClearWindow(dpy, win);
    XFreePixmap(dpy, pm);
    Done();
    return 1;
}

/* ---------------- gdi32：内存 DC 和 DIB ---------------- */
void *CreateCompatibleDC(void *hdc) { (void)hdc; return calloc(1, sizeof(Dc)); }

void *CreateDIBSection(void *hdc, BMIH *bi, unsigned usage, void **bits, void *sec, unsigned off)
{
    (void)hdc; (void)usage; (void)sec; (void)off;
    if (bi->biBitCount != 32) return NULL;
    Bitmap *b = calloc(1, sizeof(Bitmap));
    b->w = bi->biWidth; b->h = bi->biHeight < 0 ? -bi->biHeight : bi->biHeight;
    b->bits = calloc((size_t)b->w * b->h, 4);
    *bits = b->bits;
    return b;
}

void *SelectObject(void *dc, void *obj)
{
    Bitmap *old = ((Dc *)dc)->sel;
    ((Dc *)dc)->sel = obj;
    return old;
}

BOOL DeleteObject(void *obj)
{
    if (!obj) return 0;
    free(((Bitmap *)obj)->bits);
    free(obj);
    return 1;
}

BOOL DeleteDC(void *dc) { free(dc); return 1; }

/* ---------------- dwmapi：深色标题栏、圆角这些这里都没有，照单全收 ---------------- */
int DwmSetWindowAttribute(void *h, int attr, int *val, int size) { (void)h; (void)attr; (void)val; (void)size; return 0; }
