/* Stand-in for Windows' user32.dll on X11: only GetAsyncKeyState, which
   reads the keyboard of the program's X display. Built as libuser32.so. */
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *display;

short GetAsyncKeyState(int vKey)
{
    KeySym keysym;
    KeyCode keycode;
    char keys[32];

    if (vKey >= 0x41 && vKey <= 0x5A)
        keysym = XK_a + (vKey - 0x41);
    else if (vKey >= 0x30 && vKey <= 0x39)
        keysym = XK_0 + (vKey - 0x30);
    else if (vKey >= 0x70 && vKey <= 0x87)
        keysym = XK_F1 + (vKey - 0x70);
    else
        return 0;

    if (!display && !(display = XOpenDisplay(NULL)))
        return 0;
    keycode = XKeysymToKeycode(display, keysym);
    if (!keycode)
        return 0;
    XQueryKeymap(display, keys);
    return (keys[keycode / 8] & (1 << (keycode % 8))) ? (short)0x8000 : 0;
}
