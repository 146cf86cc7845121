/* Stand-in for the four user32 calls of Desktop Edit's NativeMethods (002), for running it under Mono on Linux,
   where there is no user32: there is no foreground window to take over, so nothing is attached or brought forward.
   Build: gcc -shared -fPIC -o libuser32.so user32.c, beside Gallerel.DesktopEdit.dll. */
void *GetForegroundWindow(void) { return 0; }
unsigned int GetWindowThreadProcessId(void *hWnd, void *processId) { return 0; }
int AttachThreadInput(unsigned int attach, unsigned int attachTo, int doAttach) { return 0; }
int SetForegroundWindow(void *hWnd) { return 0; }
