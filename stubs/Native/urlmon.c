/* Stand-in for Windows' urlmon.dll (the session options the add-ins call): keeps the user agent. */
#include <string.h>
static char ua[1024] = "Mozilla/5.0";
unsigned int UrlMkSetSessionOption(unsigned int opt, const char *buf, unsigned int len, unsigned int r) { if (opt == 0x10000001 && buf) { strncpy(ua, buf, sizeof ua - 1); } return 0; }
unsigned int UrlMkGetSessionOption(unsigned int opt, char *buf, unsigned int len, unsigned int *out, unsigned int r) { unsigned int n = strlen(ua) + 1; *out = n; if (!buf || len < n) return 0x8007007A; memcpy(buf, ua, n); return 0; }
