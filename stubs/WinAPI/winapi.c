/* Stand-in for the Win32 user32.dll / kernel32.dll functions the launcher P/Invokes, for Mono on Linux.
 * Mono maps [DllImport("user32.dll")] / ("kernel32") to libuser32.so / libkernel32.so beside the exe;
 * this one source is built under both names:
 *   gcc -shared -fPIC -O2 -o libuser32.so winapi.c && cp libuser32.so libkernel32.so
 * X11 windows have no Win32 styles or frame metrics, and Mono's named pipes are Unix sockets. */
#define _GNU_SOURCE
#include <stdint.h>
#include <sys/socket.h>

typedef struct { int32_t Left, Top, Right, Bottom; } RECT;

/* No Win32 window styles under X11. */
int32_t GetWindowLongW(void *hWnd, int32_t nIndex) { (void)hWnd; (void)nIndex; return 0; }

/* No Win32 frame under X11: the client rect is the window rect, left unchanged. */
int32_t AdjustWindowRect(RECT *rect, int32_t style, int32_t menu) { (void)rect; (void)style; (void)menu; return 1; }
int32_t AdjustWindowRectEx(RECT *rect, int32_t style, int32_t menu, int32_t exStyle)
{ (void)rect; (void)style; (void)menu; (void)exStyle; return 1; }

/* Under Mono the pipe handle is the connected Unix socket's fd: the peer's credentials give the client pid. */
int32_t GetNamedPipeClientProcessId(intptr_t pipe, uint32_t *clientProcessId)
{
    struct ucred cred;
    socklen_t len = sizeof cred;
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &cred, &len) != 0 || cred.pid <= 0) return 0;
    *clientProcessId = (uint32_t)cred.pid;
    return 1;
}
