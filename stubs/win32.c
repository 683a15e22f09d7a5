/* Stand-in for the Win32 entry points that src/ValnovikNative.cs calls (user32, dwmapi, shell32,
 * kernel32), which Mono on Linux doesn't have. The build compiles this one file into libuser32.so,
 * libdwmapi.so, libshell32.so and libkernel32.so beside each program, where Mono looks for them.
 * There is no Windows shell or window manager behind them: they answer success. */
#include <stdint.h>

typedef int BOOL;
typedef void *HWND;

BOOL AllowSetForegroundWindow(uint32_t process_id) { (void)process_id; return 1; }
BOOL IsIconic(HWND window) { (void)window; return 0; }
BOOL ShowWindow(HWND window, int command) { (void)window; (void)command; return 1; }
BOOL SetForegroundWindow(HWND window) { (void)window; return 1; }

int32_t DwmSetWindowAttribute(HWND window, uint32_t attribute, const void *value, uint32_t size)
{
    (void)window; (void)attribute; (void)value; (void)size;
    return 0; /* S_OK */
}

int32_t SetCurrentProcessExplicitAppUserModelID(const uint16_t *app_id) { (void)app_id; return 0; }

/* Linux has no short names: the long path is the path itself. Returns its length without the
 * terminator, or the size needed (with it) when the buffer is too small, as Windows does. */
uint32_t GetLongPathNameW(const uint16_t *short_path, uint16_t *long_path, uint32_t size)
{
    uint32_t length = 0;
    if (short_path == 0) return 0;
    while (short_path[length] != 0) length++;
    if (long_path == 0 || size <= length) return length + 1;
    for (uint32_t i = 0; i <= length; i++) long_path[i] = short_path[i];
    return length;
}
