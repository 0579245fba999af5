/* Stand-in for Windows' ole32.dll and the two COM objects that the program creates:
   CoCreateInstance gives the input pane and the tip host, both working on the keyboard
   window of the TabTip stand-in. Mono resolves "ole32.dll" to this libole32.so. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { int32_t left, top, right, bottom; } RECT;

#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID CLSID_FrameworkInputPane = { 0xD5120AA3, 0x46BA, 0x44C5, { 0x82, 0x2D, 0xCA, 0x80, 0x92, 0xC1, 0xFC, 0x72 } };
static const GUID IID_IFrameworkInputPane = { 0x5752238B, 0x24F0, 0x495A, { 0x82, 0xF1, 0x2F, 0xD5, 0x93, 0x05, 0x67, 0x96 } };
static const GUID CLSID_UIHostNoLaunch = { 0x4CE576FA, 0x83DC, 0x4F88, { 0x95, 0x1C, 0x9D, 0x07, 0x82, 0xB4, 0xE3, 0x76 } };
static const GUID IID_ITipInvocation = { 0x37c994e7, 0x432b, 0x4834, { 0xa2, 0xf7, 0xdc, 0xe1, 0xf1, 0x3b, 0x83, 0x4b } };

/* an object: its vtable first, then its interface id and its reference count */
typedef struct {
    const void *vtable;
    const GUID *iid;
    int refs;
} Object;

static Display *display;

/* the keyboard window: the root window's child named "TabTip", or 0 */
static Window keyboard_window(void)
{
    Window root, parent, *children, found = 0;
    unsigned int count, i;

    if (!display && !(display = XOpenDisplay(NULL)))
        return 0;
    if (!XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count))
        return 0;
    for (i = 0; i < count && !found; i++) {
        char *name = NULL;
        if (XFetchName(display, children[i], &name) && name) {
            if (strcmp(name, "TabTip") == 0)
                found = children[i];
            XFree(name);
        }
    }
    if (children)
        XFree(children);
    return found;
}

static HRESULT QueryInterface(Object *self, const GUID *iid, void **out)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, self->iid, sizeof(GUID))) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    self->refs++;
    *out = self;
    return S_OK;
}

static uint32_t AddRef(Object *self)
{
    return ++self->refs;
}

static uint32_t Release(Object *self)
{
    int refs = --self->refs;
    if (refs == 0)
        free(self);
    return refs;
}

static HRESULT NotImplemented(void)
{
    return E_NOTIMPL;
}

/* the keyboard's screen rectangle while it is mapped, else all zeros */
static HRESULT Location(Object *self, RECT *rect)
{
    Window keyboard = keyboard_window();
    XWindowAttributes attributes;

    (void)self;
    memset(rect, 0, sizeof(RECT));
    if (keyboard && XGetWindowAttributes(display, keyboard, &attributes) && attributes.map_state != IsUnmapped) {
        rect->left = attributes.x;
        rect->top = attributes.y;
        rect->right = attributes.x + attributes.width;
        rect->bottom = attributes.y + attributes.height;
    }
    return S_OK;
}

/* maps the keyboard window if it is unmapped, else unmaps it */
static HRESULT Toggle(Object *self, void *hwnd)
{
    Window keyboard = keyboard_window();
    XWindowAttributes attributes;

    (void)self;
    (void)hwnd;
    if (keyboard && XGetWindowAttributes(display, keyboard, &attributes)) {
        if (attributes.map_state == IsUnmapped)
            XMapWindow(display, keyboard);
        else
            XUnmapWindow(display, keyboard);
        XSync(display, False);
    }
    return S_OK;
}

/* vtables in declared order: IUnknown, then the interface's methods */
static const void *input_pane_vtable[] = {
    (void *)QueryInterface, (void *)AddRef, (void *)Release,
    (void *)NotImplemented, (void *)NotImplemented, (void *)NotImplemented, (void *)Location
};
static const void *tip_vtable[] = { (void *)QueryInterface, (void *)AddRef, (void *)Release, (void *)Toggle };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    Object *object;
    HRESULT result;

    (void)outer;
    (void)context;
    *out = NULL;
    object = malloc(sizeof(Object));
    object->refs = 1;
    if (memcmp(clsid, &CLSID_FrameworkInputPane, sizeof(GUID)) == 0) {
        object->vtable = input_pane_vtable;
        object->iid = &IID_IFrameworkInputPane;
    } else if (memcmp(clsid, &CLSID_UIHostNoLaunch, sizeof(GUID)) == 0 && keyboard_window()) {
        object->vtable = tip_vtable;
        object->iid = &IID_ITipInvocation;
    } else {
        free(object);
        return REGDB_E_CLASSNOTREG;
    }
    result = QueryInterface(object, iid, out);
    Release(object);
    return result;
}
