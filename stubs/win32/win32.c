/*
 * Stand-in for the few Windows DLL functions (shell32, user32, gdi32) that the
 * launcher calls through DllImport and Mono lacks. The launcher's App.config
 * maps shell32.dll, user32.dll and gdi32.dll here on systems other than
 * Windows, so a Windows build still calls Windows itself.
 *
 * Answers come from the X display (Xlib) where there is one: the screen's dpi
 * and the geometry of the X window behind a Mono window handle.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { int32_t left, top, right, bottom; } RECT;

static const GUID FOLDERID_Downloads =
    { 0x374DE290, 0x123F, 0x4565, { 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B } };

#define E_FAIL ((int32_t)0x80004005)
#define LOGPIXELSY 90
#define SWP_NOSIZE 0x1
#define SWP_NOMOVE 0x2

/* Known folders: only Downloads, the XDG download folder. The path is UTF-16
 * in malloc'd memory, which Mono's Marshal.FreeCoTaskMem frees. */
int32_t SHGetKnownFolderPath(const GUID *id, uint32_t flags, void *token, uint16_t **path)
{
    char buf[4096];
    const char *dir = getenv("XDG_DOWNLOAD_DIR");
    size_t n, i;
    (void)flags; (void)token;
    *path = NULL;
    if (id == NULL || memcmp(id, &FOLDERID_Downloads, sizeof(GUID)) != 0) return E_FAIL;
    if (dir == NULL || *dir == '\0') {
        const char *home = getenv("HOME");
        if (home == NULL) return E_FAIL;
        strncpy(buf, home, sizeof buf - 11);
        buf[sizeof buf - 11] = '\0';
        strcat(buf, "/Downloads");
        dir = buf;
    }
    n = strlen(dir);
    *path = malloc((n + 1) * sizeof(uint16_t));
    if (*path == NULL) return E_FAIL;
    for (i = 0; i <= n; i++) (*path)[i] = (unsigned char)dir[i];   /* paths here are ASCII */
    return 0;
}

/* A bad window id must fail the call, not end the program. */
static int failed;
static int on_error(Display *d, XErrorEvent *e) { (void)d; (void)e; failed = 1; return 0; }

static Display *open_display(void)
{
    Display *d = XOpenDisplay(NULL);
    if (d != NULL) XSetErrorHandler(on_error);
    failed = 0;
    return d;
}

/* The device context of the screen is the display connection itself. */
void *GetDC(void *hwnd) { (void)hwnd; return open_display(); }

int32_t ReleaseDC(void *hwnd, void *hdc)
{
    (void)hwnd;
    if (hdc == NULL) return 0;
    XCloseDisplay((Display *)hdc);
    return 1;
}

int32_t GetDeviceCaps(void *hdc, int32_t index)
{
    Display *d = hdc;
    int s;
    if (d == NULL) return 0;
    s = DefaultScreen(d);
    if (index == LOGPIXELSY && DisplayHeightMM(d, s) > 0)
        return (int32_t)(DisplayHeight(d, s) * 25.4 / DisplayHeightMM(d, s) + 0.5);
    return 0;
}

/* Mono's window handles are X window ids: their place on the screen. */
int32_t GetWindowRect(void *hwnd, RECT *r)
{
    Display *d = open_display();
    XWindowAttributes a;
    Window child;
    int x = 0, y = 0, ok;
    if (d == NULL) return 0;
    ok = XGetWindowAttributes(d, (Window)hwnd, &a)
        && XTranslateCoordinates(d, (Window)hwnd, a.root, 0, 0, &x, &y, &child);
    XSync(d, False);
    ok = ok && !failed;
    if (ok) {
        r->left = x; r->top = y;
        r->right = x + a.width; r->bottom = y + a.height;
    }
    XCloseDisplay(d);
    return ok;
}

int32_t SetWindowPos(void *hwnd, void *after, int32_t x, int32_t y, int32_t cx, int32_t cy, uint32_t flags)
{
    Display *d = open_display();
    int ok;
    (void)after;
    if (d == NULL) return 0;
    if (!(flags & SWP_NOMOVE)) XMoveWindow(d, (Window)hwnd, x, y);
    if (!(flags & SWP_NOSIZE) && cx > 0 && cy > 0) XResizeWindow(d, (Window)hwnd, (unsigned)cx, (unsigned)cy);
    XSync(d, False);
    ok = !failed;
    XCloseDisplay(d);
    return ok;
}
