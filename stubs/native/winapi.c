/*
 * Stand-in for the Windows DLLs that CloudConnect imports (uxtheme, iphlpapi, kernel32), which
 * do not exist on Linux. It models one machine: a network adapter (index 11) with its subnet and
 * default route, and a TAP-Windows adapter (index 23). It keeps the route table and the adapters'
 * settings, and logs each change on stderr. The TAP device keeps its configuration, reports
 * Connected once its media status is set, sends one ICMP echo request from its address to the
 * tunnel gateway when it comes up, and logs the packets written to it.
 *
 * Environment: STUB_NO_TAP=1 hides the TAP adapter. The default gateway is 10.0.2.2; SIGUSR1
 * moves the default route to STUB_NEXT_GATEWAY (10.0.2.3), as a network change would. The
 * model's addresses are only table entries: no traffic is sent to them.
 */
#include <arpa/inet.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define LAN_INDEX 11
#define TAP_INDEX 23
#define LAN_GUID "{6E3C9A52-1F4B-4C1E-9D0A-2B7F5C8E4A11}"
#define TAP_GUID "{A4F2C3D1-7B6E-4E5A-8C9D-0F1E2D3C4B23}"
#define TAP_HANDLE ((intptr_t)0x7A90)
#define INVALID_HANDLE ((intptr_t)-1)
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_FOUND 1168
#define ERROR_OBJECT_ALREADY_EXISTS 5010
#define MAX_ROUTES 256
#define MAX_PACKET 2048

typedef struct {
    uint32_t dest, mask, policy, next_hop, if_index, type, proto, age, next_hop_as;
    int32_t metric1, metric2, metric3, metric4, metric5;
} route_row;

typedef struct {
    uint32_t index, metric;
    uint8_t automatic_metric, connected;
} interface_state;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t packet_ready = PTHREAD_COND_INITIALIZER;
static int initialized;
static route_row routes[MAX_ROUTES];
static int route_count;
static interface_state interfaces[2] = {{LAN_INDEX, 25, 1, 1}, {TAP_INDEX, 35, 1, 0}};
static uint32_t lan_address, lan_mask, gateway;
static int tap_open, media_up, tun_set, masq_set, came_up;
static uint32_t tap_address, tap_network, tap_mask, dhcp_server;
static uint8_t queued[MAX_PACKET];
static int queued_length;
static intptr_t next_event = 0x1000;

static uint32_t addr(const char *text) { return inet_addr(text); }

/* Read on every call, so a run can hide the adapter while the program is up. */
static int tap_hidden(void) {
    const char *hide = getenv("STUB_NO_TAP");
    return hide != NULL && strcmp(hide, "1") == 0;
}

static const char *quad(uint32_t a, char *out) {
    struct in_addr in = {a};
    strcpy(out, inet_ntoa(in));
    return out;
}

static void log_route(const char *what, const route_row *r) {
    char d[16], m[16], g[16];
    fprintf(stderr, "[winapi-stub] route %s %s mask %s via %s if %u metric %d\n", what, quad(r->dest, d),
            quad(r->mask, m), quad(r->next_hop, g), r->if_index, r->metric1);
}

/* Rows stay sorted by destination and mask; equal rows keep the order they were added in. */
static void insert_route(uint32_t dest, uint32_t mask, uint32_t next_hop, uint32_t if_index, int metric, uint32_t type) {
    route_row r = {dest, mask, 0, next_hop, if_index, type, 3, 0, 0, metric, -1, -1, -1, -1};
    int at = route_count;
    while (at > 0 && (ntohl(routes[at - 1].dest) > ntohl(dest) ||
                      (routes[at - 1].dest == dest && ntohl(routes[at - 1].mask) > ntohl(mask))))
        at--;
    memmove(&routes[at + 1], &routes[at], (route_count - at) * sizeof(route_row));
    routes[at] = r;
    route_count++;
    log_route("add", &r);
}

static void remove_route(int i) {
    log_route("delete", &routes[i]);
    memmove(&routes[i], &routes[i + 1], (route_count - i - 1) * sizeof(route_row));
    route_count--;
}

static int find_route(const route_row *r) {
    for (int i = 0; i < route_count; i++)
        if (routes[i].dest == r->dest && routes[i].mask == r->mask && routes[i].next_hop == r->next_hop &&
            routes[i].if_index == r->if_index)
            return i;
    return -1;
}

static void move_default_route(uint32_t to) {
    char g[16];
    for (int i = 0; i < route_count; i++)
        if (routes[i].dest == 0 && routes[i].if_index == LAN_INDEX) {
            remove_route(i);
            break;
        }
    gateway = to;
    insert_route(0, 0, gateway, LAN_INDEX, 25, 4);
    fprintf(stderr, "[winapi-stub] default gateway is now %s\n", quad(gateway, g));
}

static void on_network_change(int sig) {
    (void)sig;
    const char *next = getenv("STUB_NEXT_GATEWAY");
    pthread_mutex_lock(&lock);
    move_default_route(addr(next ? next : "10.0.2.3"));
    pthread_mutex_unlock(&lock);
}

static void init(void) {
    if (initialized) return;
    initialized = 1;
    gateway = addr("10.0.2.2");
    lan_mask = addr("255.255.255.0");
    lan_address = (gateway & lan_mask) | (addr("0.0.0.15") & ~lan_mask);
    insert_route(0, 0, gateway, LAN_INDEX, 25, 4);
    insert_route(lan_address & lan_mask, lan_mask, lan_address, LAN_INDEX, 25, 3);
    signal(SIGUSR1, on_network_change);
}

static interface_state *find_interface(uint32_t index) {
    for (int i = 0; i < 2; i++)
        if (interfaces[i].index == index && !(index == TAP_INDEX && tap_hidden())) return &interfaces[i];
    return NULL;
}

/* Test hook: what a network change does to the model. */
void stub_set_default_gateway(const char *to) {
    pthread_mutex_lock(&lock);
    init();
    move_default_route(addr(to));
    pthread_mutex_unlock(&lock);
}

/* ---- uxtheme ---- */

int SetWindowThemeAttribute(void *hwnd, int type, uint32_t *options, uint32_t size) {
    fprintf(stderr, "[winapi-stub] SetWindowThemeAttribute type %d flags 0x%x mask 0x%x (%u bytes)\n", type,
            size >= 8 ? options[0] : 0, size >= 8 ? options[1] : 0, size);
    return 0;
}

/* ---- iphlpapi ---- */

int GetIpForwardTable(uint8_t *table, int *size, int order) {
    (void)order;
    pthread_mutex_lock(&lock);
    init();
    int needed = 4 + route_count * (int)sizeof(route_row);
    int result = 0;
    if (table == NULL || *size < needed) {
        *size = needed;
        result = ERROR_INSUFFICIENT_BUFFER;
    } else {
        uint32_t count = route_count;
        memcpy(table, &count, 4);
        memcpy(table + 4, routes, route_count * sizeof(route_row));
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int CreateIpForwardEntry(route_row *row) {
    pthread_mutex_lock(&lock);
    init();
    int result = 0;
    if (find_interface(row->if_index) == NULL)
        result = ERROR_INVALID_PARAMETER;
    else if (find_route(row) >= 0)
        result = ERROR_OBJECT_ALREADY_EXISTS;
    else
        insert_route(row->dest, row->mask, row->next_hop, row->if_index, row->metric1, row->type);
    pthread_mutex_unlock(&lock);
    return result;
}

int DeleteIpForwardEntry(route_row *row) {
    pthread_mutex_lock(&lock);
    init();
    int i = find_route(row);
    if (i >= 0) remove_route(i);
    pthread_mutex_unlock(&lock);
    return i >= 0 ? 0 : ERROR_NOT_FOUND;
}

int GetInterfaceInfo(uint8_t *table, int *size) {
    pthread_mutex_lock(&lock);
    init();
    int count = tap_hidden() ? 1 : 2;
    int needed = 4 + count * 260;
    int result = 0;
    if (table == NULL || *size < needed) {
        *size = needed;
        result = ERROR_INSUFFICIENT_BUFFER;
    } else {
        memset(table, 0, needed);
        memcpy(table, &count, 4);
        const char *guids[2] = {LAN_GUID, TAP_GUID};
        uint32_t indexes[2] = {LAN_INDEX, TAP_INDEX};
        for (int i = 0; i < count; i++) {
            uint8_t *entry = table + 4 + i * 260;
            char name[128];
            snprintf(name, sizeof name, "\\DEVICE\\TCPIP_%s", guids[i]);
            memcpy(entry, &indexes[i], 4);
            for (int c = 0; name[c]; c++) entry[4 + 2 * c] = (uint8_t)name[c];
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int GetBestInterface(uint32_t dest, uint32_t *index) {
    pthread_mutex_lock(&lock);
    init();
    int best = -1;
    for (int i = 0; i < route_count; i++)
        if ((dest & routes[i].mask) == routes[i].dest &&
            (best < 0 || ntohl(routes[i].mask) > ntohl(routes[best].mask)))
            best = i;
    if (best >= 0) *index = routes[best].if_index;
    pthread_mutex_unlock(&lock);
    return best >= 0 ? 0 : ERROR_NOT_FOUND;
}

/* MIB_IPINTERFACE_ROW offsets: Family 0, InterfaceIndex 16, UseAutomaticMetric 44, Metric 148,
   NlMtu 152, Connected 156. */
int GetIpInterfaceEntry(uint8_t *row) {
    pthread_mutex_lock(&lock);
    init();
    uint32_t index;
    memcpy(&index, row + 16, 4);
    interface_state *s = find_interface(index);
    if (s != NULL) {
        uint32_t mtu = 1500;
        row[44] = s->automatic_metric;
        memcpy(row + 148, &s->metric, 4);
        memcpy(row + 152, &mtu, 4);
        row[156] = s->connected;
    }
    pthread_mutex_unlock(&lock);
    return s != NULL ? 0 : ERROR_NOT_FOUND;
}

int SetIpInterfaceEntry(uint8_t *row) {
    pthread_mutex_lock(&lock);
    init();
    uint32_t index;
    memcpy(&index, row + 16, 4);
    interface_state *s = find_interface(index);
    if (s != NULL) {
        s->automatic_metric = row[44];
        memcpy(&s->metric, row + 148, 4);
        fprintf(stderr, "[winapi-stub] interface %u metric %u automatic %u\n", index, s->metric, s->automatic_metric);
    }
    pthread_mutex_unlock(&lock);
    return s != NULL ? 0 : ERROR_NOT_FOUND;
}

int InitializeIpInterfaceEntry(uint8_t *row) {
    memset(row, 0, 168);
    return 0;
}

/* ---- kernel32: the TAP device ---- */

static uint16_t checksum(const uint8_t *data, int length) {
    uint32_t sum = 0;
    for (int i = 0; i + 1 < length; i += 2) sum += (data[i] << 8) | data[i + 1];
    if (length & 1) sum += data[length - 1] << 8;
    while (sum >> 16) sum = (sum & 0xFFFF) + (sum >> 16);
    return (uint16_t)~sum;
}

/* Once the adapter is configured: the lease's routes and one echo request to the gateway. */
static void maybe_come_up(void) {
    char a[16], g[16];
    if (!media_up || !tun_set || !masq_set || came_up) return;
    came_up = 1;
    insert_route(tap_network, tap_mask, tap_address, TAP_INDEX, interfaces[1].metric, 3);
    insert_route(0, 0, dhcp_server, TAP_INDEX, interfaces[1].metric, 4);
    static const char text[] = "cloudconnect";
    uint8_t *p = queued;
    int length = 20 + 8 + (int)sizeof text - 1;
    memset(p, 0, length);
    p[0] = 0x45;
    p[2] = length >> 8;
    p[3] = length & 0xFF;
    p[8] = 64;
    p[9] = 1;
    memcpy(p + 12, &tap_address, 4);
    memcpy(p + 16, &dhcp_server, 4);
    uint16_t sum = checksum(p, 20);
    p[10] = sum >> 8;
    p[11] = sum & 0xFF;
    p[20] = 8;
    p[25] = 1;
    p[27] = 1;
    memcpy(p + 28, text, sizeof text - 1);
    sum = checksum(p + 20, length - 20);
    p[22] = sum >> 8;
    p[23] = sum & 0xFF;
    queued_length = length;
    pthread_cond_broadcast(&packet_ready);
    fprintf(stderr, "[winapi-stub] tap up: %s, queued ICMP echo request to %s\n", quad(tap_address, a), quad(dhcp_server, g));
}

static void go_down(void) {
    media_up = tun_set = masq_set = came_up = 0;
    interfaces[1].connected = 0;
    for (int i = route_count - 1; i >= 0; i--)
        if (routes[i].if_index == TAP_INDEX) remove_route(i);
}

intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t creation,
                     uint32_t flags, void *templ) {
    char path[256];
    int i = 0;
    for (; name[i] && i < 255; i++) path[i] = (char)name[i];
    path[i] = 0;
    pthread_mutex_lock(&lock);
    init();
    intptr_t handle = INVALID_HANDLE;
    if (!tap_hidden() && !tap_open && strcmp(path, "\\\\.\\Global\\" TAP_GUID ".tap") == 0) {
        tap_open = 1;
        handle = TAP_HANDLE;
    }
    fprintf(stderr, "[winapi-stub] CreateFile %s: %s\n", path, handle == TAP_HANDLE ? "opened" : "not found");
    pthread_mutex_unlock(&lock);
    return handle;
}

int DeviceIoControl(intptr_t device, uint32_t code, uint8_t *in, int in_size, uint8_t *out, int out_size,
                    int *returned, void *overlapped) {
    char a[16], b[16], c[16];
    uint32_t w[4] = {0};
    pthread_mutex_lock(&lock);
    int ok = device == TAP_HANDLE && tap_open;
    if (ok) memcpy(w, in, in_size < 16 ? in_size : 16);
    if (!ok) {
    } else if (code == 0x220018 && in_size >= 4) {
        fprintf(stderr, "[winapi-stub] tap media status %s\n", w[0] ? "connected" : "disconnected");
        if (w[0]) media_up = interfaces[1].connected = 1; else go_down();
    } else if (code == 0x220028 && in_size >= 12) {
        tap_address = w[0];
        tap_network = w[1];
        tap_mask = w[2];
        tun_set = 1;
        fprintf(stderr, "[winapi-stub] tap TUN %s network %s mask %s\n", quad(w[0], a), quad(w[1], b), quad(w[2], c));
    } else if (code == 0x22001C && in_size >= 16) {
        dhcp_server = w[2];
        masq_set = 1;
        fprintf(stderr, "[winapi-stub] tap DHCP masq %s mask %s server %s lease %u\n", quad(w[0], a), quad(w[1], b), quad(w[2], c), w[3]);
    } else if (code == 0x220024 && in_size >= 2) {
        fprintf(stderr, "[winapi-stub] tap DHCP option %u (%d bytes)", in[0], in[1]);
        for (int i = 0; in[0] == 6 && i + 4 <= in[1] && 2 + i + 4 <= in_size; i += 4) {
            uint32_t dns;
            memcpy(&dns, in + 2 + i, 4);
            fprintf(stderr, " dns %s", quad(dns, a));
        }
        fprintf(stderr, "\n");
    } else {
        ok = 0;
    }
    if (ok) maybe_come_up();
    if (returned) *returned = 0;
    pthread_mutex_unlock(&lock);
    return ok;
}

int ReadFile(intptr_t file, uint8_t *buffer, int size, int *read, void *overlapped) {
    pthread_mutex_lock(&lock);
    while (file == TAP_HANDLE && tap_open && queued_length == 0) pthread_cond_wait(&packet_ready, &lock);
    int ok = file == TAP_HANDLE && tap_open && queued_length <= size;
    if (ok) {
        memcpy(buffer, queued, queued_length);
        *read = queued_length;
        queued_length = 0;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int WriteFile(intptr_t file, const uint8_t *buffer, int size, int *written, void *overlapped) {
    char s[16], d[16];
    pthread_mutex_lock(&lock);
    int ok = file == TAP_HANDLE && tap_open;
    if (ok) {
        uint32_t src = 0, dst = 0;
        if (size >= 20) {
            memcpy(&src, buffer + 12, 4);
            memcpy(&dst, buffer + 16, 4);
        }
        if (size >= 28 && buffer[9] == 1)
            fprintf(stderr, "[winapi-stub] tap packet in: ICMP %s %s -> %s (%d bytes)\n",
                    buffer[20] == 0 ? "echo reply" : buffer[20] == 8 ? "echo request" : "other", quad(src, s), quad(dst, d), size);
        else
            fprintf(stderr, "[winapi-stub] tap packet in: %s -> %s (%d bytes)\n", quad(src, s), quad(dst, d), size);
        *written = size;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

intptr_t CreateEventW(void *security, int manual, int initial, const uint16_t *name) {
    pthread_mutex_lock(&lock);
    intptr_t handle = next_event++;
    pthread_mutex_unlock(&lock);
    return handle;
}

int CloseHandle(intptr_t handle) {
    pthread_mutex_lock(&lock);
    if (handle == TAP_HANDLE && tap_open) {
        tap_open = 0;
        queued_length = 0;
        go_down();
        fprintf(stderr, "[winapi-stub] tap closed\n");
        pthread_cond_broadcast(&packet_ready);
    }
    pthread_mutex_unlock(&lock);
    return 1;
}
