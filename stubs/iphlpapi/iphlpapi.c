/* Stand-in for Windows' iphlpapi.dll on Linux, built as libiphlpapi.so: the two functions that
 * GetAllConnections imports, GetExtendedTcpTable and GetExtendedUdpTable. They serve the IPv4
 * owner-pid tables from /proc/net/tcp and /proc/net/udp, each socket's owning pid found through
 * /proc/<pid>/fd; addresses and ports in network byte order, as the Windows rows hold them. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_INSUFFICIENT_BUFFER 122

struct row {
    unsigned int state, local_addr, local_port, remote_addr, remote_port, pid;
    unsigned long inode;
};

/* MIB_TCP_STATE numbers, indexed by the kernel's TCP state numbers */
static const unsigned int mib_state[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

static void find_pids(struct row *rows, int n)
{
    DIR *proc = opendir("/proc");
    struct dirent *p;
    if (!proc) return;
    while ((p = readdir(proc))) {
        char dir[300], link[600], target[64];
        struct dirent *fd;
        unsigned long inode;
        int pid = atoi(p->d_name);
        DIR *fds;
        if (pid <= 0) continue;
        snprintf(dir, sizeof dir, "/proc/%d/fd", pid);
        if (!(fds = opendir(dir))) continue;
        while ((fd = readdir(fds))) {
            ssize_t len;
            snprintf(link, sizeof link, "%s/%s", dir, fd->d_name);
            len = readlink(link, target, sizeof target - 1);
            if (len <= 0) continue;
            target[len] = 0;
            if (sscanf(target, "socket:[%lu]", &inode) != 1) continue;
            for (int i = 0; i < n; i++)
                if (rows[i].inode == inode) rows[i].pid = pid;
        }
        closedir(fds);
    }
    closedir(proc);
}

static int read_rows(const char *path, struct row **rows)
{
    FILE *f = fopen(path, "r");
    char line[512];
    int n = 0, cap = 0;
    *rows = NULL;
    if (!f) return 0;
    if (!fgets(line, sizeof line, f)) line[0] = 0; /* the header */
    while (fgets(line, sizeof line, f)) {
        struct row r = { 0 };
        if (sscanf(line, "%*d: %x:%x %x:%x %x %*x:%*x %*x:%*x %*x %*u %*u %lu", &r.local_addr, &r.local_port,
                   &r.remote_addr, &r.remote_port, &r.state, &r.inode) != 6)
            continue;
        if (n == cap) *rows = realloc(*rows, (cap = cap * 2 + 16) * sizeof **rows);
        (*rows)[n++] = r;
    }
    fclose(f);
    find_pids(*rows, n);
    return n;
}

static unsigned char *put_u32(unsigned char *out, unsigned int value)
{
    memcpy(out, &value, 4);
    return out + 4;
}

/* a port takes four bytes, the first two the port in network byte order */
static unsigned char *put_port(unsigned char *out, unsigned int port)
{
    out[0] = port >> 8;
    out[1] = port & 0xff;
    out[2] = out[3] = 0;
    return out + 4;
}

/* TCP rows: state, local address, local port, remote address, remote port, pid; UDP rows: local address, local port, pid */
static unsigned int get_table(const char *path, int tcp, void *table, int *size)
{
    struct row *rows;
    int n = read_rows(path, &rows);
    int needed = 4 + n * (tcp ? 24 : 12);
    unsigned char *out = table;
    if (!table || *size < needed) {
        *size = needed;
        free(rows);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    out = put_u32(out, n);
    for (int i = 0; i < n; i++) {
        if (tcp) out = put_u32(out, rows[i].state < 12 ? mib_state[rows[i].state] : 0);
        out = put_u32(out, rows[i].local_addr);
        out = put_port(out, rows[i].local_port);
        if (tcp) {
            out = put_u32(out, rows[i].remote_addr);
            out = put_port(out, rows[i].remote_port);
        }
        out = put_u32(out, rows[i].pid);
    }
    *size = needed;
    free(rows);
    return NO_ERROR;
}

unsigned int GetExtendedTcpTable(void *table, int *size, int order, unsigned int af, int table_class, unsigned int reserved)
{
    return get_table("/proc/net/tcp", 1, table, size);
}

unsigned int GetExtendedUdpTable(void *table, int *size, int order, unsigned int af, int table_class, unsigned int reserved)
{
    return get_table("/proc/net/udp", 0, table, size);
}
