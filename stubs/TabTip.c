/* Stand-in for the touch keyboard host TabTip.exe: one top-level X window named "TabTip"
   across the bottom third of the screen, unmapped (the keyboard starts hidden).
   It stays until it is killed. */
#include <unistd.h>
#include <X11/Xlib.h>

int main(void)
{
    Display *d = XOpenDisplay(NULL);
    int screen, width, height;
    Window keyboard;

    if (!d)
        return 1;
    screen = DefaultScreen(d);
    width = DisplayWidth(d, screen);
    height = DisplayHeight(d, screen);
    keyboard = XCreateSimpleWindow(d, RootWindow(d, screen), 0, height - height / 3, width, height / 3, 0,
                                   BlackPixel(d, screen), WhitePixel(d, screen));
    XStoreName(d, keyboard, "TabTip");
    XSync(d, False);
    for (;;)
        pause();
}
