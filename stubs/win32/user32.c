/* Stand-in for Windows' user32.dll, for the calls Sydelio makes outside a try: built as
   libuser32.so, which Mono's DllImport("user32.dll") finds beside the exe or on
   LD_LIBRARY_PATH. There are no global hotkeys here. */

int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned key) { return 0; }

int UnregisterHotKey(void *hwnd, int id) { return 0; }

/* Windows' sizes at 96 DPI: SM_CYFRAME 33 and SM_CXPADDEDBORDER 92 are 4 pixels each. */
int GetSystemMetrics(int index) { return index == 33 || index == 92 ? 4 : 0; }
