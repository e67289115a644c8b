/* Stand-in for the Win32 user32.dll calls the editor makes (WindowFromPoint, GetGUIThreadInfo, SetCapture,
   ReleaseCapture), on X11 where a WinForms handle is its X11 client window. */
#include <string.h>
#include <X11/Xlib.h>

typedef struct { int x, y; } POINT;
typedef struct { int cbSize; unsigned flags; void *hwnd[6]; int rect[4]; } GUITHREADINFO;

static Display *display;

/* The deepest mapped window under the screen point, or 0. */
void *WindowFromPoint (POINT pt) {
    Window root, w, child;
    int x, y;
    if (!display && !(display = XOpenDisplay(NULL)))
        return 0;
    root = w = DefaultRootWindow(display);
    while (XTranslateCoordinates(display, root, w, pt.x, pt.y, &x, &y, &child) && child != None)
        w = child;
    return w == root ? 0 : (void *)w;
}

/* Reports no active, focus or capture window. */
int GetGUIThreadInfo (void *thread, GUITHREADINFO *info) {
    memset((char *)info + sizeof(int), 0, sizeof(GUITHREADINFO) - sizeof(int));
    return 1;
}

void *SetCapture (void *hwnd) {
    return 0;
}

void *ReleaseCapture (void) {
    return (void *)1;
}
