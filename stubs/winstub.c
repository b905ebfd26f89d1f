/* Stand-in for the few Windows user32 and ole32 entries that the launcher calls and Mono
   lacks (Mono's own user32 has SendMessage). Built next to the exe off Windows and reached
   through the dllmap in App.config. There is no Windows shell here: nothing flashes, no
   other window is brought forward, and no COM class (the taskbar) is registered. */

int DestroyIcon(void *icon) { (void)icon; return 1; }

int FlashWindowEx(void *info) { (void)info; return 0; }

int SetForegroundWindow(void *window) { (void)window; return 0; }

int ShowWindowAsync(void *window, int command) { (void)window; (void)command; return 0; }

/* REGDB_E_CLASSNOTREG: the class is not registered, as on a Windows without a taskbar. */
int CoCreateInstance(const void *clsid, void *outer, unsigned context, const void *iid, void **object)
{
    (void)clsid; (void)outer; (void)context; (void)iid;
    *object = 0;
    return (int)0x80040154u;
}
