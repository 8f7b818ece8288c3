/* Stand-in for the two functions of the Windows library wininet.dll that the SSO window
   imports. There is no WinINet cookie store here: ending the browser session succeeds, and no
   cookie is ever found. */
int InternetSetOption(void *hInternet, int dwOption, void *lpBuffer, int dwBufferLength)
{
    return 1;
}

int InternetGetCookieEx(const char *url, const char *name, char *data, unsigned int *size, int flags, void *reserved)
{
    return 0;
}
