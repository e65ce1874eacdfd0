/* Stand-in for Windows' Shell32.dll: SHChangeNotify tells Explorer that file associations changed; there is no Explorer here. */
int SHChangeNotify(int eventId, int flags, void *item1, void *item2)
{
    return 0;
}
