/* Stand-in for the Windows host: the user32.dll/shcore.dll calls the game makes (GameManager.cs), on a machine
   with no Windows desktop. No window is ever found, and every call reports failure or nothing. */
#include <stdint.h>
#include <string.h>

typedef struct { int32_t left, top, right, bottom; } RECT;

void *GetActiveWindow(void) { return 0; }
int32_t SetProcessDpiAwareness(int32_t value) { (void)value; return (int32_t)0x80004001; /* E_NOTIMPL */ }
int32_t SetProcessDPIAware(void) { return 0; }
void *FindWindowW(const uint16_t *cls, const uint16_t *title) { (void)cls; (void)title; return 0; }
void *FindWindow(const uint16_t *cls, const uint16_t *title) { (void)cls; (void)title; return 0; }
int32_t GetClientRect(void *window, RECT *rect) { (void)window; if (rect) memset(rect, 0, sizeof *rect); return 0; }
int32_t IsZoomed(void *window) { (void)window; return 0; }
int32_t ShowWindow(void *window, int32_t command) { (void)window; (void)command; return 0; }
