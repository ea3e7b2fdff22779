/* Stand-in for Windows' winhttp.dll (the proxy look-ups the add-ins call): this machine has no proxy settings. */
#include <stddef.h>
int WinHttpGetIEProxyConfigForCurrentUser(void *cfg) { return 0; }
void *WinHttpOpen(const void *a, int t, const void *p, const void *b, int f) { return NULL; }
int WinHttpGetProxyForUrl(void *s, const void *u, void *o, void *i) { return 0; }
int WinHttpCloseHandle(void *h) { return 1; }
