/*
 * Stand-in for the closed native engine `wm_engine` (the library that drives the serial box).
 * It is NOT the engine: it exists so the program's own interop layer can be built and tested on
 * machines without the real library. It exports exactly the entry points the program declares
 * (EngineApi, EngineApiLease, EngineApiRepack, ArchiveCrypto), keeps the pushed scheme, macros,
 * gamepad settings, input passthrough and a serial connection in memory, and reports what it does
 * through the registered event and log callbacks.
 *
 * Serial ports: only the names listed in the environment variable WM_STANDIN_PORTS
 * (comma-separated) exist; nothing is opened for real.
 *
 * Licence: this stand-in never grants one. Lease, v2 ticket and seal calls are refused, run
 * permission stays off, and starting a run returns WM_ERR_AUTH (-9), as the real engine does
 * without a licence.
 *
 * Built by the test project as `wm_engine.dll` (a shared object) next to the tests.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define OK 0
#define ERR_SERIAL_OPEN -3
#define ERR_NO_SCHEME -5
#define ERR_BAD_PARAM -6
#define ERR_NOT_RUNNING -8
#define ERR_AUTH -9
#define ERR_INTEGRITY -11
#define ERR_AUTH_NOT_IMPL -12

#define EVT_SERIAL_CONNECTED 3
#define EVT_SERIAL_DISCONNECTED 4
#define EVT_DEVICE_INFO 5
#define EVT_ERROR 8

#define OP_LEASE_BEGIN 1545480823u
#define OP_LEASE_FEED 2637476102u
#define OP_LEASE_OK 1106297832u
#define OP_SEAL_OK 2953178371u
#define OP_SEAL_ACTIVATE 3472046915u

#define MAX_ITEMS 512

#pragma pack(push, 1)
typedef struct {
    int32_t index, type;
    float x, y, w, h;
    int32_t shape;
    int32_t keyVk, keyVk2, triggerMode, param1, param2;
    float sensitivity, option1, option2;
    int32_t enabled;
    int32_t mode;
    int32_t wheelMode, wheelSteps;
    float wheelSpeed, wheelJitter;
    int32_t wheelJitterMs;
    float wheelJitterRange, wheelCurve, wheelArc, wheelSmooth;
    float wheelRebound, wheelReboundSpeed, wheelReboundRange;
    int32_t wheelReboundCount;
    float wheelStartRange, wheelAngleOffset, wheelTargetRange;
    int32_t wheelPointMode;
    float wheelRadius, wheelBoostRadius;
    float wheelPoints[32];
    int32_t touchRandomMode;
    float touchRandomRadius;
    int32_t touchRandomDelay;
    int32_t wheelBoostEnable, wheelBoostMode;
    uint8_t name[64];
} WmComponent;

typedef struct {
    int32_t op, flag, durMs;
    float x, y, x2, y2, strength, radius;
    int32_t holdStartMs, holdEndMs;
} WmMacroAct;

typedef struct {
    int32_t running, serialConnected, deviceOnline, mode;
    int32_t activeContacts, deviceContacts;
    uint32_t engineHz, sendHz;
    uint64_t framesSent, framesDropped;
    uint32_t serialErrors, latencyUs, uptimeMs;
    uint32_t deviceActualHz, deviceDropped;
    int32_t lastError;
    uint32_t seg[10];
    int32_t reserved[7];
} WmStats;

typedef struct {
    int32_t id, tip;
    float x, y;
} WmDebugContact;

typedef struct {
    WmComponent *items;
    int32_t count, capacity;
    float refWidth, refHeight;
    int32_t rotation;
    int32_t swapXY, invertX, invertY;
    int32_t sendHz;
    int32_t mouseMode;
    float globalMouseScale;
    int32_t pointerToggleVk;
    int32_t hotkeyToggleVk;
    int32_t overlayEnabled;
    int32_t maxContacts;
    int32_t ledEnable;
    int32_t reserved[6];
} WmScheme;

typedef struct {
    int32_t connected, online, board, protoMajor, protoMinor;
    uint32_t fwBuild;
    int32_t maxContacts, maxHz, caps;
    uint32_t vid, pid;
    char port[32];
    char maker[64];
    char product[64];
    char fwName[32];
} WmDeviceInfo;
#pragma pack(pop)

typedef struct {
    void *buf;
    int32_t n;
    const char *s1;
} WmEntryIn;

typedef struct {
    int32_t v;
} WmEntryOut;

typedef void (*WmEventCallback)(int evt, int a, int b, void *user);
typedef void (*WmLogCallback)(int level, const char *msg, void *user);

static WmEventCallback g_onEvent;
static WmLogCallback g_onLog;
static void *g_user;
static int g_lastError;
static time_t g_startedAt;

static int g_hasScheme;
static WmScheme g_scheme;
static WmComponent g_items[MAX_ITEMS];

typedef struct {
    int set, count, loops, stopVk, trigger;
    WmMacroAct *acts;
} Macro;
static Macro g_macros[MAX_ITEMS];

static int g_passMouse = 1, g_passKeyboard = 1;
static int g_gamepadOn, g_invertLY = 1;
static int g_keyMap[16];
static int g_repackRequired, g_repackOk = 1;
static char g_repackDetail[256];
static int g_v2Required;
static char g_connectedPort[32];

static void emit(int evt, int a, int b) {
    if (g_onEvent) g_onEvent(evt, a, b, g_user);
}

__attribute__((format(printf, 2, 3)))
static void logf_(int level, const char *fmt, ...) {
    char line[512];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(line, sizeof line, fmt, ap);
    va_end(ap);
    if (g_onLog) g_onLog(level, line, g_user);
}

static int fail(int code) {
    g_lastError = code;
    return code;
}

static void copy_text(char *dst, int cap, const char *src) {
    if (!dst || cap <= 0) return;
    snprintf(dst, (size_t)cap, "%s", src ? src : "");
}

/* ---------------- lifecycle ---------------- */

int Wm_Init(WmEventCallback onEvent, WmLogCallback onLog, void *user) {
    g_onEvent = onEvent;
    g_onLog = onLog;
    g_user = user;
    g_startedAt = time(NULL);
    logf_(0, "standin engine initialised");
    return OK;
}

int Wm_Serial_Close(void);

void Wm_Shutdown(void) {
    Wm_Serial_Close();
    g_onEvent = NULL;
    g_onLog = NULL;
}

const char *Wm_Version(void) { return "1.2.0-standin"; }

const char *Wm_ErrorText(int code) {
    switch (code) {
    case 0: return "成功";
    case -1: return "引擎未初始化";
    case -2: return "引擎库缺失";
    case -3: return "串口打开失败（端口不存在或被占用）";
    case -4: return "串口读写错误";
    case -5: return "没有方案";
    case -6: return "参数错误";
    case -7: return "映射已在运行";
    case -8: return "映射未运行";
    case -9: return "授权校验失败：没有有效的运行许可";
    case -10: return "热键注册失败";
    case -11: return "组件库完整性校验失败";
    case -12: return "本地授权校验未实现";
    default: return "未知错误";
    }
}

int Wm_LastError(void) { return g_lastError; }

/* ---------------- run ---------------- */

int Wm_Run_Start(void) {
    if (g_repackRequired && !g_repackOk) {
        logf_(2, "run refused: package check failed (%s)", g_repackDetail);
        return fail(ERR_INTEGRITY);
    }
    logf_(2, "run refused: no valid run licence");
    return fail(ERR_AUTH);
}

int Wm_Run_Stop(void) { return ERR_NOT_RUNNING; }

int Wm_Run_IsRunning(void) { return 0; }

int Wm_Stats_Get(WmStats *s) {
    if (!s) return fail(ERR_BAD_PARAM);
    memset(s, 0, sizeof *s);
    s->serialConnected = g_connectedPort[0] != 0;
    s->deviceOnline = s->serialConnected;
    s->sendHz = g_hasScheme ? (uint32_t)g_scheme.sendHz : 0;
    s->uptimeMs = (uint32_t)((time(NULL) - g_startedAt) * 1000);
    s->lastError = g_lastError;
    return OK;
}

int Wm_Input_SetPassthrough(int mouse, int keyboard) {
    g_passMouse = mouse != 0;
    g_passKeyboard = keyboard != 0;
    logf_(0, "passthrough mouse=%d keyboard=%d", g_passMouse, g_passKeyboard);
    return OK;
}

/* ---------------- scheme / macros ---------------- */

int Wm_Scheme_Set(const WmScheme *s) {
    if (!s || s->count < 0 || s->count > MAX_ITEMS || (s->count > 0 && !s->items)) return fail(ERR_BAD_PARAM);
    g_scheme = *s;
    if (s->count > 0) memcpy(g_items, s->items, sizeof(WmComponent) * (size_t)s->count);
    g_scheme.items = g_items;
    g_scheme.capacity = s->count;
    g_hasScheme = 1;
    logf_(0, "scheme set: %d components, %dHz", s->count, s->sendHz);
    return OK;
}

int Wm_Scheme_Get(WmScheme *s) {
    if (!s) return fail(ERR_BAD_PARAM);
    if (!g_hasScheme) return fail(ERR_NO_SCHEME);
    WmComponent *dst = s->items;
    int cap = s->capacity;
    *s = g_scheme;
    s->items = dst;
    s->capacity = cap;
    int n = g_scheme.count < cap ? g_scheme.count : cap;
    if (dst && n > 0) memcpy(dst, g_items, sizeof(WmComponent) * (size_t)n);
    return OK;
}

int Wm_Macro_Set(int index, const WmMacroAct *acts, int count, int loops, int stopVk, int triggerMode) {
    if (index < 0 || index >= MAX_ITEMS || count < 0 || (count > 0 && !acts)) return fail(ERR_BAD_PARAM);
    Macro *m = &g_macros[index];
    free(m->acts);
    m->acts = NULL;
    if (count > 0) {
        m->acts = malloc(sizeof(WmMacroAct) * (size_t)count);
        memcpy(m->acts, acts, sizeof(WmMacroAct) * (size_t)count);
    }
    m->set = 1;
    m->count = count;
    m->loops = loops;
    m->stopVk = stopVk;
    m->trigger = triggerMode;
    logf_(0, "macro #%d set: %d acts, loops %d, stop key %d, trigger %d", index, count, loops, stopVk, triggerMode);
    return OK;
}

/* ---------------- serial ---------------- */

static int port_known(const char *name) {
    const char *list = getenv("WM_STANDIN_PORTS");
    if (!list || !name || !*name) return 0;
    size_t len = strlen(name);
    for (const char *p = list; *p;) {
        const char *end = strchr(p, ',');
        size_t n = end ? (size_t)(end - p) : strlen(p);
        if (n == len && strncmp(p, name, n) == 0) return 1;
        if (!end) break;
        p = end + 1;
    }
    return 0;
}

int Wm_Serial_List(char *buf, int cap) {
    if (!buf || cap <= 0) return fail(ERR_BAD_PARAM);
    buf[0] = 0;
    const char *list = getenv("WM_STANDIN_PORTS");
    if (!list) return 0;
    int count = 0, at = 0;
    for (const char *p = list; *p;) {
        const char *end = strchr(p, ',');
        int n = end ? (int)(end - p) : (int)strlen(p);
        if (n > 0 && at + n + 2 < cap) {
            if (count > 0) buf[at++] = '\n';
            memcpy(buf + at, p, (size_t)n);
            at += n;
            buf[at] = 0;
            count++;
        }
        if (!end) break;
        p = end + 1;
    }
    return count;
}

int Wm_Serial_Open(const char *port) {
    if (!port_known(port)) {
        logf_(2, "serial open failed: %s", port ? port : "");
        emit(EVT_ERROR, ERR_SERIAL_OPEN, 0);
        return fail(ERR_SERIAL_OPEN);
    }
    if (g_connectedPort[0]) Wm_Serial_Close();
    copy_text(g_connectedPort, sizeof g_connectedPort, port);
    logf_(0, "serial connected: %s", port);
    emit(EVT_SERIAL_CONNECTED, 115200, 0);
    emit(EVT_DEVICE_INFO, 0, 0);
    return OK;
}

int Wm_Serial_Close(void) {
    if (!g_connectedPort[0]) return OK;
    logf_(0, "serial disconnected: %s", g_connectedPort);
    g_connectedPort[0] = 0;
    emit(EVT_SERIAL_DISCONNECTED, 0, 0);
    return OK;
}

int Wm_Serial_GetInfo(WmDeviceInfo *info) {
    if (!info) return fail(ERR_BAD_PARAM);
    memset(info, 0, sizeof *info);
    if (!g_connectedPort[0]) return OK;
    info->connected = 1;
    info->online = 1;
    info->protoMajor = 1;
    info->protoMinor = 2;
    info->maxContacts = 10;
    info->maxHz = 1000;
    copy_text(info->port, sizeof info->port, g_connectedPort);
    copy_text(info->maker, sizeof info->maker, "standin");
    copy_text(info->product, sizeof info->product, "standin box");
    copy_text(info->fwName, sizeof info->fwName, "standin-1.2");
    return OK;
}

/* ---------------- pointer / debug ---------------- */

int Wm_Pointer_GetMode(void) { return 0; }

int Wm_Pointer_GetPos(double *x, double *y, int *w, int *h) {
    if (x) *x = 0;
    if (y) *y = 0;
    if (w) *w = 0;
    if (h) *h = 0;
    return ERR_NOT_RUNNING;
}

int Wm_Debug_GetContacts(WmDebugContact *buf, int cap) {
    (void)buf;
    (void)cap;
    return 0;
}

/* ---------------- gamepad ---------------- */

int Wm_Gamepad_SetEnabled(int on) {
    g_gamepadOn = on != 0;
    logf_(0, "gamepad mode %s", g_gamepadOn ? "on" : "off");
    return OK;
}
int Wm_Gamepad_GetEnabled(void) { return g_gamepadOn; }
int Wm_Gamepad_Status(void) { return g_gamepadOn ? 1 : 0; }
int Wm_Gamepad_SetInvertLY(int invert) {
    g_invertLY = invert != 0;
    return OK;
}
int Wm_Gamepad_GetInvertLY(void) { return g_invertLY; }
int Wm_Gamepad_SetKeyMap(int buttonId, int vk) {
    if (buttonId < 0 || buttonId >= 16) return fail(ERR_BAD_PARAM);
    g_keyMap[buttonId] = vk;
    return OK;
}
int Wm_Gamepad_GetKeyMap(int buttonId) {
    if (buttonId < 0 || buttonId >= 16) return fail(ERR_BAD_PARAM);
    return g_keyMap[buttonId];
}

/* ---------------- entry / seal (never granted) ---------------- */

int Wm_Entry(unsigned op, WmEntryIn *in, WmEntryOut *out) {
    (void)in;
    switch (op) {
    case OP_LEASE_OK:
    case OP_SEAL_OK:
        if (out) out->v = 0;
        return OK;
    case OP_LEASE_BEGIN:
    case OP_LEASE_FEED:
    case OP_SEAL_ACTIVATE:
        logf_(1, "licence call refused (standin engine)");
        return fail(ERR_AUTH);
    default:
        return fail(ERR_BAD_PARAM);
    }
}

int Wm_Seal_Begin(char *buf, int cap) {
    if (buf && cap > 0) buf[0] = 0;
    return fail(ERR_AUTH);
}
int Wm_Seal_State(char *buf, int cap) {
    copy_text(buf, cap, "未封缄（替身引擎不建立封缄）");
    return OK;
}
unsigned Wm_Seal_TextCrc(void) { return 0; }
int Wm_Seal_Ok(void) { return 0; }

/* ---------------- lease v1 (never granted) ---------------- */

static char g_deviceId[128];

int Wm_Lease_Begin(char *buf, int cap) {
    if (buf && cap > 0) buf[0] = 0;
    return fail(ERR_AUTH);
}
int Wm_Lease_Feed(const char *lease) {
    (void)lease;
    return fail(ERR_AUTH);
}
int Wm_Lease_SetDeviceId(const char *id) {
    copy_text(g_deviceId, sizeof g_deviceId, id);
    return OK;
}
int Wm_Lease_RunOk(void) { return 0; }
int Wm_Lease_State(char *buf, int cap) {
    copy_text(buf, cap, "无运行租约（替身引擎不签发）");
    return OK;
}
unsigned long long Wm_Lease_ExpiresAt(void) { return 0; }
int Wm_Lease_Identity(char *buf, int cap) {
    if (buf && cap > 0) buf[0] = 0;
    return fail(ERR_AUTH_NOT_IMPL);
}
int Wm_Lease_PeekNonceHex(char *buf, int cap) {
    if (buf && cap > 0) buf[0] = 0;
    return fail(ERR_AUTH);
}
int Wm_R56_Arc_Protect(const uint8_t *plain, int len, uint8_t *out, int cap) {
    (void)plain; (void)len; (void)out; (void)cap;
    return 0;
}
int Wm_R56_Arc_Unprotect(const uint8_t *blob, int len, uint8_t *out, int cap) {
    (void)blob; (void)len; (void)out; (void)cap;
    return 0;
}
int Wm_Arc_Unprotect(const uint8_t *blob, int len, uint8_t *out, int cap) {
    (void)blob; (void)len; (void)out; (void)cap;
    return 0;
}

/* ---------------- lease v2 (never granted) ---------------- */

int Wm_LeaseV2_Require(int on) {
    g_v2Required = on != 0;
    return OK;
}
int Wm_LeaseV2_SetDeviceId(const char *id) { return id && *id ? OK : -1; }
long long Wm_LeaseV2_Now(void) { return (long long)time(NULL); }
int Wm_LeaseV2_SetUiSha(const char *sha) { return sha && strlen(sha) == 64 ? OK : -1; }
int Wm_LeaseV2_Sign(const char *msg, char *out, int cap) {
    (void)msg;
    if (out && cap > 0) out[0] = 0;
    return -7; /* no device signing key */
}
int Wm_LeaseV2_Install(const char *ticket) {
    (void)ticket;
    return -3; /* signature cannot be verified */
}
int Wm_LeaseV2_Status(int *valid, long long *expiresAt, int *remainSec) {
    if (valid) *valid = 0;
    if (expiresAt) *expiresAt = 0;
    if (remainSec) *remainSec = 0;
    return OK;
}
int Wm_LeaseV2_NeedRenew(void) { return 1; }
int Wm_LeaseV2_Clear(void) { return OK; }
int Wm_LeaseV2_State(char *buf, int cap) {
    copy_text(buf, cap, g_v2Required ? "v2 强制已开 · 无票据（替身引擎不签发）" : "v2 未强制 · 无票据");
    return OK;
}

/* ---------------- package check ---------------- */

int Wm_Repack_Require(int on) {
    g_repackRequired = on != 0;
    return OK;
}
int Wm_Repack_SetVerdict(int ok, const char *detail) {
    g_repackOk = ok != 0;
    copy_text(g_repackDetail, sizeof g_repackDetail, detail);
    return OK;
}
int Wm_Repack_Status(char *buf, int cap) {
    if (!buf || cap <= 0) return ERR_BAD_PARAM;
    snprintf(buf, (size_t)cap, "required=%d ok=%d %s", g_repackRequired, g_repackOk, g_repackDetail);
    return OK;
}
