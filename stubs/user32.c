/*
 * Stand-in for Windows' user32.dll, for running the program under Mono on Linux.
 * It holds only the two functions that FormKhongVien calls to drag and resize the borderless
 * window. Both return success and do nothing else; SendMessage prints the message and its
 * parameters to stderr. Built by stubs/start.sh into libuser32.so, which Mono loads for
 * "user32.dll" when its folder is on LD_LIBRARY_PATH.
 */
#include <stdint.h>
#include <stdio.h>

int ReleaseCapture(void)
{
    return 1;
}

intptr_t SendMessage(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
    fprintf(stderr, "user32 stub: SendMessage(hwnd=0x%lx, msg=0x%X, wParam=%ld, lParam=%ld)\n",
            (long)hwnd, msg, (long)wparam, (long)lparam);
    return 0;
}
