"""Test helper: asks the window with the given title to close (WM_DELETE_WINDOW), as a title
bar's close button would; there is no window manager under Xvfb. Waits up to 30 s for it."""
import sys, time
from Xlib import X, display, protocol


def find(window, title):
    if window.get_wm_name() == title:
        return window
    for child in window.query_tree().children:
        found = find(child, title)
        if found:
            return found


screen = display.Display()
for _ in range(300):
    window = find(screen.screen().root, sys.argv[1])
    if window:
        break
    time.sleep(0.1)
else:
    sys.exit("no window " + sys.argv[1])
protocols = screen.intern_atom("WM_PROTOCOLS")
delete = screen.intern_atom("WM_DELETE_WINDOW")
window.send_event(protocol.event.ClientMessage(window=window, client_type=protocols,
                                               data=(32, [delete, X.CurrentTime, 0, 0, 0])))
screen.flush()
