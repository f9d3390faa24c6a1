/* Stand-in for Windows' user32.dll off Windows: the six functions src/Program.cs declares, done over Xlib. */
#include <X11/Xlib.h>

typedef struct { int l, t, r, b; } RECT;

static Display *dpy;
static int failed;
static int (*previous)(Display *, XErrorEvent *);

static int trap(Display *d, XErrorEvent *e) { failed = 1; return 0; }

/* BadWindow errors are trapped only around this file's own calls; Mono's handler stays in place. */
static Display *begin(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    XSync(dpy, False);
    failed = 0;
    previous = XSetErrorHandler(trap);
    return dpy;
}

static int end(void)
{
    XSync(dpy, False);
    XSetErrorHandler(previous);
    return !failed;
}

/* X has no DPI virtualisation to turn off. */
int SetProcessDPIAware(void) { return 1; }

/* The handle is Mono's client window: its top-level ancestor goes into the parent at 0,0. */
void *SetParent(void *child, void *parent)
{
    Display *d = begin();
    Window w = (Window)child, root = 0, up = 0, *kids;
    unsigned n;
    while (XQueryTree(d, w, &root, &up, &kids, &n))
    {
        if (kids) XFree(kids);
        if (up == root) break;
        w = up;
    }
    XReparentWindow(d, w, (Window)parent, 0, 0);
    return end() ? (void *)root : 0;
}

int GetClientRect(void *h, RECT *r)
{
    XWindowAttributes a = {0};
    XGetWindowAttributes(begin(), (Window)h, &a);
    r->l = r->t = 0;
    r->r = a.width;
    r->b = a.height;
    return end();
}

int IsWindow(void *h)
{
    XWindowAttributes a;
    XGetWindowAttributes(begin(), (Window)h, &a);
    return end();
}

/* X windows carry no Windows style bits to keep. */
int GetWindowLong(void *h, int index) { return 0; }
int SetWindowLong(void *h, int index, int value) { return 0; }
