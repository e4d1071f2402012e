/*
 * Stand-in for the native core Teltetec.dll, which is not part of this repository.
 *
 * It exports every function that MainPage imports from Teltetec.dll, with the same signature, and
 * does no more than the page needs of it to run: each Register...Delegate keeps its callback;
 * ProvideNativeBuffer returns a zeroed buffer of the size asked; SetWaitingInt, SetWaitingEvent,
 * ReportManagedResult and ReportManagedString keep what they are given; ContinueInUnmanaged calls
 * the routine it is given; NavigationToPageDenied denies no page; the others just return.
 * RegisteredDelegate hands a kept callback back by name, as the core would call it.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#define CALL __stdcall
#else
#define EXPORT __attribute__((visibility("default")))
#define CALL
#endif

#define CALLBACKS(X) \
    X(AddTimeSpan) \
    X(CancelHttpSendRequest) \
    X(CloseRead) \
    X(CloseWrite) \
    X(CopyTime) \
    X(CopyTimeSpan) \
    X(CreateDirectoriesEnumeration) \
    X(CreateFilesEnumeration) \
    X(CreateVoicesEnumeration) \
    X(DeleteHandle) \
    X(DirectoryChange) \
    X(DirectoryCreate) \
    X(DirectoryDelete) \
    X(DirectoryGetCurrent) \
    X(EnsureFileWriteable) \
    X(FlushFile) \
    X(GetCurrency) \
    X(GetDayOfWeek) \
    X(GetFileModTime) \
    X(GetFileSize) \
    X(GetFixedIdentifier) \
    X(GetInstallDir) \
    X(GetJpegDimensions) \
    X(GetLocalHMString) \
    X(GetLocalYMDString) \
    X(GetNextListHandle) \
    X(GetNextListMember) \
    X(GetReadFilePos) \
    X(GetTimeDetails) \
    X(GetTimeNow) \
    X(GetTimespanSeconds) \
    X(GetUserDataDir) \
    X(GetUserPhotoDir) \
    X(GetUtcTimeNow) \
    X(GetWriteFilePos) \
    X(HttpCloseRequest) \
    X(HttpOpenRequest) \
    X(HttpRetrieveResponse) \
    X(HttpSendRequest) \
    X(InstallFromAssets) \
    X(LogOutput) \
    X(MakeGMTime) \
    X(MakeLocalTime) \
    X(MakeTimespan) \
    X(OpenToRead) \
    X(OpenToWrite) \
    X(PostMessage) \
    X(ReadBytes) \
    X(ReadMillisecsCounter) \
    X(ResizeJpeg) \
    X(SetReadFilePos) \
    X(SetWriteFilePos) \
    X(SleepMillisecs) \
    X(Speak) \
    X(StrToDbl) \
    X(StrToInt) \
    X(StrToUInt) \
    X(SubtractTimeSpan) \
    X(SubtractTimes) \
    X(Unzip) \
    X(WriteBytes) \

#define KEEP(name) \
    static void *kept_##name; \
    EXPORT void CALL Register##name##Delegate(void *callback) { kept_##name = callback; }
CALLBACKS(KEEP)

EXPORT void *CALL RegisteredDelegate(const char *name)
{
#define FIND(which) if (strcmp(name, #which) == 0) return kept_##which;
    CALLBACKS(FIND)
    return NULL;
}

static struct
{
    void *errbuf, *event_handle, *err_handle, *strbuf, *str_handle, *result_handle;
    int bufsize, strbufsize, result;
} kept;

EXPORT void CALL RegisterMainActivityMakeApp(void *main_page) { (void)main_page; }
EXPORT int CALL NavigationToPageDenied(const uint16_t *query_string) { (void)query_string; return 0; }
EXPORT void CALL WebPageLoaded(void) { }
EXPORT void CALL DoGUISyncdTimeout(int result) { (void)result; }
EXPORT void CALL MainTabChange(int tab_changed) { (void)tab_changed; }
EXPORT void CALL BrowserSizeChange(void) { }

EXPORT void *CALL ProvideNativeBuffer(int bufsize)
{
    return calloc((size_t)bufsize, 1);
}

EXPORT void CALL ReportManagedResult(void *errbuf, int bufsize, void *event_handle, void *err_handle)
{
    kept.errbuf = errbuf;
    kept.bufsize = bufsize;
    kept.event_handle = event_handle;
    kept.err_handle = err_handle;
}

EXPORT void CALL ReportManagedString(void *strbuf, int bufsize, void *str_handle)
{
    kept.strbuf = strbuf;
    kept.strbufsize = bufsize;
    kept.str_handle = str_handle;
}

EXPORT void CALL SetWaitingInt(void *event_handle, void *result_handle, int result)
{
    kept.event_handle = event_handle;
    kept.result_handle = result_handle;
    kept.result = result;
}

EXPORT void CALL SetWaitingEvent(void *event_handle)
{
    kept.event_handle = event_handle;
}

EXPORT void CALL ContinueInUnmanaged(void *continuation_routine)
{
    ((void (CALL *)(void))continuation_routine)();
}
