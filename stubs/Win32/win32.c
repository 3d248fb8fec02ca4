/*
 * Stand-in for the parts of Windows' user32 and gdi32 that the overlay imports, for Mono on X11;
 * the exe's .config maps both DLLs here outside Windows. gdi32: memory device contexts and 32-bit
 * DIB sections, in plain memory. user32: SetProcessDPIAware succeeds; ShowWindow and
 * UpdateLayeredWindow go through Mono's embedding API to the managed half (User32 in Win32.dll
 * beside this library), UpdateLayeredWindow with the DC's premultiplied pixels, top-down, and the
 * blend's opacity; RegisterHotKey grabs the key on the X display, and a thread of the managed
 * half collects each press through NextHotkey; FindWindowW, IsIconic, GetClientRect and ClientToScreen answer from
 * the X display's top-level windows.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>

typedef struct { int32_t width, height; uint32_t *bits; } Dib;
typedef struct { Dib *selected; } Dc;
typedef struct { int32_t size, width, height; uint16_t planes, depth; int32_t rest[6]; } BitmapInfo;
typedef struct { uint8_t operation, flags, opacity, format; } Blend;
typedef struct { int32_t x, y; } Pair;
typedef struct { int32_t left, top, right, bottom; } Rect;

/* The 1x1 bitmap that a new DC holds, so that SelectObject hands something back, as on Windows. */
static uint32_t stockBits[1];
static Dib stock = { 1, 1, stockBits };

void *CreateCompatibleDC(void *dc) { Dc *c = calloc(1, sizeof *c); c->selected = &stock; return c; }

/* A negative height is a top-down DIB, a positive one bottom-up. */
void *CreateDIBSection(void *dc, const BitmapInfo *info, uint32_t usage, void **bits, void *section, uint32_t offset)
{
    if (info->depth != 32 || info->width <= 0 || info->height == 0) return NULL;
    Dib *d = malloc(sizeof *d);
    d->width = info->width; d->height = info->height;
    d->bits = calloc((size_t)info->width * abs(info->height), 4);
    *bits = d->bits;
    return d;
}

void *SelectObject(void *dc, void *object) { Dc *c = dc; void *previous = c->selected; c->selected = object; return previous; }
int DeleteObject(void *object) { Dib *d = object; if (d && d != &stock) { free(d->bits); free(d); } return d != NULL; }
int DeleteDC(void *dc) { free(dc); return dc != NULL; }
int SetProcessDPIAware(void) { return 1; }

/* Calls a static method of User32 in Win32.dll, found beside this library, in the caller's domain. */
static MonoObject *call(const char *name, int count, void **args)
{
    static MonoClass *type;
    if (!type) {
        Dl_info self; char path[4096];
        dladdr((void *)call, &self);
        snprintf(path, sizeof path - 16, "%s", self.dli_fname);
        char *slash = strrchr(path, '/');
        strcpy(slash ? slash + 1 : path, "Win32.dll");
        MonoAssembly *assembly = mono_domain_assembly_open(mono_domain_get(), path);
        if (!assembly) return NULL;
        type = mono_class_from_name(mono_assembly_get_image(assembly), "", "User32");
    }
    MonoObject *error = NULL, *result = mono_runtime_invoke(mono_class_get_method_from_name(type, name, count), NULL, args, &error);
    return error ? NULL : result;
}
static int truth(MonoObject *o) { return o && *(MonoBoolean *)mono_object_unbox(o); }

int ShowWindow(void *window, int32_t command) { void *args[] = { &window, &command }; return truth(call("Show", 2, args)); }

int UpdateLayeredWindow(void *window, void *screen, Pair *at, Pair *size, Dc *source, Pair *origin, uint32_t key, Blend *blend, uint32_t flags)
{
    Dib *d = source ? source->selected : NULL;
    if (!at || !size || !d || size->x <= 0 || size->y <= 0 || origin->x + size->x > d->width || origin->y + size->y > abs(d->height)) return 0;
    int32_t width = size->x, height = size->y, opacity = blend && (flags & 2) ? blend->opacity : 255;
    uint32_t *frame = malloc((size_t)width * height * 4);
    for (int y = 0; y < height; y++)
        memcpy(frame + (size_t)y * width, d->bits + (size_t)(d->height < 0 ? origin->y + y : d->height - 1 - origin->y - y) * d->width + origin->x, (size_t)width * 4);
    void *pixels = frame, *args[] = { &window, &at->x, &at->y, &width, &height, &pixels, &opacity };
    int done = truth(call("Update", 7, args));
    free(frame);
    return done;
}

/* One connection of our own to the X display, used under the lock by every call below. */
static Display *display;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int failed;
static int record(Display *d, XErrorEvent *e) { failed = 1; return 0; }
static XErrorHandler previous;

/* Holds the lock and catches X errors until finish, which tells whether one came. */
static Display *begin(void)
{
    pthread_mutex_lock(&lock);
    if (!display) display = XOpenDisplay(NULL);
    if (!display) { pthread_mutex_unlock(&lock); return NULL; }
    failed = 0; previous = XSetErrorHandler(record);
    return display;
}
static int finish(void) { XSync(display, False); XSetErrorHandler(previous); int ok = !failed; pthread_mutex_unlock(&lock); return ok; }

static int named(Display *x, Window w, const char *title)
{
    char *name = NULL; int same = 0;
    if (XFetchName(x, w, &name) && name) { same = strcmp(name, title) == 0; XFree(name); }
    if (same) return 1;
    Atom type; int format; unsigned long count, left; unsigned char *text = NULL;
    if (XGetWindowProperty(x, w, XInternAtom(x, "_NET_WM_NAME", False), 0, 1024, False, AnyPropertyType, &type, &format, &count, &left, &text) == Success && text) {
        same = strcmp((char *)text, title) == 0; XFree(text);
    }
    return same;
}

/* Looks among the root's children and, for a reparenting window manager, their children. */
static Window search(Display *x, Window parent, const char *title, int depth)
{
    Window root, up, *children = NULL, found = 0; unsigned count = 0;
    if (!XQueryTree(x, parent, &root, &up, &children, &count)) return 0;
    for (unsigned i = count; i-- > 0 && !found;)
        if (named(x, children[i], title)) found = children[i];
        else if (depth > 0) found = search(x, children[i], title, depth - 1);
    if (children) XFree(children);
    return found;
}

void *FindWindowW(const uint16_t *type, const uint16_t *title)
{
    char text[1024]; size_t n = 0;
    /* UTF-16 to UTF-8, for the Basic Multilingual Plane. */
    for (; title && *title && n < sizeof text - 4; title++) {
        unsigned c = *title;
        if (c < 0x80) text[n++] = c;
        else if (c < 0x800) { text[n++] = 0xC0 | c >> 6; text[n++] = 0x80 | (c & 0x3F); }
        else { text[n++] = 0xE0 | c >> 12; text[n++] = 0x80 | (c >> 6 & 0x3F); text[n++] = 0x80 | (c & 0x3F); }
    }
    text[n] = 0;
    Display *x = begin();
    if (!x) return NULL;
    Window found = search(x, DefaultRootWindow(x), text, 1);
    return finish() ? (void *)found : NULL;
}

int IsIconic(void *window)
{
    XWindowAttributes a; Display *x = begin();
    if (!x) return 0;
    int got = XGetWindowAttributes(x, (Window)window, &a);
    return finish() && got && a.map_state != IsViewable;
}

int GetClientRect(void *window, Rect *r)
{
    XWindowAttributes a; Display *x = begin();
    if (!x) return 0;
    int got = XGetWindowAttributes(x, (Window)window, &a);
    if (!finish() || !got) return 0;
    r->left = r->top = 0; r->right = a.width; r->bottom = a.height;
    return 1;
}

int ClientToScreen(void *window, Pair *p)
{
    int sx, sy; Window child; Display *x = begin();
    if (!x) return 0;
    int got = XTranslateCoordinates(x, (Window)window, DefaultRootWindow(x), p->x, p->y, &sx, &sy, &child);
    if (!finish() || !got) return 0;
    p->x = sx; p->y = sy;
    return 1;
}

typedef struct { void *window; int32_t id; KeyCode code; unsigned modifiers; } Hotkey;
static Hotkey hotkeys[32], pressed[32];
static int hotkeyCount, pressedCount, listening;

/* Called by a thread of the managed half (User32.Listen): reads the X events of our connection and
 * hands back the next press of a grabbed combination, if any. */
int NextHotkey(void **window, int32_t *id)
{
    if (!begin()) return 0;
    while (XPending(display)) {
        XEvent e; XNextEvent(display, &e);
        if (e.type != KeyPress) continue;
        for (int i = 0; i < hotkeyCount && pressedCount < 32; i++)
            if (hotkeys[i].code == e.xkey.keycode && hotkeys[i].modifiers == (e.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)))
                pressed[pressedCount++] = hotkeys[i];
    }
    int found = pressedCount > 0;
    if (found) { *window = pressed[0].window; *id = pressed[0].id; memmove(pressed, pressed + 1, --pressedCount * sizeof *pressed); }
    finish();
    return found;
}

/* MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4, MOD_WIN 8; keys F1-F24. */
int RegisterHotKey(void *window, int32_t id, uint32_t modifiers, uint32_t key)
{
    KeySym sym = key >= 0x70 && key <= 0x87 ? XK_F1 + (key - 0x70) : NoSymbol;
    unsigned mask = (modifiers & 1 ? Mod1Mask : 0) | (modifiers & 2 ? ControlMask : 0) | (modifiers & 4 ? ShiftMask : 0) | (modifiers & 8 ? Mod4Mask : 0);
    Display *x = begin();
    if (!x) return 0;
    KeyCode code = sym == NoSymbol ? 0 : XKeysymToKeycode(x, sym);
    int taken = code == 0 || hotkeyCount == 32;
    for (int i = 0; i < hotkeyCount; i++)
        taken |= (hotkeys[i].window == window && hotkeys[i].id == id) || (hotkeys[i].code == code && hotkeys[i].modifiers == mask);
    if (!taken) XGrabKey(x, code, mask, DefaultRootWindow(x), False, GrabModeAsync, GrabModeAsync);
    int ok = finish() && !taken;
    if (!ok) return 0;
    pthread_mutex_lock(&lock);
    hotkeys[hotkeyCount++] = (Hotkey){ window, id, code, mask };
    pthread_mutex_unlock(&lock);
    if (!listening) listening = call("Listen", 0, NULL) != NULL;
    return 1;
}

int UnregisterHotKey(void *window, int32_t id)
{
    Display *x = begin();
    if (!x) return 0;
    int found = 0;
    for (int i = 0; i < hotkeyCount; i++)
        if (hotkeys[i].window == window && hotkeys[i].id == id) {
            XUngrabKey(x, hotkeys[i].code, hotkeys[i].modifiers, DefaultRootWindow(x));
            hotkeys[i--] = hotkeys[--hotkeyCount]; found = 1;
        }
    return finish() && found;
}
