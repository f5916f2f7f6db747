/* Stand-in for Windows' user32.dll under Mono: built into libuser32.so beside Cappy.exe, it
 * exports each user32 name the program binds. The calls succeed; FindWindow finds no window
 * (no other instance can be reached), and RegisterHotKey keeps a table so that a combination
 * another window holds is refused, as Windows does. */
#include <stdint.h>

#define MOD_NOREPEAT 0x4000
#define MAX_HOTKEYS 64

static struct { void *hwnd; int id; unsigned mods, vk; } hotkeys[MAX_HOTKEYS];
static int hotkey_count;

void *FindWindow(const void *class_name, const void *window_name) { return 0; }
void *FindWindowW(const void *class_name, const void *window_name) { return 0; }
int AllowSetForegroundWindow(int process_id) { return 1; }
intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 1; }
intptr_t SendMessageW(void *hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 1; }
int SetForegroundWindow(void *hwnd) { return 1; }
int SetProcessDpiAwarenessContext(intptr_t context) { return 1; }
int SetProcessDPIAware(void) { return 1; }

int UnregisterHotKey(void *hwnd, int id) {
    for (int i = 0; i < hotkey_count; i++) {
        if (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) {
            hotkeys[i] = hotkeys[--hotkey_count];
            return 1;
        }
    }
    return 0;
}

int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk) {
    mods &= ~MOD_NOREPEAT;
    for (int i = 0; i < hotkey_count; i++) {
        if (hotkeys[i].mods == mods && hotkeys[i].vk == vk) return 0;
        if (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) return 0;
    }
    if (hotkey_count == MAX_HOTKEYS) return 0;
    hotkeys[hotkey_count].hwnd = hwnd;
    hotkeys[hotkey_count].id = id;
    hotkeys[hotkey_count].mods = mods;
    hotkeys[hotkey_count].vk = vk;
    hotkey_count++;
    return 1;
}
