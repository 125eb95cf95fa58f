/*
 * 替身 (stand-in)：耳机的原生 SDK PocNative.dll（属于设备，这里不重建）。
 * 没有音频/翻译引擎，授权与权益查询总是拒绝，回调只保存、从不调用。
 * 设置来自环境变量：
 *   POCNATIVE_SN             设备序列号（空或未设置：没有设备）
 *   POCNATIVE_SUMMARY_ENGINE AI 总结引擎
 *   POCNATIVE_SUMMARY_URL    AI 总结地址
 *   POCNATIVE_QUOTA_URL      AI 总结额度查询地址
 *   POCNATIVE_LOG_DEBUG      为 1 时打开日志采集
 * 所有导出均为 cdecl；C# 的 bool 为 4 字节 int，long 为 64 位；返回的字符串为 ANSI，
 * 归本库所有（静态缓冲区）；LPWStr 参数为 UTF-16。
 * Linux: cc -shared -fPIC -o libPocNative.so PocNative.c
 * Windows: cl /LD PocNative.c /Fe:PocNative.dll  或  gcc -shared -o PocNative.dll PocNative.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#ifdef _WIN32
#include <windows.h>
#define API __declspec(dllexport)
#define CB __stdcall
#else
#define API __attribute__((visibility("default")))
#define CB
#endif

typedef unsigned short utf16; /* C# LPWStr */
typedef void (CB *TextCallback)(int type, int isFinal, const utf16 *text);
typedef void (CB *UpdateCallback)(int isForce, int isShow, const utf16 *version, const utf16 *url, const utf16 *log);

static TextCallback s_textCallback;
static UpdateCallback s_updateCallback;
static char s_sn[256], s_engine[256], s_summaryUrl[1024], s_quotaUrl[1024];

/* 读取环境变量到静态缓冲区，未设置时为空串（Windows 上读进程当前环境，含运行中设置的值） */
static const char *env(const char *name, char *buf, size_t size)
{
#ifdef _WIN32
    DWORD n = GetEnvironmentVariableA(name, buf, (DWORD)size);
    if (n == 0 || n >= size) buf[0] = '\0';
#else
    const char *v = getenv(name);
    snprintf(buf, size, "%s", v ? v : "");
#endif
    return buf;
}

/* ---- 设备 ---- */
API const char *PocNative_GetDeviceSN(void) { return env("POCNATIVE_SN", s_sn, sizeof s_sn); }
API int PocNative_ScanAndGetDevType(void) { return PocNative_GetDeviceSN()[0] ? 1 : 0; }
API int PocNative_IsOurDevice(unsigned short vid, unsigned short pid) { (void)vid; (void)pid; return 0; }
API void PocNative_ClearSNCache(void) {}
API void PocNative_GetUsbInfo(char *outBuffer, int maxLen) { if (maxLen > 0) outBuffer[0] = '\0'; }
API const char *PocNative_GetWatermarkInfo(void) { return ""; }

/* ---- 应用信息与配置 ---- */
API void PocNative_InitializeAppInfo(int appCode, int appCodeDebug, const utf16 *appVersion, const utf16 *appName)
{
    (void)appCode; (void)appCodeDebug; (void)appVersion; (void)appName;
}
/* 不知道应用版本：返回 NULL，调用方显示 "Version Unknown" */
API const char *PocNative_GetAppVersion(void) { return NULL; }
API const char *PocNative_GetSummaryEngine(void) { return env("POCNATIVE_SUMMARY_ENGINE", s_engine, sizeof s_engine); }
API const char *PocNative_GetSummaryUrl(void) { return env("POCNATIVE_SUMMARY_URL", s_summaryUrl, sizeof s_summaryUrl); }
API const char *PocNative_GetSummaryQuotaUrl(void) { return env("POCNATIVE_QUOTA_URL", s_quotaUrl, sizeof s_quotaUrl); }
API int PocNative_GetLogDebug(void)
{
    char buf[8];
    return strcmp(env("POCNATIVE_LOG_DEBUG", buf, sizeof buf), "1") == 0;
}
API const char *PocNative_GetLogDebugUrl(void) { return ""; }

/* ---- 授权与权益：总是拒绝 ---- */
API int PocNative_RefreshAuth(void) { return 0; }
API int PocNative_IsKkgEnabled(void) { return 0; }
API long long PocNative_GetTimeRest(void) { return 0; }

/* ---- 升级：回调只保存 ---- */
API void RegisterUpdateCallback(UpdateCallback callback) { s_updateCallback = callback; }
API void PocNative_CheckUpdate(const char *updateUrl) { (void)updateUrl; }

/* ---- 音频/翻译引擎：没有引擎 ---- */
API void RegisterTextCallback(TextCallback callback) { s_textCallback = callback; }
API int StartAudioEngine(int mode) { (void)mode; return 0; }
API void StopAudioEngine(void) {}
API void SendTextToTranslate(const char *utf8Text) { (void)utf8Text; }
API void PocNative_GetAvailableLanguages(char *outBuffer, int maxLen) { if (maxLen > 0) outBuffer[0] = '\0'; }
API void PocNative_SetLanguage(const char *langFrom, const char *langTo) { (void)langFrom; (void)langTo; }
API void PocNative_SetCurrentMode(int mode) { (void)mode; }
API void PocNative_EnableTTS(int enable) { (void)enable; }
API void PocNative_SetTTSGender(const char *gender, int nDevType) { (void)gender; (void)nDevType; }
API void PocNative_SetTTSSpeed(float speed) { (void)speed; }
API void PocNative_UpdateAudioRouting(int listenOppOriginal, int listenOppTranslated, int outputMyOriginal, int outputMyTranslated)
{
    (void)listenOppOriginal; (void)listenOppTranslated; (void)outputMyOriginal; (void)outputMyTranslated;
}
API int PocNative_StartRecord(const char *filePath, int mode) { (void)filePath; (void)mode; return 0; }
API void PocNative_StopRecord(void) {}
