/* Stand-in for Windows' user32.dll window list, for Mono off Windows: EnumWindows,
 * IsWindowVisible and GetWindowTextW answered from the X display's top-level windows.
 * Built as libuser32.so next to ValsaLin.exe, where Mono finds it for "user32.dll". */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int (*EnumWindowsProc)(intptr_t window, intptr_t parameter);

static Display *display(void) {
  static Display *opened;
  if (!opened) opened = XOpenDisplay(NULL);
  return opened;
}

int EnumWindows(EnumWindowsProc callback, intptr_t parameter) {
  Display *d = display();
  Window root, parent, *children = NULL;
  unsigned int count = 0;
  if (!d || !XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &count)) return 0;
  for (unsigned int i = 0; i < count; i++)
    if (!callback((intptr_t)children[i], parameter)) break;
  if (children) XFree(children);
  return 1;
}

int IsWindowVisible(intptr_t window) {
  XWindowAttributes attributes;
  return display() && XGetWindowAttributes(display(), (Window)window, &attributes) && attributes.map_state == IsViewable;
}

/* The title as UTF-8: _NET_WM_NAME, else WM_NAME. */
static char *title(Window window) {
  Display *d = display();
  Atom type, name = XInternAtom(d, "_NET_WM_NAME", False), utf8 = XInternAtom(d, "UTF8_STRING", False);
  int format;
  unsigned long items, after;
  unsigned char *value = NULL;
  if (XGetWindowProperty(d, window, name, 0, 1024, False, utf8, &type, &format, &items, &after, &value) == Success && value && items > 0)
    return (char *)value;
  if (value) XFree(value);
  char *plain = NULL;
  return XFetchName(d, window, &plain) && plain ? plain : NULL;
}

/* Copies the title into text as UTF-16, at most capacity - 1 units and a terminator; returns the units copied. */
int GetWindowTextW(intptr_t window, uint16_t *text, int capacity) {
  if (!display() || capacity <= 0) return 0;
  unsigned char *utf8 = (unsigned char *)title((Window)window);
  int n = 0;
  for (unsigned char *p = utf8; p && *p && n < capacity - 1;) {
    uint32_t c = *p++;
    int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    if (more) c &= 0x3F >> more;
    for (; more > 0 && (*p & 0xC0) == 0x80; more--) c = (c << 6) | (*p++ & 0x3F);
    if (c >= 0x10000) {
      if (n + 2 > capacity - 1) break;
      c -= 0x10000;
      text[n++] = 0xD800 | (c >> 10);
      text[n++] = 0xDC00 | (c & 0x3FF);
    } else {
      text[n++] = (uint16_t)c;
    }
  }
  text[n] = 0;
  if (utf8) XFree(utf8);
  return n;
}
