/*
 * Stand-in for the Windows DLLs that the Dock Utility imports (advapi32, user32, cfgmgr32, kernel32,
 * wtsapi32, userenv, wlanapi): built as libadvapi32.so, the other names linked to it so that they
 * share one state. It serves only the functions the code calls:
 * - the service status and control handler; while a handler and a device notification are
 *   registered, a thread watches the device table (DOCK_DEVICE_TABLE, see ../devices.txt) and calls
 *   the handler with a device event for each device whose present-and-enabled state changed;
 * - the device tree (CM_Locate_DevNodeA, CM_Get_DevNode_PropertyW) from the device table;
 * - a user session while DISPLAY is set; CreateProcessAsUserW starts the command line's program
 *   with mono in the caller's environment, named after the program as on Windows;
 * - WLAN calls, which succeed and do nothing.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

typedef uint16_t wchar16;
typedef int (*handler_ex)(uint32_t control, uint32_t event_type, void *event_data, void *context);

enum { INSTANCE_ID, PARENT, WMI_CLASS, DEVICE_ID, NAME, BURNT_IN_MAC, ADAPTER_TYPE_ID, PHYSICAL_ADAPTER, PRESENT, ENABLED, CONNECTED, FIELDS };
enum { MAX_DEVICES = 64, FIELD_LEN = 200 };
enum { CR_SUCCESS = 0x00, CR_NO_SUCH_DEVNODE = 0x0D, CR_BUFFER_SMALL = 0x1A, CR_NO_SUCH_VALUE = 0x25 };
enum { SERVICE_CONTROL_DEVICEEVENT = 0x0B, DBT_DEVICEARRIVAL = 0x8000, DBT_DEVICEREMOVECOMPLETE = 0x8004, DBT_DEVTYP_DEVICEINTERFACE = 5 };

struct device { char field[FIELDS][FIELD_LEN]; };

struct dev_broadcast_deviceinterface {
    uint32_t dbcc_size, dbcc_devicetype, dbcc_reserved;
    uint8_t dbcc_classguid[16];
    wchar16 dbcc_name[256];
};

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; uint32_t pid; } devpropkey;

typedef struct { void *process, *thread; uint32_t process_id, thread_id; } process_information;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static handler_ex handler;
static void *handler_context;
static pthread_t watcher;
static volatile int watching;
/* DEVINST n is the device whose instance ID is devnodes[n - 1] */
static char devnodes[MAX_DEVICES][FIELD_LEN];
static int devnode_count;

static int read_table(struct device *devices)
{
    const char *name = getenv("DOCK_DEVICE_TABLE");
    FILE *file = name ? fopen(name, "r") : NULL;
    char line[FIELDS * FIELD_LEN];
    int count = 0;
    if (!file)
        return 0;
    while (count < MAX_DEVICES && fgets(line, sizeof line, file)) {
        char *field = line;
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == 0 || line[0] == '#')
            continue;
        memset(&devices[count], 0, sizeof devices[count]);
        for (int i = 0; i < FIELDS && field; i++) {
            char *bar = strchr(field, '|');
            if (bar)
                *bar = 0;
            snprintf(devices[count].field[i], FIELD_LEN, "%s", field);
            field = bar ? bar + 1 : NULL;
        }
        count++;
    }
    fclose(file);
    return count;
}

static struct device *find_device(struct device *devices, int count, const char *instance_id)
{
    for (int i = 0; i < count; i++)
        if (strcasecmp(devices[i].field[INSTANCE_ID], instance_id) == 0)
            return &devices[i];
    return NULL;
}

static int is_up(const struct device *device)
{
    return device && strcmp(device->field[PRESENT], "1") == 0 && strcmp(device->field[ENABLED], "1") == 0;
}

/* Sends the device event with the device's interface path, \\?\USB#VID_0BDA&PID_8153#serial#{guid} */
static void send_device_event(const char *instance_id, uint32_t event_type)
{
    struct dev_broadcast_deviceinterface broadcast = { sizeof broadcast, DBT_DEVTYP_DEVICEINTERFACE };
    char path[300];
    snprintf(path, sizeof path, "\\\\?\\%s#{cac88484-7515-4c03-82e6-71a87abac361}", instance_id);
    for (int i = 0; path[i] && i < 255; i++)
        broadcast.dbcc_name[i] = (i > 3 && path[i] == '\\') ? '#' : (unsigned char)path[i];
    if (handler)
        handler(SERVICE_CONTROL_DEVICEEVENT, event_type, &broadcast, handler_context);
}

static void *watch_devices(void *unused)
{
    static struct device before[MAX_DEVICES], now[MAX_DEVICES];
    int before_count = read_table(before);
    while (watching) {
        usleep(100000);
        int now_count = read_table(now);
        for (int i = 0; i < now_count; i++) {
            int was_up = is_up(find_device(before, before_count, now[i].field[INSTANCE_ID]));
            if (was_up != is_up(&now[i]))
                send_device_event(now[i].field[INSTANCE_ID], was_up ? DBT_DEVICEREMOVECOMPLETE : DBT_DEVICEARRIVAL);
        }
        for (int i = 0; i < before_count; i++)
            if (is_up(&before[i]) && !find_device(now, now_count, before[i].field[INSTANCE_ID]))
                send_device_event(before[i].field[INSTANCE_ID], DBT_DEVICEREMOVECOMPLETE);
        memcpy(before, now, sizeof now);
        before_count = now_count;
    }
    return unused;
}

/* advapi32: service status and control handler */

int SetServiceStatus(void *service, void *status)
{
    return 1;
}

void *RegisterServiceCtrlHandlerExW(const wchar16 *service_name, handler_ex new_handler, void *context)
{
    handler = new_handler;
    handler_context = context;
    return (void *)1;
}

/* user32: device notifications */

void *RegisterDeviceNotificationW(void *recipient, void *filter, uint32_t flags)
{
    pthread_mutex_lock(&lock);
    if (!watching) {
        watching = 1;
        pthread_create(&watcher, NULL, watch_devices, NULL);
    }
    pthread_mutex_unlock(&lock);
    return (void *)1;
}

int UnregisterDeviceNotification(void *notification)
{
    pthread_mutex_lock(&lock);
    if (watching) {
        watching = 0;
        pthread_join(watcher, NULL);
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

/* cfgmgr32: the device tree */

uint32_t CM_Locate_DevNodeA(uint32_t *devinst, const char *device_id, uint32_t flags)
{
    static struct device devices[MAX_DEVICES];
    uint32_t result = CR_NO_SUCH_DEVNODE;
    pthread_mutex_lock(&lock);
    struct device *device = device_id ? find_device(devices, read_table(devices), device_id) : NULL;
    if (device && strcmp(device->field[PRESENT], "1") == 0) {
        int n = 0;
        while (n < devnode_count && strcasecmp(devnodes[n], device_id) != 0)
            n++;
        if (n == devnode_count && devnode_count < MAX_DEVICES)
            snprintf(devnodes[devnode_count++], FIELD_LEN, "%s", device->field[INSTANCE_ID]);
        *devinst = n + 1;
        result = CR_SUCCESS;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* DEVPKEY_Device_InstanceId and DEVPKEY_Device_Parent, as strings */
uint32_t CM_Get_DevNode_PropertyW(uint32_t devinst, const devpropkey *key, uint32_t *type, uint8_t *buffer, uint32_t *size, uint32_t flags)
{
    static struct device devices[MAX_DEVICES];
    const char *value = NULL;
    uint32_t result = CR_NO_SUCH_VALUE;
    pthread_mutex_lock(&lock);
    if (devinst < 1 || devinst > (uint32_t)devnode_count) {
        result = CR_NO_SUCH_DEVNODE;
    } else if (key->data1 == 0x78c34fc8 && key->pid == 256) {
        value = devnodes[devinst - 1];
    } else if (key->data1 == 0x4340a6c5 && key->pid == 8) {
        struct device *device = find_device(devices, read_table(devices), devnodes[devinst - 1]);
        value = (device && device->field[PARENT][0]) ? device->field[PARENT] : NULL;
    }
    if (value) {
        uint32_t needed = (strlen(value) + 1) * sizeof(wchar16);
        *type = 0x12; /* DEVPROP_TYPE_STRING */
        result = (*size < needed) ? CR_BUFFER_SMALL : CR_SUCCESS;
        for (uint32_t i = 0; result == CR_SUCCESS && i <= strlen(value); i++)
            ((wchar16 *)buffer)[i] = (unsigned char)value[i];
        *size = needed;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* kernel32, wtsapi32, userenv: the user session */

uint32_t WTSGetActiveConsoleSessionId(void)
{
    return getenv("DISPLAY") ? 1 : 0xFFFFFFFF;
}

int WTSQueryUserToken(uint32_t session_id, void **token)
{
    *token = (void *)1;
    return getenv("DISPLAY") && session_id != 0xFFFFFFFF;
}

int CreateEnvironmentBlock(void **environment, void *token, int inherit)
{
    *environment = (void *)1;
    return 1;
}

int DestroyEnvironmentBlock(void *environment)
{
    return 1;
}

int CloseHandle(void *handle)
{
    return 1;
}

/* On Windows a process is named after its program, under Mono after the runtime's executable: the
 * program runs under a link to mono that bears the program's name, where one can be made. */
static void runtime_named_after(const char *program, char *runtime, size_t size)
{
    const char *name = strrchr(program, '/') ? strrchr(program, '/') + 1 : program;
    char mono[1024];
    if (!realpath("/proc/self/exe", mono))
        snprintf(mono, sizeof mono, "mono");
    mkdir("/tmp/win32-stub", 0755);
    snprintf(runtime, size, "/tmp/win32-stub/%s", name);
    if (link(mono, runtime) != 0 && errno != EEXIST)
        snprintf(runtime, size, "%s", mono);
}

/* advapi32: starts the command line's program ("path" or path up to the first space) with mono,
 * detached from the caller, and returns once it runs mono */
int CreateProcessAsUserW(void *token, const wchar16 *application, const wchar16 *command_line, void *process_attributes,
    void *thread_attributes, int inherit_handles, uint32_t flags, void *environment, const wchar16 *directory,
    void *startup_info, process_information *information)
{
    char program[1024], runtime[1100];
    int length = 0, quoted = command_line[0] == '"', status_pipe[2];
    pid_t child, pid = 0;
    for (const wchar16 *c = command_line + quoted; *c && (quoted ? *c != '"' : *c != ' ') && length < 1023; c++)
        program[length++] = (char)*c;
    program[length] = 0;
    runtime_named_after(program, runtime, sizeof runtime);
    if (pipe2(status_pipe, O_CLOEXEC) != 0)
        return 0;
    child = fork();
    if (child == 0) {
        pid = fork();
        if (pid == 0) {
            setsid();
            for (int fd = 3; fd < 1024; fd++)
                if (fd != status_pipe[1])
                    close(fd);
            execlp(runtime, runtime, program, (char *)NULL);
            _exit(127);
        }
        write(status_pipe[1], &pid, sizeof pid);
        _exit(0);
    }
    close(status_pipe[1]);
    waitpid(child, NULL, 0);
    /* the pipe closes when the program is exec'd */
    int started = read(status_pipe[0], &pid, sizeof pid) == sizeof pid && pid > 0 && read(status_pipe[0], program, 1) == 0;
    close(status_pipe[0]);
    if (started) {
        information->process = information->thread = (void *)(intptr_t)pid;
        information->process_id = information->thread_id = pid;
    }
    return started;
}

/* wlanapi */

uint32_t WlanOpenHandle(uint32_t client_version, void *reserved, uint32_t *negotiated_version, void **client)
{
    *negotiated_version = client_version;
    *client = (void *)1;
    return 0;
}

uint32_t WlanCloseHandle(void *client, void *reserved)
{
    return 0;
}

uint32_t WlanRegisterNotification(void *client, uint32_t source, int ignore_duplicate, void *callback, void *context,
    void *reserved, uint32_t *previous_source)
{
    *previous_source = 0;
    return 0;
}

uint32_t WlanSetInterface(void *client, const void *interface_guid, uint32_t opcode, uint32_t size, const void *data, void *reserved)
{
    return 0;
}
