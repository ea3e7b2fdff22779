/* Stand-in for Windows' user32.dll (the calls the add-ins' dialogs make): X11 windows have no Win32 active window, and there is no caret to hide. */
void *GetActiveWindow(void) { return 0; }
int HideCaret(void *hwnd) { return 1; }
