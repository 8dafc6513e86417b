/* Stand-in for the two calls of Windows' user32.dll that XPNetwork's FullscreenDetector makes,
 * built as libuser32.so for Mono over the X display: the foreground window is the window that
 * has the input focus, and its rectangle is given in screen coordinates. */
#include <X11/Xlib.h>

typedef struct { int left, top, right, bottom; } RECT;

static Display *display;

static int ignore_errors(Display *failed, XErrorEvent *error) { return 0; }

static Display *open_display(void) {
    if (!display) display = XOpenDisplay(NULL);
    return display;
}

Window GetForegroundWindow(void) {
    Window focus = None;
    int revert;
    if (!open_display()) return None;
    XGetInputFocus(display, &focus, &revert);
    return focus == PointerRoot ? None : focus;
}

int GetWindowRect(Window window, RECT *rect) {
    XWindowAttributes attributes;
    Window child;
    int x, y, found;
    XErrorHandler previous;
    if (!open_display() || !window) return 0;
    /* A window that is gone is an error to ignore, not one for the program's own handler. */
    previous = XSetErrorHandler(ignore_errors);
    found = XGetWindowAttributes(display, window, &attributes)
        && XTranslateCoordinates(display, window, attributes.root, 0, 0, &x, &y, &child);
    XSetErrorHandler(previous);
    if (!found) return 0;
    rect->left = x;
    rect->top = y;
    rect->right = x + attributes.width;
    rect->bottom = y + attributes.height;
    return 1;
}
