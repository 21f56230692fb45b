/*
 * Stand-ins for the Windows DLL functions that GDOAuth and GDUploadMain call, for Mono on Linux.
 * The build compiles it into libKernel32.so, libUser32.so and libwininet.so beside the exe, where
 * Mono finds them.
 *
 * Kernel32: a named file mapping is POSIX shared memory under the same name. As on Windows, the
 * last error (errno, which Mono hands to Marshal.GetLastWin32Error) is ERROR_ALREADY_EXISTS when
 * the mapping existed already, and a mapping that this process created goes away with its last
 * handle. User32: no other program's windows are known here. wininet: there is no browser
 * session to clear.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_ALREADY_EXISTS 183

struct mapping {
    char name[256];
    int fd;
    int created;
    struct mapping *next;
};

struct view {
    void *address;
    size_t size;
    struct view *next;
};

static struct mapping *mappings;
static struct view *views;

void *CreateFileMapping(void *file, void *attributes, unsigned protect, unsigned size_high,
                        unsigned size_low, const char *name)
{
    struct mapping *m = calloc(1, sizeof *m);
    int created = 1;
    m->name[0] = '/';
    strncpy(m->name + 1, name, sizeof m->name - 2);
    m->fd = shm_open(m->name, O_RDWR | O_CREAT | O_EXCL, 0600);
    if (m->fd < 0 && errno == EEXIST) {
        created = 0;
        m->fd = shm_open(m->name, O_RDWR, 0600);
    }
    if (m->fd < 0 || (created && ftruncate(m->fd, ((off_t)size_high << 32) | size_low) != 0)) {
        int error = errno;
        if (m->fd >= 0) {
            close(m->fd);
            shm_unlink(m->name);
        }
        free(m);
        errno = error;
        return NULL;
    }
    m->created = created;
    m->next = mappings;
    mappings = m;
    errno = created ? 0 : ERROR_ALREADY_EXISTS;
    return m;
}

void *MapViewOfFile(struct mapping *m, unsigned access, unsigned offset_high, unsigned offset_low,
                    size_t size)
{
    struct stat st;
    struct view *v;
    void *address;
    off_t offset = ((off_t)offset_high << 32) | offset_low;
    if (m == NULL || fstat(m->fd, &st) != 0) {
        return NULL;
    }
    if (size == 0) {
        size = st.st_size - offset;  /* 0: the whole mapping */
    }
    address = mmap(NULL, size, PROT_READ | PROT_WRITE, MAP_SHARED, m->fd, offset);
    if (address == MAP_FAILED) {
        return NULL;
    }
    v = malloc(sizeof *v);
    v->address = address;
    v->size = size;
    v->next = views;
    views = v;
    return address;
}

int UnmapViewOfFile(void *address)
{
    for (struct view **p = &views; *p != NULL; p = &(*p)->next) {
        if ((*p)->address == address) {
            struct view *v = *p;
            *p = v->next;
            munmap(v->address, v->size);
            free(v);
            return 1;
        }
    }
    return 0;
}

int CloseHandle(struct mapping *m)
{
    for (struct mapping **p = &mappings; *p != NULL; p = &(*p)->next) {
        if (*p == m) {
            *p = m->next;
            close(m->fd);
            if (m->created) {
                /* Another handle of this process to the same mapping keeps it. */
                struct mapping *other = mappings;
                while (other != NULL && strcmp(other->name, m->name) != 0) {
                    other = other->next;
                }
                if (other != NULL) {
                    other->created = 1;
                } else {
                    shm_unlink(m->name);
                }
            }
            free(m);
            return 1;
        }
    }
    return 0;
}

int IsWindow(void *window)
{
    return 0;
}

int InternetSetOption(void *internet, int option, void *buffer, int length)
{
    return 1;
}
