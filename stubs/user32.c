/* Stand-in for Windows' user32.dll: the three functions that GnRestarter declares, working on the
   top-level windows (the root window's children) of the X display named by DISPLAY. */
#include <string.h>
#include <X11/Xlib.h>
#include <X11/extensions/XRes.h>

static Display *display;

static int IgnoreError(Display *d, XErrorEvent *e)
{
    return 0;
}

static Display *Open(void)
{
    if (!display && (display = XOpenDisplay(NULL)))
        XSetErrorHandler(IgnoreError);
    return display;
}

/* Returns the first top-level window whose WM_NAME is windowName, else 0. */
Window FindWindow(const char *className, const char *windowName)
{
    Window root, parent, *children, found = 0;
    unsigned int count;
    char *name;

    if (!Open() || !XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count))
        return 0;
    for (unsigned int i = 0; i < count && !found; i++)
    {
        if (XFetchName(display, children[i], &name))
        {
            if (strcmp(name, windowName) == 0)
                found = children[i];
            XFree(name);
        }
    }
    if (children)
        XFree(children);
    return found;
}

/* Sets the pid of the client that owns the window, as the X-Resource extension tells it, else 0. */
unsigned int GetWindowThreadProcessId(Window window, unsigned int *processId)
{
    XResClientIdSpec spec = { window, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *values;
    long count = 0;

    *processId = 0;
    if (Open() && XResQueryClientIds(display, 1, &spec, &count, &values) == Success)
    {
        pid_t pid = count > 0 ? XResGetClientPid(values) : -1;
        if (pid > 0)
            *processId = pid;
        XResClientIdsDestroy(count, values);
    }
    return *processId;
}

/* WM_CLOSE (0x0010) becomes ICCCM's WM_DELETE_WINDOW message; other messages are not handled. */
long SendMessage(Window window, unsigned int message, long wParam, long lParam)
{
    XEvent event = { 0 };

    if (message != 0x0010 || !Open())
        return 0;
    event.xclient.type = ClientMessage;
    event.xclient.window = window;
    event.xclient.message_type = XInternAtom(display, "WM_PROTOCOLS", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = XInternAtom(display, "WM_DELETE_WINDOW", False);
    event.xclient.data.l[1] = CurrentTime;
    XSendEvent(display, window, False, NoEventMask, &event);
    XFlush(display);
    return 0;
}
