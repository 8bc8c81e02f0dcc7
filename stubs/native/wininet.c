/* Stand-in for the Windows wininet.dll: InternetGetConnectedState from the machine's network interfaces. */
#include <ifaddrs.h>
#include <net/if.h>
#include <stddef.h>

#define INTERNET_CONNECTION_LAN 0x2
#define INTERNET_CONNECTION_OFFLINE 0x20
#define INTERNET_CONNECTION_CONFIGURED 0x40

/* Connected through a LAN when a non-loopback interface is up and running. */
int InternetGetConnectedState(int *flags, int reserved)
{
    struct ifaddrs *list, *entry;
    int connected = 0;
    (void)reserved;
    if (getifaddrs(&list) == 0)
    {
        for (entry = list; entry != NULL; entry = entry->ifa_next)
        {
            unsigned int state = entry->ifa_flags;
            if ((state & IFF_UP) && (state & IFF_RUNNING) && !(state & IFF_LOOPBACK))
                connected = 1;
        }
        freeifaddrs(list);
    }
    *flags = connected ? INTERNET_CONNECTION_LAN | INTERNET_CONNECTION_CONFIGURED : INTERNET_CONNECTION_OFFLINE;
    return connected;
}
