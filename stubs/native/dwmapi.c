/*
 * Stand-in for Windows' dwmapi.dll, so that the program's calls run under Mono on Linux. It is
 * built into libdwmapi.so, which Mono loads for "dwmapi.dll". Desktop composition is reported on
 * and every attribute setter answers S_OK; nothing is drawn.
 */
#include <stdint.h>

typedef int BOOL;
typedef int32_t HRESULT;
typedef void *HWND;

typedef struct {
    int32_t left;
    int32_t right;
    int32_t top;
    int32_t bottom;
} MARGINS;

HRESULT DwmIsCompositionEnabled(BOOL *enabled)
{
    *enabled = 1;
    return 0;
}

HRESULT DwmExtendFrameIntoClientArea(HWND window, const MARGINS *margins)
{
    return 0;
}

HRESULT DwmSetWindowAttribute(HWND window, uint32_t attribute, const void *value, uint32_t size)
{
    return 0;
}
