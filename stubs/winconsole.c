/* Stand-in for the Windows console functions Program.cs imports from kernel32.dll and user32.dll,
 * mapped to this library by the <dllmap> entries in src/App.config. There is no console window
 * under Mono: GetConsoleWindow returns 0, so the program takes its own no-window path, and
 * AllocConsole/FreeConsole report success (the process keeps the terminal it was started from). */
#include <stdint.h>

int AllocConsole(void) { return 1; }
int FreeConsole(void) { return 1; }
intptr_t GetConsoleWindow(void) { return 0; }
int ShowWindow(intptr_t hwnd, int cmdShow) { (void)hwnd; (void)cmdShow; return 0; }
