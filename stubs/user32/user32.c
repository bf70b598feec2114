/*
 * Stand-in for the two functions of Windows' user32.dll that TorsaLix calls (Global.FindWindow
 * and Global.PostMessage), done with X11 for Mono's Windows Forms. Built as libuser32.so beside
 * TorsaLix.exe, which is the name Mono loads for DllImport("user32.dll").
 */
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

/* Windows may close while they are searched: their errors are passed over. */
static int ignore_error(Display *theDisplay, XErrorEvent *theError)
{
	return 0;
}

/* Depth-first search below theWindow for a window whose name is exactly theTitle. */
static Window find_titled(Display *theDisplay, Window theWindow, const char *theTitle)
{
	char *name = NULL;
	Window root, parent, *children = NULL, found = 0;
	unsigned int count = 0, i;

	if (XFetchName(theDisplay, theWindow, &name) && name != NULL) {
		int equal = strcmp(name, theTitle) == 0;
		XFree(name);
		if (equal)
			return theWindow;
	}
	if (!XQueryTree(theDisplay, theWindow, &root, &parent, &children, &count))
		return 0;
	for (i = 0; i < count && !found; i++)
		found = find_titled(theDisplay, children[i], theTitle);
	if (children != NULL)
		XFree(children);
	return found;
}

/*
 * The handle Mono's Windows Forms gives the top-level window titled lpWindowName: the child of
 * the titled X11 window. 0 when there is none, or no display.
 */
int FindWindow(const char *lpClassName, const char *lpWindowName)
{
	Display *display;
	Window titled, root, parent, *children = NULL;
	unsigned int count = 0;
	int handle = 0;
	XErrorHandler previous;

	if (lpWindowName == NULL || (display = XOpenDisplay(NULL)) == NULL)
		return 0;
	previous = XSetErrorHandler(ignore_error);
	titled = find_titled(display, DefaultRootWindow(display), lpWindowName);
	if (titled && XQueryTree(display, titled, &root, &parent, &children, &count) && count > 0)
		handle = (int)children[0];
	if (children != NULL)
		XFree(children);
	XCloseDisplay(display);
	XSetErrorHandler(previous);
	return handle;
}

/*
 * Posts the message to the Form whose handle is hWnd, as the ClientMessage that Mono's Windows
 * Forms turns into a posted message. Nonzero when sent.
 */
int PostMessage(int hWnd, unsigned int Msg, int wParam, int lParam)
{
	Display *display;
	XEvent event;
	Status sent;

	if ((display = XOpenDisplay(NULL)) == NULL)
		return 0;
	memset(&event, 0, sizeof(event));
	event.xclient.type = ClientMessage;
	event.xclient.window = (Window)hWnd;
	event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
	event.xclient.format = 32;
	event.xclient.data.l[0] = hWnd;
	event.xclient.data.l[1] = Msg;
	event.xclient.data.l[2] = wParam;
	event.xclient.data.l[3] = lParam;
	sent = XSendEvent(display, (Window)hWnd, False, NoEventMask, &event);
	XFlush(display);
	XCloseDisplay(display);
	return sent != 0;
}
