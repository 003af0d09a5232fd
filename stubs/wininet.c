/* Stand-in for the Windows DLL wininet, built as libwininet.dll.so: InternetSetOption, which
   ManagedClass2 calls, returns TRUE and sets nothing. */
int InternetSetOption(void *hInternet, int dwOption, void *lpBuffer, int dwBufferLength)
{
    return 1;
}
