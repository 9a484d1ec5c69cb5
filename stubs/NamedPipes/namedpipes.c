/*
 * STAND-IN: Windows' named-pipe API (kernel32.dll and advapi32.dll), which this machine lacks.
 * A small native library with exactly the functions that WCF_NamedPipeEnhLib imports, doing the
 * real work over Unix domain sockets in Linux's abstract namespace: \\.\pipe\NAME is the socket
 * "pdbpipe:NAME", message mode is SOCK_SEQPACKET and byte mode SOCK_STREAM. All server instances
 * of one name in a process share one listening socket, and each takes one client. As on Windows, a
 * message longer than a read goes out over the following reads, with ERROR_MORE_DATA until its end.
 *
 * Overlapped I/O is done the simple way the callers allow: an operation that can't finish at once
 * is kept on its event, and finishes while WaitForSingleObject (or GetOverlappedResult with bWait)
 * polls for it. Failures leave the Win32 error code in errno, which Mono's
 * Marshal.GetLastWin32Error returns for SetLastError imports.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;

typedef struct {
    uintptr_t Internal;
    uintptr_t InternalHigh;
    DWORD Offset;
    DWORD OffsetHigh;
    HANDLE hEvent;
} OVERLAPPED;

#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
#define INFINITE 0xFFFFFFFFu
#define WAIT_OBJECT_0 0u
#define WAIT_TIMEOUT 258u
#define STATUS_PENDING 259u
#define STATUS_PIPE_BROKEN 0xC000014Bu
#define STATUS_BUFFER_OVERFLOW 0x80000005u
#define PIPE_TYPE_MESSAGE 4u
#define PIPE_READMODE_MESSAGE 2u

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_BROKEN_PIPE 109
#define ERROR_NO_DATA 232
#define ERROR_PIPE_NOT_CONNECTED 233
#define ERROR_MORE_DATA 234
#define ERROR_PIPE_CONNECTED 535
#define ERROR_OPERATION_ABORTED 995
#define ERROR_IO_INCOMPLETE 996
#define ERROR_IO_PENDING 997

enum { T_FREE, T_SERVER, T_CLIENT, T_EVENT, T_PIPE /* server or client */ };
enum { OP_NONE, OP_CONNECT, OP_READ, OP_WRITE };

typedef struct {
    int kind;
    int pipe;            /* handle index of the pipe */
    OVERLAPPED *ov;
    char *buf;
    DWORD len;
    DWORD bytes;
    int err;
    int done;
    pthread_t thread;    /* the thread that started it, which alone can cancel it */
} OP;

typedef struct {
    int type;
    int fd;              /* connected socket, -1 when none */
    int message;
    int listener;        /* server: index into g_listeners */
    int signaled;        /* event */
    OP op;               /* event: the operation waiting on it */
    char *rest;          /* message pipe: a message that reads have not taken whole yet */
    DWORD restLen;
    DWORD restOff;
} OBJ;

typedef struct {
    char name[108];
    int fd;
    int message;
    int refs;
} LISTENER;

#define MAX_HANDLES 16384
#define MAX_LISTENERS 256
#define HANDLE_BASE 0x1000

static OBJ g_objs[MAX_HANDLES];
static LISTENER g_listeners[MAX_LISTENERS];
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;

/* Sets the last error and returns FALSE; called as the last thing before returning. */
static BOOL fail(int err)
{
    errno = err;
    return 0;
}

static HANDLE new_handle(int type)
{
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (g_objs[i].type == T_FREE) {
            memset(&g_objs[i], 0, sizeof(OBJ));
            g_objs[i].type = type;
            g_objs[i].fd = -1;
            g_objs[i].listener = -1;
            pthread_mutex_unlock(&g_lock);
            return (HANDLE)(intptr_t)(i + HANDLE_BASE);
        }
    }
    pthread_mutex_unlock(&g_lock);
    return NULL;
}

static OBJ *lookup(HANDLE h, int type)
{
    intptr_t i = (intptr_t)h - HANDLE_BASE;
    if (i < 0 || i >= MAX_HANDLES || g_objs[i].type == T_FREE)
        return NULL;
    if (type == T_PIPE)
        return (g_objs[i].type == T_SERVER || g_objs[i].type == T_CLIENT) ? &g_objs[i] : NULL;
    return g_objs[i].type == type ? &g_objs[i] : NULL;
}

/* "\\.\pipe\NAME" to the abstract socket address of NAME. */
static socklen_t pipe_address(const char *path, struct sockaddr_un *addr)
{
    const char *prefix = "\\\\.\\pipe\\";
    if (strncmp(path, prefix, strlen(prefix)) == 0)
        path += strlen(prefix);
    memset(addr, 0, sizeof(*addr));
    addr->sun_family = AF_UNIX;
    size_t n = strlen(path);
    if (n > sizeof(addr->sun_path) - 10)
        n = sizeof(addr->sun_path) - 10;
    memcpy(addr->sun_path + 1, "pdbpipe:", 8);
    memcpy(addr->sun_path + 9, path, n);
    return (socklen_t)(offsetof(struct sockaddr_un, sun_path) + 9 + n);
}

/*
 * Tries an operation without blocking: returns 1 when it finished (op->err set on failure),
 * 0 when it has to wait for the socket.
 */
static int try_op(OP *op)
{
    OBJ *pipe = &g_objs[op->pipe];
    if (op->kind == OP_CONNECT) {
        int fd = accept4(g_listeners[pipe->listener].fd, NULL, NULL, SOCK_CLOEXEC);
        if (fd < 0)
            return 0;
        pipe->fd = fd;
        return 1;
    }
    if (pipe->fd < 0) {
        op->err = ERROR_PIPE_NOT_CONNECTED;
        return 1;
    }
    if (op->kind == OP_READ) {
        if (pipe->message) {
            /* A message longer than the read is taken whole, and its parts go out in turn. */
            ssize_t size = pipe->rest ? 0 : recv(pipe->fd, NULL, 0, MSG_PEEK | MSG_TRUNC | MSG_DONTWAIT);
            if (size < 0 && (errno == EAGAIN || errno == EWOULDBLOCK))
                return 0;
            if (size > (ssize_t)op->len) {
                pipe->rest = malloc((size_t)size);
                pipe->restLen = (DWORD)recv(pipe->fd, pipe->rest, (size_t)size, MSG_DONTWAIT);
                pipe->restOff = 0;
            }
            if (pipe->rest) {
                op->bytes = pipe->restLen - pipe->restOff < op->len ? pipe->restLen - pipe->restOff : op->len;
                memcpy(op->buf, pipe->rest + pipe->restOff, op->bytes);
                pipe->restOff += op->bytes;
                if (pipe->restOff < pipe->restLen)
                    op->err = ERROR_MORE_DATA;
                else {
                    free(pipe->rest);
                    pipe->rest = NULL;
                }
                return 1;
            }
        }
        ssize_t n = recv(pipe->fd, op->buf, op->len, MSG_DONTWAIT);
        if (n < 0 && (errno == EAGAIN || errno == EWOULDBLOCK))
            return 0;
        if (n <= 0)
            op->err = ERROR_BROKEN_PIPE;
        else
            op->bytes = (DWORD)n;
        return 1;
    }
    /* OP_WRITE: a byte-mode write may go out in pieces; a message goes out whole. */
    while (op->bytes < op->len) {
        ssize_t n = send(pipe->fd, op->buf + op->bytes, op->len - op->bytes, MSG_DONTWAIT | MSG_NOSIGNAL);
        if (n < 0) {
            if (errno == EAGAIN || errno == EWOULDBLOCK)
                return 0;
            op->err = ERROR_NO_DATA;
            return 1;
        }
        op->bytes += (DWORD)n;
    }
    return 1;
}

static void finish_op(OBJ *event)
{
    event->op.done = 1;
    event->op.ov->Internal = event->op.err == ERROR_MORE_DATA ? STATUS_BUFFER_OVERFLOW : event->op.err ? STATUS_PIPE_BROKEN : 0;
    event->op.ov->InternalHigh = event->op.bytes;
    event->signaled = 1;
}

/*
 * Polls for the event's operation until it finishes or timeoutMs runs out; returns 1 when done.
 * Each try holds the lock, so a CloseHandle on another thread ends the operation between tries.
 */
static int run_op(OBJ *event, DWORD timeoutMs)
{
    struct timespec start, now;
    clock_gettime(CLOCK_MONOTONIC, &start);
    while (1) {
        pthread_mutex_lock(&g_lock);
        int done = event->op.done || try_op(&event->op);
        if (done && !event->op.done)
            finish_op(event);
        OBJ *pipe = &g_objs[event->op.pipe];
        struct pollfd pfd;
        pfd.fd = event->op.kind == OP_CONNECT ? g_listeners[pipe->listener].fd : pipe->fd;
        pthread_mutex_unlock(&g_lock);
        if (done)
            return 1;
        int remaining = -1;
        if (timeoutMs != INFINITE) {
            clock_gettime(CLOCK_MONOTONIC, &now);
            long elapsed = (now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000;
            if (elapsed >= (long)timeoutMs)
                return 0;
            remaining = (int)(timeoutMs - elapsed);
        }
        pfd.events = event->op.kind == OP_WRITE ? POLLOUT : POLLIN;
        pfd.revents = 0;
        /* Short slices, so a socket that another call closes is noticed. */
        poll(&pfd, 1, remaining < 0 || remaining > 200 ? 200 : remaining);
    }
}

/* Runs an operation at once when it can, or leaves it pending on the overlapped event. */
static BOOL start_op(HANDLE h, int kind, void *buf, DWORD len, DWORD *transferred, OVERLAPPED *ov)
{
    pthread_mutex_lock(&g_lock);
    OBJ *pipe = lookup(h, T_PIPE);
    OBJ *event = ov ? lookup(ov->hEvent, T_EVENT) : NULL;
    if (!pipe || !event) {
        pthread_mutex_unlock(&g_lock);
        return fail(ERROR_INVALID_HANDLE);
    }
    memset(&event->op, 0, sizeof(OP));
    event->op.kind = kind;
    event->op.pipe = (int)((intptr_t)h - HANDLE_BASE);
    event->op.ov = ov;
    event->op.buf = buf;
    event->op.len = len;
    event->op.thread = pthread_self();
    event->signaled = 0;
    if (try_op(&event->op)) {
        finish_op(event);
        event->op.kind = OP_NONE;
        pthread_mutex_unlock(&g_lock);
        if (transferred)
            *transferred = event->op.bytes;
        if (kind == OP_CONNECT)
            return fail(ERROR_PIPE_CONNECTED);
        return event->op.err ? fail(event->op.err) : 1;
    }
    ov->Internal = STATUS_PENDING;
    pthread_mutex_unlock(&g_lock);
    return fail(ERROR_IO_PENDING);
}

HANDLE CreateNamedPipe(const char *name, DWORD openMode, DWORD pipeMode, DWORD maxInstances,
                       DWORD outBufferSize, DWORD inBufferSize, DWORD defaultTimeout, void *security)
{
    struct sockaddr_un addr;
    socklen_t addrLen = pipe_address(name, &addr);
    int message = (pipeMode & PIPE_TYPE_MESSAGE) != 0;
    int slot = -1, err = 0;

    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < MAX_LISTENERS && slot < 0; i++)
        if (g_listeners[i].refs > 0 && memcmp(g_listeners[i].name, addr.sun_path, sizeof(addr.sun_path)) == 0)
            slot = i;
    if (slot >= 0 && g_listeners[slot].message != message)
        err = ERROR_ACCESS_DENIED;
    if (slot < 0) {
        for (int i = 0; i < MAX_LISTENERS && slot < 0; i++)
            if (g_listeners[i].refs == 0)
                slot = i;
        int fd = socket(AF_UNIX, (message ? SOCK_SEQPACKET : SOCK_STREAM) | SOCK_NONBLOCK | SOCK_CLOEXEC, 0);
        if (slot < 0 || fd < 0 || bind(fd, (struct sockaddr *)&addr, addrLen) < 0 || listen(fd, 64) < 0) {
            if (fd >= 0)
                close(fd);
            err = ERROR_ACCESS_DENIED;
        } else {
            memcpy(g_listeners[slot].name, addr.sun_path, sizeof(addr.sun_path));
            g_listeners[slot].fd = fd;
            g_listeners[slot].message = message;
        }
    }
    if (!err)
        g_listeners[slot].refs++;
    pthread_mutex_unlock(&g_lock);
    if (err) {
        errno = err;
        return INVALID_HANDLE_VALUE;
    }

    HANDLE h = new_handle(T_SERVER);
    OBJ *pipe = lookup(h, T_SERVER);
    pipe->message = message;
    pipe->listener = slot;
    return h;
}

BOOL ConnectNamedPipe(HANDLE h, OVERLAPPED *ov)
{
    OBJ *pipe = lookup(h, T_SERVER);
    if (!pipe)
        return fail(ERROR_INVALID_HANDLE);
    if (pipe->fd >= 0)
        return fail(ERROR_PIPE_CONNECTED);
    return start_op(h, OP_CONNECT, NULL, 0, NULL, ov);
}

BOOL DisconnectNamedPipe(HANDLE h)
{
    OBJ *pipe = lookup(h, T_SERVER);
    if (!pipe)
        return fail(ERROR_INVALID_HANDLE);
    if (pipe->fd >= 0)
        close(pipe->fd);
    pipe->fd = -1;
    free(pipe->rest);
    pipe->rest = NULL;
    return 1;
}

BOOL GetNamedPipeClientProcessId(HANDLE h, DWORD *processId)
{
    OBJ *pipe = lookup(h, T_SERVER);
    struct ucred cred;
    socklen_t len = sizeof(cred);
    if (!pipe || pipe->fd < 0 || getsockopt(pipe->fd, SOL_SOCKET, SO_PEERCRED, &cred, &len) < 0)
        return fail(ERROR_PIPE_NOT_CONNECTED);
    *processId = (DWORD)cred.pid;
    return 1;
}

HANDLE CreateFile(const uint16_t *fileName, DWORD access, DWORD shareMode, void *security,
                  DWORD disposition, DWORD flags, HANDLE templateFile)
{
    /* The name comes as UTF-16; pipe names are taken as ASCII. */
    char name[256];
    size_t n = 0;
    while (fileName[n] && n < sizeof(name) - 1) {
        name[n] = fileName[n] < 0x80 ? (char)fileName[n] : '?';
        n++;
    }
    name[n] = 0;

    struct sockaddr_un addr;
    socklen_t addrLen = pipe_address(name, &addr);
    /* The server's pipe type decides: a message pipe is a SOCK_SEQPACKET socket, and a socket of
       the other type is refused like a missing one. */
    int message, fd = -1;
    for (message = 1; message >= 0; message--) {
        fd = socket(AF_UNIX, (message ? SOCK_SEQPACKET : SOCK_STREAM) | SOCK_CLOEXEC, 0);
        if (fd >= 0 && connect(fd, (struct sockaddr *)&addr, addrLen) == 0)
            break;
        if (fd >= 0)
            close(fd);
        fd = -1;
    }
    if (fd < 0) {
        errno = ERROR_FILE_NOT_FOUND;
        return INVALID_HANDLE_VALUE;
    }

    HANDLE h = new_handle(T_CLIENT);
    OBJ *pipe = lookup(h, T_CLIENT);
    pipe->fd = fd;
    pipe->message = message;
    return h;
}

BOOL SetNamedPipeHandleState(HANDLE h, DWORD *mode, void *maxCollectionCount, void *collectDataTimeout)
{
    OBJ *pipe = lookup(h, T_PIPE);
    if (!pipe)
        return fail(ERROR_INVALID_HANDLE);
    if (mode && (*mode & PIPE_READMODE_MESSAGE) && !pipe->message)
        return fail(ERROR_INVALID_PARAMETER);
    return 1;
}

BOOL ReadFile(HANDLE h, void *buffer, DWORD count, DWORD *read, OVERLAPPED *ov)
{
    if (read)
        *read = 0;
    return start_op(h, OP_READ, buffer, count, read, ov);
}

BOOL WriteFile(HANDLE h, const void *buffer, DWORD count, DWORD *written, OVERLAPPED *ov)
{
    if (written)
        *written = 0;
    return start_op(h, OP_WRITE, (void *)buffer, count, written, ov);
}

BOOL GetOverlappedResult(HANDLE h, OVERLAPPED *ov, DWORD *transferred, BOOL wait)
{
    OBJ *event = lookup(ov->hEvent, T_EVENT);
    if (!event)
        return fail(ERROR_INVALID_HANDLE);
    if (event->op.kind == OP_NONE) {
        /* finished when it was started */
        *transferred = (DWORD)ov->InternalHigh;
        if (ov->Internal == STATUS_BUFFER_OVERFLOW)
            return fail(ERROR_MORE_DATA);
        return ov->Internal ? fail(ERROR_BROKEN_PIPE) : 1;
    }
    if (!event->op.done && !(wait && run_op(event, INFINITE)))
        return fail(ERROR_IO_INCOMPLETE);
    *transferred = event->op.bytes;
    int err = event->op.err;
    event->op.kind = OP_NONE;
    return err ? fail(err) : 1;
}

BOOL PeekNamedPipe(HANDLE h, void *buffer, DWORD bufferSize, DWORD *bytesRead, DWORD *totalAvailable,
                   DWORD *bytesLeftThisMessage)
{
    OBJ *pipe = lookup(h, T_PIPE);
    if (!pipe || pipe->fd < 0)
        return fail(ERROR_PIPE_NOT_CONNECTED);
    int available = 0;
    ioctl(pipe->fd, FIONREAD, &available);
    ssize_t left = 0;
    if (pipe->rest)
        left = pipe->restLen - pipe->restOff;
    else if (pipe->message) {
        left = recv(pipe->fd, NULL, 0, MSG_PEEK | MSG_TRUNC | MSG_DONTWAIT);
        if (left < 0)
            left = 0;
    }
    if (bytesRead)
        *bytesRead = 0;
    if (totalAvailable)
        *totalAvailable = (DWORD)available;
    if (bytesLeftThisMessage)
        *bytesLeftThisMessage = (DWORD)left;
    return 1;
}

BOOL FlushFileBuffers(HANDLE h)
{
    return lookup(h, T_PIPE) ? 1 : fail(ERROR_INVALID_HANDLE);
}

BOOL CancelIo(HANDLE h)
{
    int index = (int)((intptr_t)h - HANDLE_BASE);
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < MAX_HANDLES; i++)
        if (g_objs[i].type == T_EVENT && g_objs[i].op.kind != OP_NONE && g_objs[i].op.pipe == index &&
            pthread_equal(g_objs[i].op.thread, pthread_self()))
            g_objs[i].op.kind = OP_NONE;
    pthread_mutex_unlock(&g_lock);
    return 1;
}

HANDLE CreateEvent(void *security, BOOL manualReset, BOOL initialState, const char *name)
{
    HANDLE h = new_handle(T_EVENT);
    if (h)
        lookup(h, T_EVENT)->signaled = initialState;
    return h;
}

DWORD WaitForSingleObject(HANDLE h, DWORD milliseconds)
{
    OBJ *event = lookup(h, T_EVENT);
    if (!event) {
        errno = ERROR_INVALID_HANDLE;
        return 0xFFFFFFFFu;
    }
    if (event->signaled || (event->op.kind != OP_NONE && (event->op.done || run_op(event, milliseconds))))
        return WAIT_OBJECT_0;
    if (event->op.kind == OP_NONE && milliseconds != INFINITE)
        usleep(milliseconds * 1000u);
    errno = ERROR_IO_PENDING;
    return WAIT_TIMEOUT;
}

BOOL CloseHandle(HANDLE h)
{
    intptr_t i = (intptr_t)h - HANDLE_BASE;
    if (i < 0 || i >= MAX_HANDLES)
        return fail(ERROR_INVALID_HANDLE);
    pthread_mutex_lock(&g_lock);
    OBJ *obj = &g_objs[i];
    if (obj->fd >= 0)
        close(obj->fd);
    obj->fd = -1;
    free(obj->rest);
    obj->rest = NULL;
    /* Operations that other threads wait for on a closed pipe end as aborted. */
    for (int e = 0; e < MAX_HANDLES; e++)
        if (g_objs[e].type == T_EVENT && g_objs[e].op.kind != OP_NONE && !g_objs[e].op.done && g_objs[e].op.pipe == i) {
            g_objs[e].op.err = ERROR_OPERATION_ABORTED;
            finish_op(&g_objs[e]);
        }
    if (obj->type == T_SERVER && --g_listeners[obj->listener].refs == 0)
        close(g_listeners[obj->listener].fd);
    obj->type = T_FREE;
    pthread_mutex_unlock(&g_lock);
    return 1;
}

/* advapi32.dll: impersonation is not done here; both calls succeed. */
BOOL ImpersonateNamedPipeClient(HANDLE h)
{
    return 1;
}

BOOL RevertToSelf(void)
{
    return 1;
}
