/* Stand-in for Windows' user32.dll: the keyboard and the desktop, read from the X server.
   Mono resolves DllImport("user32.dll") to this libuser32.so on LD_LIBRARY_PATH. */
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *display;

static Display *open_display(void)
{
    if (!display)
        display = XOpenDisplay(NULL);
    return display;
}

/* the Windows virtual-key codes that the program asks for, as X keysyms */
static KeySym keysym_of(int vKey)
{
    switch (vKey) {
    case 0xA2: return XK_Control_L;
    case 0xA3: return XK_Control_R;
    case 0x5B: return XK_Super_L;
    case 0x5C: return XK_Super_R;
    case 0x4F: return XK_o;
    default: return NoSymbol;
    }
}

/* the high bit while the key is down, else 0 */
short GetAsyncKeyState(int vKey)
{
    Display *d = open_display();
    KeySym sym = keysym_of(vKey);
    char keys[32];
    KeyCode code;

    if (!d || sym == NoSymbol)
        return 0;
    code = XKeysymToKeycode(d, sym);
    if (!code)
        return 0;
    XQueryKeymap(d, keys);
    return (keys[code / 8] & (1 << (code % 8))) ? (short)0x8000 : 0;
}

void *GetDesktopWindow(void)
{
    Display *d = open_display();
    return d ? (void *)DefaultRootWindow(d) : NULL;
}
