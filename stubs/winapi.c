/* Stand-in for the Windows DLLs the program imports (dwmapi, user32, kernel32, winmm, powrprof,
 * psapi, shell32, msi, advapi32, ntdll, Magnification, gdi32) when it runs under Mono on Linux. The
 * <dllmap> entries of the program's .exe.config send every one of those DLL names here.
 * Memory and processor-time readings come from Linux's /proc. Devices every Windows machine has
 * act as present, with their state kept here: one display (named as Mono's Screen names it) with
 * its gamma ramp, colour effect and display modes, global hotkeys, and the system timer. Every
 * other function answers as Windows does when the feature is absent (FALSE, 0, NULL or an error
 * code) and touches nothing.
 * Build: gcc -shared -fPIC -O2 -o libwinapi.so winapi.c */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dirent.h>
#include <unistd.h>

typedef int BOOL; typedef uint32_t UINT; typedef uint64_t U64; typedef void *HANDLE;
#define E_NOTIMPL ((int)0x80004001)
#define ERROR_NOT_SUPPORTED 50
#define TIMERR_NOCANDO 97
#define DISP_CHANGE_BADMODE (-2)
#define CDS_TEST 2

/* The one display: its name, device context, gamma ramp (3 x 256 levels) and colour effect. */
static const char DISPLAY_NAME[] = "Display 0";
static uint16_t gamma_ramp[3 * 256]; static int gamma_set, open_dcs, mag_ready;
static float color_effect[25] = { 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1 };
#define DISPLAY_DC ((HANDLE)gamma_ramp)
/* Whether a UTF-16 name (NULL meaning the primary display when null_ok) names the display. */
static int is_display(const uint16_t *name, int null_ok) {
    size_t i = 0;
    if (!name) return null_ok;
    for (; DISPLAY_NAME[i]; i++) if (name[i] != (uint16_t)DISPLAY_NAME[i]) return 0;
    return name[i] == 0;
}

/* Value of "key" in a /proc file of "key: value" lines, times scale (kB -> bytes); 0 if absent. */
static U64 proc_value(const char *file, const char *key, U64 scale) {
    char line[256]; U64 v = 0; size_t n = strlen(key); FILE *f = fopen(file, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) if (!strncmp(line, key, n) && line[n] == ':') { v = strtoull(line + n + 1, NULL, 10) * scale; break; }
    fclose(f); return v;
}
#define MEM(key) proc_value("/proc/meminfo", key, 1024)

/* dwmapi */
int DwmSetWindowAttribute(HANDLE w, int attribute, const void *value, int size) { return (int)0x80263001; /* DWM_E_COMPOSITIONDISABLED */ }

/* user32 */
intptr_t SendMessage(HANDLE w, UINT msg, intptr_t wp, intptr_t lp) { return 0; }
UINT GetDpiForWindow(HANDLE w) { return 96; }
BOOL SetLayeredWindowAttributes(HANDLE w, UINT key, uint8_t alpha, UINT flags) { return 0; }
HANDLE GetAncestor(HANDLE w, UINT flags) { return NULL; }
int GetWindowLong(HANDLE w, int index) { return 0; }
int SetWindowLong(HANDLE w, int index, int value) { return 0; }
/* The display's modes (width, height, refresh rate, at 32 bits per pixel); the first is current at start. */
typedef struct { uint16_t name[32]; int16_t spec, driver, size, extra; UINT fields; int x, y; UINT orientation, fixed; int16_t color, duplex, yres, tt, collate; uint16_t form[32]; int16_t pixels; UINT bits, width, height, flags, frequency; } DEVMODEW;
static const UINT modes[][3] = { { 1280, 1024, 60 }, { 1280, 1024, 75 }, { 1024, 768, 60 } };
static int current_mode;
#define MODE_COUNT (int)(sizeof modes / sizeof modes[0])
BOOL EnumDisplaySettings(const uint16_t *device, int mode, DEVMODEW *m) {
    if (!is_display(device, 1) || mode < -1 || mode >= MODE_COUNT) return 0;
    const UINT *chosen = modes[mode == -1 ? current_mode : mode];
    m->fields = 0x5C0000; /* DM_BITSPERPEL | DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY */
    m->orientation = 0; m->flags = 0; m->bits = 32; m->width = chosen[0]; m->height = chosen[1]; m->frequency = chosen[2];
    return 1;
}
int ChangeDisplaySettingsEx(const uint16_t *device, DEVMODEW *m, HANDLE w, UINT flags, void *param) {
    if (!is_display(device, 1)) return DISP_CHANGE_BADMODE;
    for (int i = 0; i < MODE_COUNT; i++)
        if (m->bits == 32 && m->width == modes[i][0] && m->height == modes[i][1] && m->frequency == modes[i][2]) {
            if (!(flags & CDS_TEST)) current_mode = i;
            return 0; /* DISP_CHANGE_SUCCESSFUL */
        }
    return DISP_CHANGE_BADMODE;
}
HANDLE GetForegroundWindow(void) { return NULL; }
BOOL SetForegroundWindow(HANDLE w) { return 0; }
BOOL SetWindowPos(HANDLE w, HANDLE after, int x, int y, int cx, int cy, UINT flags) { return 0; }
/* Registered hotkeys; a key with the same modifiers (MOD_NOREPEAT aside) can be held by one only. */
static struct { HANDLE w; int id; UINT modifiers, key; } hotkeys[64]; static int hotkey_count;
BOOL RegisterHotKey(HANDLE w, int id, UINT modifiers, UINT key) {
    modifiers &= ~0x4000u;
    for (int i = 0; i < hotkey_count; i++) if (hotkeys[i].modifiers == modifiers && hotkeys[i].key == key) return 0;
    if (hotkey_count == 64) return 0;
    hotkeys[hotkey_count].w = w; hotkeys[hotkey_count].id = id; hotkeys[hotkey_count].modifiers = modifiers; hotkeys[hotkey_count++].key = key;
    return 1;
}
BOOL UnregisterHotKey(HANDLE w, int id) {
    for (int i = 0; i < hotkey_count; i++) if (hotkeys[i].w == w && hotkeys[i].id == id) { hotkeys[i] = hotkeys[--hotkey_count]; return 1; }
    return 0;
}
BOOL ReleaseCapture(void) { return 0; }
BOOL GetWindowRect(HANDLE w, void *rect) { return 0; }
BOOL GetClientRect(HANDLE w, void *rect) { return 0; }
BOOL ClientToScreen(HANDLE w, void *point) { return 0; }
BOOL ClipCursor(const void *rect) { return 0; }
HANDLE GetDC(HANDLE w) { return NULL; }
int ReleaseDC(HANDLE w, HANDLE dc) { return 0; }
BOOL UpdateLayeredWindow(HANDLE w, HANDLE screen, void *pos, void *size, HANDLE src, void *srcPos, int key, void *blend, int flags) { return 0; }

/* kernel32: readings of this machine */
BOOL GetSystemTimes(U64 *idle, U64 *kernel, U64 *user) {
    /* /proc/stat "cpu" ticks -> 100 ns units; Windows counts idle inside kernel time. */
    U64 t[8] = {0}; U64 hz = (U64)sysconf(_SC_CLK_TCK); FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int n = fscanf(f, "cpu %lu %lu %lu %lu %lu %lu %lu %lu", &t[0], &t[1], &t[2], &t[3], &t[4], &t[5], &t[6], &t[7]);
    fclose(f); if (n < 4) return 0;
    U64 k = 10000000 / hz;
    if (idle) *idle = (t[3] + t[4]) * k;
    if (kernel) *kernel = (t[2] + t[3] + t[4] + t[5] + t[6] + t[7]) * k;
    if (user) *user = (t[0] + t[1]) * k;
    return 1;
}
typedef struct { UINT dwLength, dwMemoryLoad; U64 TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual; } MEMORYSTATUSEX;
BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *s) {
    U64 total = MEM("MemTotal"), avail = MEM("MemAvailable");
    if (!total) return 0;
    s->dwMemoryLoad = (UINT)(100 * (total - avail) / total);
    s->TotalPhys = total; s->AvailPhys = avail;
    s->TotalPageFile = total + MEM("SwapTotal"); s->AvailPageFile = avail + MEM("SwapFree");
    s->TotalVirtual = 0x7FFFFFFE0000ULL; s->AvailVirtual = s->TotalVirtual - proc_value("/proc/self/status", "VmSize", 1024);
    s->AvailExtendedVirtual = 0;
    return 1;
}
BOOL GetFirmwareType(UINT *type) { *type = access("/sys/firmware/efi", F_OK) == 0 ? 2 : 1; return 1; }

/* kernel32: absent features */
BOOL SetProcessWorkingSetSize(HANDLE process, size_t minimum, size_t maximum) { return 0; }
BOOL CloseHandle(HANDLE handle) { return 0; }
HANDLE LocalFree(HANDLE memory) { free(memory); return NULL; }
HANDLE LoadLibraryEx(const uint16_t *file, HANDLE reserved, UINT flags) { return NULL; }
HANDLE GetProcAddress(HANDLE module, const char *name) { return NULL; }
BOOL FreeLibrary(HANDLE module) { return 0; }
HANDLE CreateFile(const uint16_t *name, UINT access, UINT share, void *security, UINT disposition, UINT flags, HANDLE templ) { return (HANDLE)-1; }
UINT GetFinalPathNameByHandle(HANDLE file, uint16_t *path, UINT length, UINT flags) { return 0; }
BOOL GetFileInformationByHandle(HANDLE file, void *info) { return 0; }
BOOL SetFileInformationByHandle(HANDLE file, int infoClass, void *info, UINT size) { return 0; }
HANDLE CreateWaitableTimerEx(void *security, const uint16_t *name, UINT flags, UINT access) { return NULL; }
BOOL SetWaitableTimer(HANDLE timer, const int64_t *due, int period, void *completion, void *arg, BOOL resume) { return 0; }
BOOL GetNamedPipeServerProcessId(HANDLE pipe, UINT *id) { return 0; }
BOOL GetNamedPipeClientProcessId(HANDLE pipe, UINT *id) { return 0; }
HANDLE OpenProcess(UINT access, BOOL inherit, UINT id) { return NULL; }
BOOL QueryFullProcessImageName(HANDLE process, UINT flags, uint16_t *name, int *size) { return 0; }

/* advapi32 */
BOOL OpenProcessToken(HANDLE process, UINT access, HANDLE *token) { *token = NULL; return 0; }
BOOL LookupPrivilegeValue(const uint16_t *system, const uint16_t *name, int64_t *luid) { return 0; }
BOOL AdjustTokenPrivileges(HANDLE token, BOOL disableAll, void *state, UINT length, void *previous, UINT *returnLength) { return 0; }

/* ntdll */
int NtSetSystemInformation(int infoClass, void *info, UINT length) { return (int)0xC0000002; /* STATUS_NOT_IMPLEMENTED */ }

/* winmm */
/* The system timer: periods of 1 ms to 1,000,000 ms. */
UINT timeGetDevCaps(UINT *caps, UINT size) { if (!caps || size < 8) return TIMERR_NOCANDO; caps[0] = 1; caps[1] = 1000000; return 0; }
UINT timeBeginPeriod(UINT period) { return period >= 1 && period <= 1000000 ? 0 : TIMERR_NOCANDO; }
UINT timeEndPeriod(UINT period) { return period >= 1 && period <= 1000000 ? 0 : TIMERR_NOCANDO; }

/* powrprof */
UINT PowerGetActiveScheme(HANDLE root, void **policy) { *policy = NULL; return ERROR_NOT_SUPPORTED; }
UINT PowerSetActiveScheme(HANDLE root, const void *scheme) { return ERROR_NOT_SUPPORTED; }
UINT PowerReadFriendlyName(HANDLE root, const void *scheme, const void *subgroup, const void *setting, uint8_t *buffer, UINT *size) { *size = 0; return ERROR_NOT_SUPPORTED; }
UINT PowerReadACValueIndex(HANDLE root, const void *scheme, const void *subgroup, const void *setting, UINT *value) { *value = 0; return ERROR_NOT_SUPPORTED; }
UINT PowerWriteACValueIndex(HANDLE root, const void *scheme, const void *subgroup, const void *setting, UINT value) { return ERROR_NOT_SUPPORTED; }
UINT PowerReadACDefaultIndex(HANDLE root, const void *scheme, const void *subgroup, const void *setting, UINT *value) { *value = 0; return ERROR_NOT_SUPPORTED; }

/* psapi: a reading of this machine, counted in pages as Windows does */
typedef struct { UINT cb; size_t CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable, SystemCache, KernelTotal, KernelPaged, KernelNonpaged, PageSize; UINT HandleCount, ProcessCount, ThreadCount; } PERFORMANCE_INFORMATION;
BOOL GetPerformanceInfo(PERFORMANCE_INFORMATION *p, UINT cb) {
    size_t page = (size_t)sysconf(_SC_PAGESIZE); unsigned handles = 0, running = 0, threads = 0; struct dirent *e; DIR *d; FILE *f;
    if (cb < sizeof *p || !(p->PhysicalTotal = MEM("MemTotal") / page)) return 0;
    p->PhysicalAvailable = MEM("MemAvailable") / page; p->SystemCache = MEM("Cached") / page;
    p->CommitTotal = p->CommitPeak = MEM("Committed_AS") / page; p->CommitLimit = MEM("CommitLimit") / page;
    p->KernelTotal = MEM("Slab") / page; p->KernelPaged = MEM("SReclaimable") / page; p->KernelNonpaged = MEM("SUnreclaim") / page;
    p->PageSize = page; p->ProcessCount = 0;
    if ((d = opendir("/proc"))) { while ((e = readdir(d))) if (e->d_name[0] >= '1' && e->d_name[0] <= '9') p->ProcessCount++; closedir(d); }
    if ((f = fopen("/proc/sys/fs/file-nr", "r"))) { if (fscanf(f, "%u", &handles) != 1) handles = 0; fclose(f); }
    if ((f = fopen("/proc/loadavg", "r"))) { if (fscanf(f, "%*s %*s %*s %u/%u", &running, &threads) != 2) threads = 0; fclose(f); }
    p->HandleCount = handles; p->ThreadCount = threads;
    return 1;
}

/* shell32 */
int SHQueryRecycleBin(const uint16_t *root, void *info) { return E_NOTIMPL; }
int SHEmptyRecycleBin(HANDLE owner, const uint16_t *root, UINT flags) { return E_NOTIMPL; }

/* msi */
int MsiQueryProductState(const uint16_t *product) { return -1; /* INSTALLSTATE_UNKNOWN */ }

/* gdi32 */
HANDLE CreateDC(const uint16_t *driver, const uint16_t *device, const uint16_t *output, void *mode) { if (!is_display(driver, 0)) return NULL; open_dcs++; return DISPLAY_DC; }
BOOL DeleteDC(HANDLE dc) { if (dc != DISPLAY_DC || !open_dcs) return 0; open_dcs--; return 1; }
HANDLE CreateCompatibleDC(HANDLE dc) { return NULL; }
HANDLE SelectObject(HANDLE dc, HANDLE object) { return NULL; }
BOOL DeleteObject(HANDLE object) { return 0; }
BOOL GetDeviceGammaRamp(HANDLE dc, uint16_t *ramp) {
    if (dc != DISPLAY_DC || !open_dcs) return 0;
    for (int i = 0; i < 3 * 256; i++) ramp[i] = gamma_set ? gamma_ramp[i] : (uint16_t)(i % 256 * 257); /* identity until one is set */
    return 1;
}
BOOL SetDeviceGammaRamp(HANDLE dc, const uint16_t *ramp) { if (dc != DISPLAY_DC || !open_dcs) return 0; memcpy(gamma_ramp, ramp, sizeof gamma_ramp); gamma_set = 1; return 1; }

/* Magnification */
BOOL MagInitialize(void) { mag_ready = 1; return 1; }
BOOL MagUninitialize(void) { mag_ready = 0; return 1; }
BOOL MagGetFullscreenColorEffect(float *effect) { if (!mag_ready) return 0; memcpy(effect, color_effect, sizeof color_effect); return 1; }
BOOL MagSetFullscreenColorEffect(const float *effect) { if (!mag_ready) return 0; memcpy(color_effect, effect, sizeof color_effect); return 1; }
