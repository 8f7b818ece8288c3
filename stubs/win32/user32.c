/* Stand-in for the two functions of the Windows library user32.dll that the edit client
   imports. There is no Windows window manager here: X places the windows itself, so both calls
   only report success. */
int SetForegroundWindow(void *hWnd)
{
    return 1;
}

int AnimateWindow(void *hwnd, int dwTime, int dwFlags)
{
    return 1;
}
