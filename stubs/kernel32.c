/* Stand-in for Windows' kernel32, with the one function the launcher imports: GetNamedPipeServerProcessId.
   Mono maps kernel32.dll to the symbols the process already has, so this is loaded with LD_PRELOAD. Under
   Mono a pipe handle is the file descriptor of a Unix socket, whose peer credentials name the serving process. */
#define _GNU_SOURCE
#include <stdint.h>
#include <sys/socket.h>

int GetNamedPipeServerProcessId(intptr_t pipe, uint32_t *processId)
{
    struct ucred peer;
    socklen_t size = sizeof peer;
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &peer, &size) != 0) return 0;
    *processId = (uint32_t)peer.pid;
    return 1;
}
