/* Stand-in for macOS's libSystem.dylib: only getpeereid, which Linux lacks, answered from the
 * socket's SO_PEERCRED. Built by 003_ZenmeBex/ZenmeBex.csproj into each program's output. */
#define _GNU_SOURCE
#include <sys/types.h>
#include <sys/socket.h>

int getpeereid(int socket, uid_t *euid, gid_t *egid)
{
    struct ucred credentials;
    socklen_t length = sizeof credentials;
    if (getsockopt(socket, SOL_SOCKET, SO_PEERCRED, &credentials, &length) != 0)
        return -1;
    *euid = credentials.uid;
    *egid = credentials.gid;
    return 0;
}
