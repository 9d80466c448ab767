/* Stand-in for the one kernel32 function the mod calls, PeekNamedPipe, on Linux: .NET makes a named
 * pipe a Unix socket there, and a SafePipeHandle passes that socket's file descriptor as the handle.
 * Only the count of bytes waiting is given (the mod passes no buffer). As on Windows, a pipe whose
 * other end has closed is a failure (broken pipe), not an empty pipe.
 * Built by kernel32.targets as kernel32.dll.so, the first name .NET tries for "kernel32.dll". */
#include <errno.h>
#include <stdint.h>
#include <sys/ioctl.h>
#include <sys/socket.h>

int PeekNamedPipe(void *handle, void *buffer, unsigned size, unsigned *bytesRead,
                  unsigned *totalBytesAvail, unsigned *bytesLeftThisMessage)
{
    int fd = (int)(intptr_t)handle, avail = 0;
    char c;
    if (ioctl(fd, FIONREAD, &avail) != 0)
        return 0;
    if (avail == 0 && recv(fd, &c, 1, MSG_PEEK | MSG_DONTWAIT) == 0)
    {
        errno = EPIPE;
        return 0;
    }
    if (bytesRead) *bytesRead = 0;
    if (totalBytesAvail) *totalBytesAvail = (unsigned)avail;
    if (bytesLeftThisMessage) *bytesLeftThisMessage = 0;
    return 1;
}
