/*
 * Stand-in for Windows' user32.dll, so that the program's calls run under Mono on Linux. It is
 * built into libuser32.so, which Mono loads for "user32.dll". It knows no windows but the values
 * written to them: window long values are kept per handle, SetWindowPos keeps only the topmost
 * style, shortcuts are kept until they are unregistered, the z-order walk finds nothing above,
 * and the other calls that change windows answer success without doing anything.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

#define GWL_EXSTYLE (-20)
#define WS_EX_TOPMOST 0x8
#define ERROR_HOTKEY_ALREADY_REGISTERED 1409
#define ERROR_HOTKEY_NOT_REGISTERED 1419

typedef int BOOL;
typedef void *HWND;

typedef struct {
    int32_t left;
    int32_t top;
    int32_t right;
    int32_t bottom;
} RECT;

typedef struct {
    HWND window;
    int index;
    intptr_t value;
} WindowLong;

typedef struct {
    HWND window;
    int id;
    uint32_t modifiers;
    uint32_t key;
} Hotkey;

static WindowLong *longs;
static size_t longCount;
static Hotkey *hotkeys;
static size_t hotkeyCount;

/* A successful call leaves no error behind, so Mono's last error reads 0 after it. */
static void Succeeded(void) { errno = 0; }

static WindowLong *FindLong(HWND window, int index, int create)
{
    for (size_t i = 0; i < longCount; i++) {
        if (longs[i].window == window && longs[i].index == index) return &longs[i];
    }
    if (!create) return NULL;
    WindowLong *grown = realloc(longs, (longCount + 1) * sizeof(WindowLong));
    if (grown == NULL) return NULL;
    longs = grown;
    longs[longCount].window = window;
    longs[longCount].index = index;
    longs[longCount].value = 0;
    return &longs[longCount++];
}

intptr_t GetWindowLongPtrW(HWND window, int index)
{
    WindowLong *entry = FindLong(window, index, 0);
    Succeeded();
    return entry == NULL ? 0 : entry->value;
}

intptr_t SetWindowLongPtrW(HWND window, int index, intptr_t value)
{
    WindowLong *entry = FindLong(window, index, 1);
    if (entry == NULL) {
        errno = ENOMEM;
        return 0;
    }
    intptr_t previous = entry->value;
    entry->value = value;
    Succeeded();
    return previous;
}

int32_t GetWindowLongW(HWND window, int index)
{
    return (int32_t)GetWindowLongPtrW(window, index);
}

int32_t SetWindowLongW(HWND window, int index, int32_t value)
{
    return (int32_t)SetWindowLongPtrW(window, index, value);
}

BOOL SetLayeredWindowAttributes(HWND window, uint32_t key, uint8_t alpha, uint32_t flags)
{
    Succeeded();
    return 1;
}

/* Only the topmost band is modelled: HWND_TOPMOST sets WS_EX_TOPMOST and HWND_NOTOPMOST
 * clears it, as Windows does. */
BOOL SetWindowPos(HWND window, HWND insertAfter, int x, int y, int width, int height,
    uint32_t flags)
{
    if (insertAfter == (HWND)-1 || insertAfter == (HWND)-2) {
        WindowLong *style = FindLong(window, GWL_EXSTYLE, 1);
        if (style == NULL) {
            errno = ENOMEM;
            return 0;
        }
        style->value = insertAfter == (HWND)-1 ? style->value | WS_EX_TOPMOST :
            style->value & ~(intptr_t)WS_EX_TOPMOST;
    }
    Succeeded();
    return 1;
}

/* As on Windows, keys already registered by any window are refused, and a shortcut stays
 * registered until it is unregistered by its window and id. */
BOOL RegisterHotKey(HWND window, int id, uint32_t modifiers, uint32_t key)
{
    for (size_t i = 0; i < hotkeyCount; i++) {
        if (hotkeys[i].modifiers == modifiers && hotkeys[i].key == key) {
            errno = ERROR_HOTKEY_ALREADY_REGISTERED;
            return 0;
        }
    }
    Hotkey *grown = realloc(hotkeys, (hotkeyCount + 1) * sizeof(Hotkey));
    if (grown == NULL) {
        errno = ENOMEM;
        return 0;
    }
    hotkeys = grown;
    hotkeys[hotkeyCount++] = (Hotkey){ window, id, modifiers, key };
    Succeeded();
    return 1;
}

BOOL UnregisterHotKey(HWND window, int id)
{
    for (size_t i = 0; i < hotkeyCount; i++) {
        if (hotkeys[i].window == window && hotkeys[i].id == id) {
            hotkeys[i] = hotkeys[--hotkeyCount];
            Succeeded();
            return 1;
        }
    }
    errno = ERROR_HOTKEY_NOT_REGISTERED;
    return 0;
}

intptr_t DefWindowProcW(HWND window, uint32_t message, uintptr_t wParam, intptr_t lParam)
{
    return 0;
}

HWND GetWindow(HWND window, uint32_t command)
{
    return NULL;
}

BOOL IsWindow(HWND window)
{
    return window != NULL;
}

BOOL IsWindowVisible(HWND window)
{
    return window != NULL;
}

BOOL IsIconic(HWND window)
{
    return 0;
}

/* The stand-in does not know where a window is. */
BOOL GetWindowRect(HWND window, RECT *rect)
{
    rect->left = rect->top = rect->right = rect->bottom = 0;
    return 0;
}

uint32_t GetWindowThreadProcessId(HWND window, uint32_t *processId)
{
    if (processId != NULL) *processId = 0;
    return 0;
}

uint32_t GetDpiForWindow(HWND window)
{
    return 96;
}
