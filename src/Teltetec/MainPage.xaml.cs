/*
 * Hosts a WebView2 page and acts as the managed half of the native library Teltetec.dll. The
 * constructor hands that library a set of callback delegates for file, directory, time, HTTP,
 * image, parsing, logging and UI-message work, and the library calls back through them. Managed
 * objects cross the boundary as GCHandle integers made by ToCHandle and read by FromCHandle; a
 * handle keeps its object alive until a close or delete callback frees it. Strings go back through
 * WriteOutputStr into native UTF-16 buffers, where an empty error buffer means success. UI-bound
 * or long work returns at once and reports completion later through ContinueInUnmanaged,
 * ReportManagedResult or SetWaitingInt, while Loaded finishes setup in order: WebView2 core, page
 * handle, window sizing, tab events, then speech.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Cache;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using Windows.UI.Notifications;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.ViewManagement.Core;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.Media.Playback;
using Windows.Media.Core;
using Windows.Media.SpeechSynthesis;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.Toolkit.Uwp.Notifications;
using Xamarin.Essentials;
using Windows.Media.Devices;

namespace Teltetec
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Gives the library a handle to this page, made by ToCHandle in MainPage_Loaded;
        /// PostMessageFunc and InstallFromAssetsFunc turn such a handle back into the page with
        /// FromCHandle.
        /// </summary>
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterMainActivityMakeApp(IntPtr main_page);

        /// <summary>
        /// webView_NavigationStarting cancels a navigation whenever this returns true for its URI.
        /// </summary>
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern bool NavigationToPageDenied(string query_string);

        /// <summary>
        /// Called from webView_DOMContentLoaded each time a page's DOM is ready.
        /// </summary>
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void WebPageLoaded();

        /// <summary>
        /// Returns native memory of bufsize bytes; HttpRetrieveResponseFunc copies downloaded data
        /// into it and hands the pointer back, so that memory lies outside the garbage collector's
        /// reach.
        /// </summary>
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Ansi)]
        public static extern IntPtr ProvideNativeBuffer(int bufsize);

        /// <summary>
        /// Completes a waiting request after ShowPhotoViewer ends: errbuf holds the message, empty
        /// on success, and the two handles are the ones received with the PostMessage call.
        /// </summary>
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void ReportManagedResult(IntPtr errbuf, int bufsize, IntPtr event_handle,
                                                      IntPtr err_handle);

        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void ReportManagedString(IntPtr strbuf, int bufsize, IntPtr str_handle);

        /// <summary>
        /// Delivers an integer to a native waiter; GetBrowserSizeMessage uses it for the packed
        /// width and height of the web view.
        /// </summary>
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void SetWaitingInt(IntPtr event_handle, IntPtr result_handle, int result);

        /// <summary>
        /// Receives the same packed size as SetWaitingInt, but from TimeoutGUISyncMessage and
        /// without wait handles.
        /// </summary>
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void DoGUISyncdTimeout(int result);

        /// <summary>
        /// Receives 1 to 4 for the clicked tab button, or 0 if the sender matched none of them.
        /// </summary>
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void MainTabChange(int tab_changed);

        /// <summary>
        /// Notified only after mainPage_SizeChanged has set the new web view size.
        /// </summary>
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void BrowserSizeChange();

        /// <summary>
        /// Resumes native work after an async callback; the pointer is the continuation_routine the
        /// native side passed in, handed back unchanged.
        /// </summary>
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void ContinueInUnmanaged(IntPtr continuation_routine);

        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void SetWaitingEvent(IntPtr event_handle);

        /// <summary>
        /// In these signatures an errbuf and bufsize pair names a native UTF-16 buffer of bufsize
        /// characters that WriteOutputStr fills, left holding an empty string on success. Here
        /// handle comes back as a GCHandle integer wrapping a FileStream.
        /// </summary>
        public delegate void OpenToReadDelegate(IntPtr str, ref IntPtr handle, IntPtr errbuf, int bufsize);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterOpenToReadDelegate(OpenToReadDelegate callback);
        /// <summary>
        /// Kept in a field so the delegate object stays reachable while the library holds a
        /// function pointer to it; the marshaller keeps no reference of its own, and a collected
        /// delegate would leave that pointer dangling. The same holds for every delegate field
        /// below.
        /// </summary>
        OpenToReadDelegate openToReadDelegate;

        public delegate void OpenToWriteDelegate(IntPtr str, ref IntPtr handle, IntPtr errbuf, int bufsize);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterOpenToWriteDelegate(OpenToWriteDelegate callback);
        OpenToWriteDelegate openToWriteDelegate;

        public delegate void CloseReadDelegate(IntPtr handle);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterCloseReadDelegate(CloseReadDelegate callback);
        CloseReadDelegate closeReadDelegate;

        public delegate void CloseWriteDelegate(IntPtr handle);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterCloseWriteDelegate(CloseWriteDelegate callback);
        CloseWriteDelegate closeWriteDelegate;

        /// <summary>
        /// Returns the bytes actually read, fewer than bytes_to_read near the end of the file and 0
        /// at its end.
        /// </summary>
        public delegate int ReadBytesDelegate(IntPtr handle, IntPtr buffer, int bytes_to_read);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterReadBytesDelegate(ReadBytesDelegate callback);
        ReadBytesDelegate readBytesDelegate;

        /// <summary>
        /// Returns the requested count once the bytes are written; a failing write throws instead.
        /// </summary>
        public delegate int WriteBytesDelegate(IntPtr handle, IntPtr buffer, int bytes_to_write);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterWriteBytesDelegate(WriteBytesDelegate callback);
        WriteBytesDelegate writeBytesDelegate;

        /// <summary>
        /// Positions are byte offsets from the start of the file, as FileStream.Position reports
        /// them.
        /// </summary>
        public delegate long GetReadFilePosDelegate(IntPtr handle);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterGetReadFilePosDelegate(GetReadFilePosDelegate callback);
        GetReadFilePosDelegate getReadFilePosDelegate;

        public delegate long GetWriteFilePosDelegate(IntPtr handle);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterGetWriteFilePosDelegate(GetWriteFilePosDelegate callback);
        GetWriteFilePosDelegate getWriteFilePosDelegate;

        /// <summary>
        /// The date-part IntPtr arguments are addresses of 32-bit ints that the callee writes with
        /// Marshal.WriteInt32.
        /// </summary>
        public delegate void GetFileModTimeDelegate(IntPtr fullpath, IntPtr year, IntPtr month,
                                                    IntPtr day, IntPtr hour, IntPtr minute,
                                                    IntPtr errbuf, int bufsize);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterGetFileModTimeDelegate(GetFileModTimeDelegate callback);
        GetFileModTimeDelegate getFileModTimeDelegate;

        public delegate void FlushFileDelegate(IntPtr handle, IntPtr errbuf, int bufsize);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterFlushFileDelegate(FlushFileDelegate callback);
        FlushFileDelegate flushFileDelegate;


        public delegate void EnsureFileWriteableDelegate(IntPtr fullpath);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterEnsureFileWriteableDelegate(EnsureFileWriteableDelegate  callback);
        EnsureFileWriteableDelegate  ensureFileWriteableDelegate ;


        public delegate void SetReadFilePosDelegate(IntPtr handle, long pos);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterSetReadFilePosDelegate(SetReadFilePosDelegate callback);
        SetReadFilePosDelegate setReadFilePosDelegate;

        public delegate void SetWriteFilePosDelegate(IntPtr handle, long pos);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterSetWriteFilePosDelegate(SetWriteFilePosDelegate callback);
        SetWriteFilePosDelegate setWriteFilePosDelegate;

        /// <summary>
        /// Returns 0 both for an empty file and on failure; only the error buffer tells the two
        /// apart.
        /// </summary>
        public delegate long GetFileSizeDelegate(IntPtr fullpath, IntPtr errbuf, int bufsize);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterGetFileSizeDelegate(GetFileSizeDelegate callback);
        GetFileSizeDelegate getFileSizeDelegate;

        /// <summary>
        /// handle comes back wrapping a List&lt;string&gt; of full paths, which
        /// GetNextListMemberFunc reads and DeleteHandleFunc frees.
        /// </summary>
        public delegate void CreateDirectoriesEnumerationDelegate(IntPtr fullpath, ref IntPtr handle);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterCreateDirectoriesEnumerationDelegate(CreateDirectoriesEnumerationDelegate  callback);
        CreateDirectoriesEnumerationDelegate  createDirectoriesEnumerationDelegate;

        public delegate void CreateFilesEnumerationDelegate(IntPtr fullpath, IntPtr filespec, ref IntPtr handle);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterCreateFilesEnumerationDelegate(CreateFilesEnumerationDelegate  callback);
        CreateFilesEnumerationDelegate  createFilesEnumerationDelegate;

        public delegate void DeleteHandleDelegate(IntPtr handle);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterDeleteHandleDelegate(DeleteHandleDelegate callback);
        DeleteHandleDelegate deleteHandleDelegate;

        /// <summary>
        /// An index past the end yields an empty string, which marks the end of the list.
        /// </summary>
        public delegate void GetNextListMemberDelegate(IntPtr handle, int index, IntPtr buffer, int bufsize);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterGetNextListMemberDelegate(GetNextListMemberDelegate callback);
        GetNextListMemberDelegate getNextListMemberDelegate;

        public delegate void DirectoryChangeDelegate(IntPtr fullpath, IntPtr errbuf, int bufsize);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterDirectoryChangeDelegate(DirectoryChangeDelegate callback);
        DirectoryChangeDelegate directoryChangeDelegate;

        public delegate void DirectoryCreateDelegate(IntPtr fullpath, IntPtr errbuf, int bufsize);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterDirectoryCreateDelegate(DirectoryCreateDelegate callback);
        DirectoryCreateDelegate directoryCreateDelegate;

        public delegate void DirectoryDeleteDelegate(IntPtr fullpath, IntPtr errbuf, int bufsize);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterDirectoryDeleteDelegate(DirectoryDeleteDelegate callback);
        DirectoryDeleteDelegate directoryDeleteDelegate;

        public delegate void DirectoryGetCurrentDelegate(IntPtr buffer, int bufsize);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterDirectoryGetCurrentDelegate(DirectoryGetCurrentDelegate callback);
        DirectoryGetCurrentDelegate directoryGetCurrentDelegate;

        /// <summary>
        /// The directory callbacks below all write a path into a native buffer of bufsize
        /// characters.
        /// </summary>
        public delegate void GetInstallDirDelegate(IntPtr dirbuf, int bufsize);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterGetInstallDirDelegate(GetInstallDirDelegate callback);
        GetInstallDirDelegate getInstallDirDelegate;

        public delegate void GetUserDataDirDelegate(IntPtr dirbuf, int bufsize);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterGetUserDataDirDelegate(GetUserDataDirDelegate callback);
        GetUserDataDirDelegate getUserDataDirDelegate;

        public delegate void GetFixedIdentifierDelegate(IntPtr buf, int bufsize);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterGetFixedIdentifierDelegate(GetFixedIdentifierDelegate callback);
        GetFixedIdentifierDelegate getFixedIdentifierDelegate;

        public delegate void GetUserPhotoDirDelegate(IntPtr dirbuf, int bufsize);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterGetUserPhotoDirDelegate(GetUserPhotoDirDelegate callback);
        GetUserPhotoDirDelegate getUserPhotoDirDelegate;

        public delegate void GetTimeNowDelegate(IntPtr year, IntPtr month, IntPtr day,
                                                IntPtr hour, IntPtr minute, IntPtr second,
                                                IntPtr millisecond);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterGetTimeNowDelegate(GetTimeNowDelegate callback);
        GetTimeNowDelegate getTimeNowDelegate;

        /// <summary>
        /// Time values travel as GCHandle integers wrapping boxed DateTime or TimeSpan values; each
        /// handle made here stays allocated until DeleteHandleFunc frees it.
        /// </summary>
        public delegate void GetUtcTimeNowDelegate(ref IntPtr handle);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterGetUtcTimeNowDelegate(GetUtcTimeNowDelegate callback);
        GetUtcTimeNowDelegate getUtcTimeNowDelegate;

        public delegate void MakeLocalTimeDelegate(ref IntPtr handle, int year, int month, int day,
                                                   int hour, int minute, int second);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterMakeLocalTimeDelegate(MakeLocalTimeDelegate callback);
        MakeLocalTimeDelegate makeLocalTimeDelegate;

        public delegate void MakeGMTimeDelegate(ref IntPtr handle, int year, int month, int day,
                                                   int hour, int minute, int second);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterMakeGMTimeDelegate(MakeGMTimeDelegate callback);
        MakeGMTimeDelegate makeGMTimeDelegate;

        public delegate void SubtractTimesDelegate(IntPtr handle_tm1, IntPtr handle_tm2,
                                                   ref IntPtr result);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterSubtractTimesDelegate(SubtractTimesDelegate callback);
        SubtractTimesDelegate subtractTimesDelegate;

        public delegate void MakeTimespanDelegate(ref IntPtr handle, int days, int hours,
                                                   int minutes, int seconds);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterMakeTimespanDelegate(MakeTimespanDelegate callback);
        MakeTimespanDelegate makeTimespanDelegate;

        public delegate int GetTimespanSecondsDelegate(IntPtr handle);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterGetTimespanSecondsDelegate(GetTimespanSecondsDelegate callback);
        GetTimespanSecondsDelegate getTimespanSecondsDelegate;

        public delegate void GetTimeDetailsDelegate(IntPtr handle, IntPtr year, IntPtr month,
                                                    IntPtr day, IntPtr hour, IntPtr minute, IntPtr second);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterGetTimeDetailsDelegate(GetTimeDetailsDelegate callback);
        GetTimeDetailsDelegate getTimeDetailsDelegate;

        public delegate int GetDayOfWeekDelegate(IntPtr handle);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterGetDayOfWeekDelegate(GetDayOfWeekDelegate callback);
        GetDayOfWeekDelegate getDayOfWeekDelegate;

        /// <summary>
        /// Changes the time behind handle_tm in place instead of returning a new handle.
        /// </summary>
        public delegate void AddTimeSpanDelegate(IntPtr handle_tm, IntPtr handle_span);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterAddTimeSpanDelegate(AddTimeSpanDelegate callback);
        AddTimeSpanDelegate addTimeSpanDelegate;


        public delegate void SubtractTimeSpanDelegate(IntPtr handle_tm, IntPtr handle_span);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterSubtractTimeSpanDelegate(SubtractTimeSpanDelegate callback);
        SubtractTimeSpanDelegate subtractTimeSpanDelegate;

        public delegate void GetLocalYMDStringDelegate(IntPtr handle_tm, IntPtr buffer, int bufsize);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterGetLocalYMDStringDelegate(GetLocalYMDStringDelegate callback);
        GetLocalYMDStringDelegate getLocalYMDStringDelegate;

        public delegate void GetLocalHMStringDelegate(IntPtr handle_tm, IntPtr buffer, int bufsize);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterGetLocalHMStringDelegate(GetLocalHMStringDelegate callback);
        GetLocalHMStringDelegate getLocalHMStringDelegate;

        public delegate void CopyTimeDelegate(IntPtr handle_tm, ref IntPtr copy_tm);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterCopyTimeDelegate(CopyTimeDelegate callback);
        CopyTimeDelegate copyTimeDelegate;

        public delegate void CopyTimeSpanDelegate(IntPtr handle_span, ref IntPtr copy_span);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterCopyTimeSpanDelegate(CopyTimeSpanDelegate callback);
        CopyTimeSpanDelegate copyTimeSpanDelegate;

        /// <summary>
        /// The resulting handle wraps an HttpWebRequest and is released through
        /// HttpCloseRequestDelegate.
        /// </summary>
        public delegate void HttpOpenRequestDelegate(ref IntPtr handle,
                                                     IntPtr pstr_url, IntPtr pstr_domain,
                                                     IntPtr errbuf, int bufsize);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterHttpOpenRequestDelegate(HttpOpenRequestDelegate callback);
        HttpOpenRequestDelegate httpOpenRequestDelegate;

        public delegate void HttpCloseRequestDelegate(IntPtr handle);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterHttpCloseRequestDelegate(HttpCloseRequestDelegate callback);
        HttpCloseRequestDelegate httpCloseRequestDelegate;

        public delegate void HttpSendRequestDelegate(IntPtr handle,
                                                     IntPtr pstr_path,
                                                     IntPtr pstr_domain, IntPtr pstr_useragent,
                                                     IntPtr pstr_boundary,
                                                     IntPtr errbuf, int bufsize);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterHttpSendRequestDelegate(HttpSendRequestDelegate callback);
        HttpSendRequestDelegate httpSendRequestDelegate;

        /// <summary>
        /// response_handle receives memory from ProvideNativeBuffer, and response_size the address
        /// of an int that gets the byte count.
        /// </summary>
        public delegate void HttpRetrieveResponseDelegate(IntPtr handle,
                                                          IntPtr pstr_path,
                                                          ref IntPtr response_handle,
                                                          IntPtr response_size,
                                                          IntPtr errbuf, int bufsize);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterHttpRetrieveResponseDelegate(HttpRetrieveResponseDelegate callback);
        HttpRetrieveResponseDelegate httpRetrieveResponseDelegate;

        public delegate void CancelHttpSendRequestDelegate(IntPtr handle);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterCancelHttpSendRequestDelegate(CancelHttpSendRequestDelegate callback);
        CancelHttpSendRequestDelegate cancelHttpSendRequestDelegate;

        /// <summary>
        /// Registered with an ANSI character set, and LogOutputFunc reads its argument as an ANSI
        /// string to match.
        /// </summary>
        public delegate void LogOutputDelegate(IntPtr str);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Ansi)]
        public static extern void RegisterLogOutputDelegate(LogOutputDelegate callback);
        LogOutputDelegate logOutputDelegate;

        /// <summary>
        /// One entry point carries every UI request; which arguments matter depends on _msgname, as
        /// dispatched in PostMessageFunc.
        /// </summary>
        public delegate void PostMessageDelegate(IntPtr _main_page,
                                                 IntPtr _msgname, IntPtr _msgcontent,
                                                 IntPtr _auxstr, int _flags,
                                                 IntPtr _errhandle, IntPtr _eventhandle,
                                                 IntPtr errbuf, int bufsize, IntPtr retstr,
                                                 IntPtr strbuf);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterPostMessageDelegate(PostMessageDelegate callback);
        PostMessageDelegate postMessageDelegate;

        /// <summary>
        /// continuation_routine goes back through ContinueInUnmanaged when the copy ends, with or
        /// without an error.
        /// </summary>
        public delegate void InstallFromAssetsDelegate(IntPtr _main_page,
                                                       IntPtr _target_path,
                                                       IntPtr errbuf, int bufsize,
                                                       IntPtr continuation_routine);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterInstallFromAssetsDelegate(InstallFromAssetsDelegate callback);
        InstallFromAssetsDelegate installFromAssetsDelegate;

        public delegate void GetCurrencyDelegate(IntPtr currencybuf, int bufsize);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterGetCurrencyDelegate(GetCurrencyDelegate callback);
        GetCurrencyDelegate getCurrencyDelegate;

        /// <summary>
        /// The count is in milliseconds and blocks the calling thread for that long.
        /// </summary>
        public delegate void SleepMillisecsDelegate(int tickcount);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterSleepMillisecsDelegate(SleepMillisecsDelegate callback);
        SleepMillisecsDelegate sleepMillisecsDelegate;

        public delegate int ReadMillisecsCounterDelegate();
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterReadMillisecsCounterDelegate(ReadMillisecsCounterDelegate callback);
        ReadMillisecsCounterDelegate readMillisecsCounterDelegate;

        public delegate void ResizeJpegDelegate(IntPtr origpath, IntPtr compressed_path, int new_wid, int new_hgt,
                                                IntPtr errbuf, int bufsize, IntPtr continuation_routine);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterResizeJpegDelegate(ResizeJpegDelegate callback);
        ResizeJpegDelegate resizeJpegDelegate;

        public delegate void GetJpegDimensionsDelegate(IntPtr imagepath, IntPtr width, IntPtr height);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterGetJpegDimensionsDelegate(GetJpegDimensionsDelegate callback);
        GetJpegDimensionsDelegate getJpegDimensionsDelegate;

        /// <summary>
        /// The string parsers below throw on text they cannot parse; nothing is caught around them.
        /// </summary>
        public delegate int StrToIntDelegate(IntPtr str);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterStrToIntDelegate(StrToIntDelegate callback);
        StrToIntDelegate strToIntDelegate;

        public delegate uint StrToUIntDelegate(IntPtr str);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterStrToUIntDelegate(StrToUIntDelegate callback);
        StrToUIntDelegate strToUIntDelegate;

        public delegate Double StrToDblDelegate(IntPtr str);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterStrToDblDelegate(StrToDblDelegate callback);
        StrToDblDelegate strToDblDelegate;

        /// <summary>
        /// destpath receives the archive's entries, overwriting files already there.
        /// </summary>
        public delegate void UnzipDelegate(IntPtr filepath, IntPtr destpath);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterUnzipDelegate(UnzipDelegate callback);
        UnzipDelegate unzipDelegate;

        /// <summary>
        /// Returns 1 and sets output_handle while index is in range, else 0 with output_handle left
        /// as passed.
        /// </summary>
        public delegate int GetNextListHandleDelegate(IntPtr handle, int index, ref IntPtr output_handle);
        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterGetNextListHandleDelegate(GetNextListHandleDelegate callback);
        GetNextListHandleDelegate getNextListHandleDelegate;

        /// <summary>
        /// Scheduler for the UI thread, captured in InitGUI; PostMessageFunc queues its UI work on
        /// it so that controls are touched only on the thread that created them.
        /// </summary>
        TaskScheduler uiSyncContext;

        /// <summary>
        /// Callbacks are registered during construction so the library can use them from the start;
        /// the rest of the setup waits for Loaded, when the web view and window exist.
        /// </summary>
        public MainPage()
        {
            this.InitializeComponent();
            RegisterSharedReverseCallbacks();
            Loaded += MainPage_Loaded;
        }

        /// <summary>
        /// Each callback is stored in its field before registration, so the delegate the library
        /// points to is the same object the page keeps alive.
        /// </summary>
        private void RegisterSharedReverseCallbacks()
        {
            openToReadDelegate = OpenToReadFunc;
            RegisterOpenToReadDelegate(openToReadDelegate);

            openToWriteDelegate = OpenToWriteFunc;
            RegisterOpenToWriteDelegate(openToWriteDelegate);

            closeReadDelegate = CloseReadFunc;
            RegisterCloseReadDelegate(closeReadDelegate);

            closeWriteDelegate = CloseWriteFunc;
            RegisterCloseWriteDelegate(closeWriteDelegate);

            readBytesDelegate = ReadBytesFunc;
            RegisterReadBytesDelegate(readBytesDelegate);

            writeBytesDelegate = WriteBytesFunc;
            RegisterWriteBytesDelegate(writeBytesDelegate);

            getReadFilePosDelegate = GetReadFilePosFunc;
            RegisterGetReadFilePosDelegate(getReadFilePosDelegate);

            getWriteFilePosDelegate = GetWriteFilePosFunc;
            RegisterGetWriteFilePosDelegate(getWriteFilePosDelegate);

            getFileModTimeDelegate = GetFileModTimeFunc;
            RegisterGetFileModTimeDelegate(getFileModTimeDelegate);

            flushFileDelegate = FlushFileFunc;
            RegisterFlushFileDelegate(flushFileDelegate);

            ensureFileWriteableDelegate = EnsureFileWriteableFunc;
            RegisterEnsureFileWriteableDelegate (ensureFileWriteableDelegate);

            setReadFilePosDelegate = SetReadFilePosFunc;
            RegisterSetReadFilePosDelegate(setReadFilePosDelegate);

            setWriteFilePosDelegate = SetWriteFilePosFunc;
            RegisterSetWriteFilePosDelegate(setWriteFilePosDelegate);

            getFileSizeDelegate = GetFileSizeFunc;
            RegisterGetFileSizeDelegate(getFileSizeDelegate);

            createDirectoriesEnumerationDelegate = CreateDirectoriesEnumerationFunc;
            RegisterCreateDirectoriesEnumerationDelegate (createDirectoriesEnumerationDelegate );

            createFilesEnumerationDelegate = CreateFilesEnumerationFunc;
            RegisterCreateFilesEnumerationDelegate (createFilesEnumerationDelegate );

            deleteHandleDelegate = DeleteHandleFunc;
            RegisterDeleteHandleDelegate(deleteHandleDelegate);

            getNextListMemberDelegate = GetNextListMemberFunc;
            RegisterGetNextListMemberDelegate(getNextListMemberDelegate);

            directoryChangeDelegate = DirectoryChangeFunc;
            RegisterDirectoryChangeDelegate(directoryChangeDelegate);

            directoryCreateDelegate = DirectoryCreateFunc;
            RegisterDirectoryCreateDelegate(directoryCreateDelegate);

            directoryDeleteDelegate = DirectoryDeleteFunc;
            RegisterDirectoryDeleteDelegate(directoryDeleteDelegate);

            directoryGetCurrentDelegate = DirectoryGetCurrentFunc;
            RegisterDirectoryGetCurrentDelegate(directoryGetCurrentDelegate);


            getInstallDirDelegate = GetInstallDirFunc;
            RegisterGetInstallDirDelegate(getInstallDirDelegate);

            getUserDataDirDelegate = GetUserDataDirFunc;
            RegisterGetUserDataDirDelegate(getUserDataDirDelegate);

            getUserPhotoDirDelegate = GetUserPhotoDirFunc;
            RegisterGetUserPhotoDirDelegate(getUserPhotoDirDelegate);

            getFixedIdentifierDelegate = GetFixedIdentifierFunc;
            RegisterGetFixedIdentifierDelegate(getFixedIdentifierDelegate);

            getTimeNowDelegate = GetTimeNowFunc;
            RegisterGetTimeNowDelegate(getTimeNowDelegate);

            getUtcTimeNowDelegate = GetUtcTimeNowFunc;
            RegisterGetUtcTimeNowDelegate(getUtcTimeNowDelegate);

            makeLocalTimeDelegate = MakeLocalTimeFunc;
            RegisterMakeLocalTimeDelegate(makeLocalTimeDelegate);

            makeGMTimeDelegate = MakeGMTimeFunc;
            RegisterMakeGMTimeDelegate(makeGMTimeDelegate);

            subtractTimesDelegate = SubtractTimesFunc;
            RegisterSubtractTimesDelegate(subtractTimesDelegate);

            makeTimespanDelegate = MakeTimespanFunc;
            RegisterMakeTimespanDelegate(makeTimespanDelegate);

            getTimespanSecondsDelegate = GetTimespanSecondsFunc;
            RegisterGetTimespanSecondsDelegate(getTimespanSecondsDelegate);

            getTimeDetailsDelegate = GetTimeDetailsFunc;
            RegisterGetTimeDetailsDelegate(getTimeDetailsDelegate);

            getDayOfWeekDelegate = GetDayOfWeekFunc;
            RegisterGetDayOfWeekDelegate(getDayOfWeekDelegate);

            addTimeSpanDelegate = AddTimeSpanFunc;
            RegisterAddTimeSpanDelegate(addTimeSpanDelegate);

            subtractTimeSpanDelegate = SubtractTimeSpanFunc;
            RegisterSubtractTimeSpanDelegate(subtractTimeSpanDelegate);

            getLocalYMDStringDelegate = GetLocalYMDStringFunc;
            RegisterGetLocalYMDStringDelegate(getLocalYMDStringDelegate);

            getLocalHMStringDelegate = GetLocalHMStringFunc;
            RegisterGetLocalHMStringDelegate(getLocalHMStringDelegate);

            copyTimeSpanDelegate = CopyTimeSpanFunc;
            RegisterCopyTimeSpanDelegate(copyTimeSpanDelegate);

            copyTimeDelegate = CopyTimeFunc;
            RegisterCopyTimeDelegate(copyTimeDelegate);

            httpOpenRequestDelegate = HttpOpenRequestFunc;
            RegisterHttpOpenRequestDelegate(httpOpenRequestDelegate);

            httpCloseRequestDelegate = HttpCloseRequestFunc;
            RegisterHttpCloseRequestDelegate(httpCloseRequestDelegate);

            httpSendRequestDelegate = HttpSendRequestFunc;
            RegisterHttpSendRequestDelegate(httpSendRequestDelegate);

            httpRetrieveResponseDelegate = HttpRetrieveResponseFunc;
            RegisterHttpRetrieveResponseDelegate(httpRetrieveResponseDelegate);

            cancelHttpSendRequestDelegate = CancelHttpSendRequestFunc;
            RegisterCancelHttpSendRequestDelegate(cancelHttpSendRequestDelegate);

            logOutputDelegate = LogOutputFunc;
            RegisterLogOutputDelegate(logOutputDelegate);

            postMessageDelegate = PostMessageFunc;
            RegisterPostMessageDelegate(postMessageDelegate);

            installFromAssetsDelegate = InstallFromAssetsFunc;
            RegisterInstallFromAssetsDelegate(installFromAssetsDelegate);

            getCurrencyDelegate = GetCurrencyFunc;
            RegisterGetCurrencyDelegate(getCurrencyDelegate);

            sleepMillisecsDelegate = SleepMillisecsFunc;
            RegisterSleepMillisecsDelegate(sleepMillisecsDelegate);

            readMillisecsCounterDelegate = ReadMillisecsCounterFunc;
            RegisterReadMillisecsCounterDelegate(readMillisecsCounterDelegate);

            resizeJpegDelegate = ResizeJpegFunc;
            RegisterResizeJpegDelegate(resizeJpegDelegate);

            getJpegDimensionsDelegate = GetJpegDimensionsFunc;
            RegisterGetJpegDimensionsDelegate(getJpegDimensionsDelegate);

            strToIntDelegate = StrToIntFunc;
            RegisterStrToIntDelegate(strToIntDelegate);

            strToUIntDelegate = StrToUIntFunc;
            RegisterStrToUIntDelegate(strToUIntDelegate);

            strToDblDelegate = StrToDblFunc;
            RegisterStrToDblDelegate(strToDblDelegate);

            unzipDelegate = UnzipFunc;
            RegisterUnzipDelegate(unzipDelegate);

            getNextListHandleDelegate = GetNextListHandleFunc;
            RegisterGetNextListHandleDelegate(getNextListHandleDelegate);
        }

        /// <summary>
        /// Wait handles from the latest GetBrowserSizeMessage, stored on the page and read inside
        /// the queued UI task; a second request before that task runs replaces them.
        /// </summary>
        private IntPtr sizeErrHandle;
        private IntPtr sizeEventHandle;

        /// <summary>
        /// Keeps the web view as wide as the window and 70 pixels shorter, the same margin InitGUI
        /// uses: a 600 by 950 window gives a 600 by 880 view. Sizes that would give a zero or
        /// negative dimension are skipped, so the last good size stays.
        /// </summary>
        private void mainPage_SizeChanged(Windows.UI.Core.CoreWindow sender,
                                          Windows.UI.Core.WindowSizeChangedEventArgs args)
        {
            if (args.Size.Width <= 0) // It can happen, don't know why. 
                return;

            if (args.Size.Height <= 70) // It happened, I think, when app was rotated into a folded state.
                return;

            webView.Width = args.Size.Width;
            webView.Height = args.Size.Height - 70;
            // The library is told after the new size is set, so a size it reads back through
            // GetBrowserSizeMessage is already current.
            BrowserSizeChange();
        }

        private void webView_NavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
        {
            // An empty URI is not passed to the native check; otherwise the native answer alone
            // decides whether args.Cancel is set.
            if ((args.Uri.Length > 0) && NavigationToPageDenied(args.Uri))
            {
                args.Cancel = true; // For instance, due to HTTP_TYPE_1_REPEAT.
            }
        }

        private void webView_DOMContentLoaded(CoreWebView2 sender, CoreWebView2DOMContentLoadedEventArgs args)
        {
            WebPageLoaded();
        }

        /// <summary>
        /// Opens a file for reading and returns a handle wrapping its FileStream. The error buffer
        /// is cleared first, so an empty string means success; on failure the exception text goes
        /// there and handle is left as the caller passed it.
        /// </summary>
        private static void OpenToReadFunc(IntPtr _path, ref IntPtr handle, IntPtr errbuf, int bufsize)
        {
            WriteOutputStr("", errbuf, bufsize);
            try
            {
                FileStream basefile;

                string path = Marshal.PtrToStringUni(_path);
                basefile = System.IO.File.OpenRead(path);

                handle = ToCHandle(basefile);
            }
            catch (ArgumentNullException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (PathTooLongException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (System.Security.SecurityException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (System.ArgumentException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (DirectoryNotFoundException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (System.IO.IOException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (UnauthorizedAccessException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
        }

        private static void OpenToWriteFunc(IntPtr _path, ref IntPtr handle, IntPtr errbuf, int bufsize)
        {
            WriteOutputStr("", errbuf, bufsize);
            try
            {
                FileStream basefile;

                string path = Marshal.PtrToStringUni(_path);
                // File.Create makes the file or truncates an existing one to zero length, so
                // writing always starts from an empty file.
                basefile = System.IO.File.Create(path);

                handle = ToCHandle(basefile);
            }
            catch (System.Security.SecurityException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (ArgumentNullException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (System.ArgumentException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (DirectoryNotFoundException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (PathTooLongException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (System.IO.IOException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (UnauthorizedAccessException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
        }


        /// <summary>
        /// The FileStream is fetched before Free, since the handle can no longer reach it
        /// afterwards; the BinaryReader is made with leaveOpen true, so closing it leaves the
        /// stream to the Dispose below. After this the handle value must not be used again.
        /// </summary>
        private static void CloseReadFunc(IntPtr handle)
        {
            FileStream filestream = (FileStream)(FromCHandle(handle).Target);
            using (BinaryReader br = new BinaryReader(filestream, System.Text.Encoding.UTF8, true))
            {
                br.Close();
            }

            FromCHandle(handle).Free();
            filestream.Dispose();
        }

        private static void CloseWriteFunc(IntPtr handle)
        {
            FileStream filestream = (FileStream)(FromCHandle(handle).Target);
            using (BinaryWriter bw = new BinaryWriter(filestream, System.Text.Encoding.UTF8, true))
            {
                bw.Close();
            }

            FromCHandle(handle).Free();
            filestream.Dispose();
        }

        /// <summary>
        /// A temporary reader wraps the stream with leaveOpen true, so disposing it keeps the
        /// FileStream and its position for the next call. Only the bytes actually read are copied
        /// out: asking for 4096 with 100 left copies and returns 100.
        /// </summary>
        private static int ReadBytesFunc(IntPtr handle, IntPtr buffer, int bytes_to_read)
        {
            byte[] bytes = new byte[bytes_to_read];
            int result = 0;

            GCHandle readhandle = FromCHandle(handle);
            using (BinaryReader br = new BinaryReader((FileStream)(readhandle.Target), System.Text.Encoding.UTF8,
                                                      true))
            {
                result = br.Read(bytes, 0, bytes_to_read);
            }

            System.Runtime.InteropServices.Marshal.Copy(bytes, 0, buffer, result);
            return result;
        }


        /// <summary>
        /// Copies bytes_to_write bytes from native memory into a managed array and writes them at
        /// the current position, again through a leaveOpen wrapper that keeps the stream open.
        /// </summary>
        private static int WriteBytesFunc(IntPtr handle, IntPtr buffer, int bytes_to_write)
        {
            byte[] bytes = new byte[bytes_to_write];

            GCHandle writehandle = FromCHandle(handle);
            using (BinaryWriter bw = new BinaryWriter((FileStream)(writehandle.Target), System.Text.Encoding.UTF8,
                                                      true))
            {
                System.Runtime.InteropServices.Marshal.Copy(buffer, bytes, 0, bytes_to_write);
                bw.Write(bytes, 0, bytes_to_write);
            }

            return bytes_to_write;
        }

        /// <summary>
        /// Reports the current byte offset; the wrapper serves only to reach BaseStream and moves
        /// nothing.
        /// </summary>
        private static long GetReadFilePosFunc(IntPtr handle)
        {
            long loffset = 0;

            GCHandle readhandle = FromCHandle(handle);
            using (BinaryReader br = new BinaryReader((FileStream)(readhandle.Target), System.Text.Encoding.UTF8,
                                                      true))
            {
                loffset = br.BaseStream.Position;
            }

            return loffset;
        }

        private static long GetWriteFilePosFunc(IntPtr handle)
        {
            long loffset = 0;

            GCHandle writehandle = FromCHandle(handle);
            using (BinaryWriter bw = new BinaryWriter((FileStream)(writehandle.Target), System.Text.Encoding.UTF8,
                                                      true))
            {
                loffset = bw.BaseStream.Position;
            }

            return loffset;
        }

        /// <summary>
        /// BinaryWriter.Flush passes the flush on to the FileStream, pushing its buffered bytes to
        /// the file; a disposed stream or I/O failure comes back as error text.
        /// </summary>
        private static void FlushFileFunc(IntPtr handle, IntPtr errbuf, int bufsize)
        {
            WriteOutputStr("", errbuf, bufsize);
            FileStream filestream = (FileStream)(FromCHandle(handle).Target);
            try
            {
                using (BinaryWriter bw = new BinaryWriter(filestream, System.Text.Encoding.UTF8, true))
                {
                    bw.Flush();
                }
            }
            catch (ObjectDisposedException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (System.IO.IOException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
        }


        /// <summary>
        /// Setting Normal clears read-only and every other attribute flag; exceptions are not
        /// caught here.
        /// </summary>
        private static void EnsureFileWriteableFunc(IntPtr fullpath)
        {
            string path = Marshal.PtrToStringUni(fullpath);
            System.IO.File.SetAttributes(path, System.IO.FileAttributes.Normal);
        }

        /// <summary>
        /// A position past the end is allowed by FileStream, and a later write there extends the
        /// file.
        /// </summary>
        private static void SetReadFilePosFunc(IntPtr handle, long pos)
        {
            GCHandle readhandle = FromCHandle(handle);
            using (BinaryReader br = new BinaryReader((FileStream)(readhandle.Target), System.Text.Encoding.UTF8,
                                                      true))
            {
                br.BaseStream.Position = pos;
            }
        }

        private static void SetWriteFilePosFunc(IntPtr handle, long pos)
        {
            GCHandle writehandle = FromCHandle(handle);
            using (BinaryWriter bw = new BinaryWriter((FileStream)(writehandle.Target), System.Text.Encoding.UTF8,
                                                      true))
            {
                bw.BaseStream.Position = pos;
            }
        }


        private static long GetFileSizeFunc(IntPtr fullpath, IntPtr errbuf, int bufsize)
        {
            string path = Marshal.PtrToStringUni(fullpath);
            return GetFileSize(path, errbuf, bufsize);
        }

        /// <summary>
        /// Opens the file only to read its length and closes it before returning, so no handle is
        /// left behind.
        /// </summary>
        private static long GetFileSize(string path, IntPtr errbuf, int bufsize)
        {
            long result = 0;
            WriteOutputStr("", errbuf, bufsize);
            try
            {
                using (FileStream basefile = System.IO.File.OpenRead(path))
                {
                    using (BinaryReader br = new BinaryReader(basefile))
                    {
                        result = br.BaseStream.Length;
                        br.Close();
                    }
                }
            }
            catch (ArgumentNullException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (PathTooLongException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (System.Security.SecurityException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (System.ArgumentException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (DirectoryNotFoundException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (System.IO.IOException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (UnauthorizedAccessException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }

            return result;
        }

        /// <summary>
        /// The subdirectory paths are collected into a list at once, so later indexed reads don't
        /// touch the file system; a bad path throws, as nothing is caught here.
        /// </summary>
        private static void CreateDirectoriesEnumerationFunc(IntPtr fullpath, ref IntPtr handle)
        {
            string path = Marshal.PtrToStringUni(fullpath);
            var directories = new List<string>(System.IO.Directory.EnumerateDirectories(path));
            handle = ToCHandle(directories);
        }

        /// <summary>
        /// filespec is a wildcard pattern such as "*.txt", matched in the top directory only, as
        /// the two-argument EnumerateFiles does.
        /// </summary>
        private static void CreateFilesEnumerationFunc(IntPtr fullpath, IntPtr filespec, ref IntPtr handle)
        {
            string path = Marshal.PtrToStringUni(fullpath);
            string spec = Marshal.PtrToStringUni(filespec);
            List<string> files = new List<string>(Directory.EnumerateFiles(path, spec));
            handle = ToCHandle(files);
        }

        /// <summary>
        /// Frees any handle made by ToCHandle, whatever it wraps; lists, times and spans are all
        /// released this way.
        /// </summary>
        private static void DeleteHandleFunc(IntPtr handle)
        {
            FromCHandle(handle).Free();
        }

        /// <summary>
        /// Valid only for a handle wrapping a List&lt;string&gt;. With members "a" and "b", index 0
        /// gives "a", 1 gives "b" and 2 gives an empty string, where a caller stops.
        /// </summary>
        private static void GetNextListMemberFunc(IntPtr handle, int index, IntPtr buffer, int bufsize)
        {
            List<string> members = (List<string>)(FromCHandle(handle).Target);
            if (index < members.Count)
            {
                WriteOutputStr(members[index], buffer, bufsize);
            }
            else
            {
                WriteOutputStr("", buffer, bufsize);
            }
        }

        /// <summary>
        /// Changes the process's current directory. A missing directory is reported with a fixed
        /// message before any call that could throw, so the caught exceptions come from other
        /// causes.
        /// </summary>
        private static void DirectoryChangeFunc(IntPtr fullpath, IntPtr errbuf, int bufsize)
        {
            WriteOutputStr("", errbuf, bufsize);
            string path = Marshal.PtrToStringUni(fullpath);
            if (!Directory.Exists(path))
            {
                WriteOutputStr("Directory does not exist", errbuf, bufsize);
                return;
            }

            try
            {
                Directory.SetCurrentDirectory(path);
            }
            catch (ArgumentNullException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (System.ArgumentException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (PathTooLongException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (DirectoryNotFoundException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (System.Security.SecurityException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (FileNotFoundException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (System.IO.IOException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
        }

        /// <summary>
        /// An existing directory counts as success without calling CreateDirectory, which otherwise
        /// also makes any missing parent directories.
        /// </summary>
        private static void DirectoryCreateFunc(IntPtr fullpath, IntPtr errbuf, int bufsize)
        {
            WriteOutputStr("", errbuf, bufsize);
            string path = Marshal.PtrToStringUni(fullpath);
            if (Directory.Exists(path))
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(path);
            }
            catch (UnauthorizedAccessException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (ArgumentNullException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (System.ArgumentException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (PathTooLongException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (DirectoryNotFoundException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (System.NotSupportedException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (System.IO.IOException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
        }

        /// <summary>
        /// A missing directory counts as success. Directory.Delete with one argument removes only
        /// an empty directory; a non-empty one fails with an IOException whose text goes to the
        /// error buffer.
        /// </summary>
        private static void DirectoryDeleteFunc(IntPtr fullpath, IntPtr errbuf, int bufsize)
        {
            WriteOutputStr("", errbuf, bufsize);
            string path = Marshal.PtrToStringUni(fullpath);
            if (!Directory.Exists(path))
            {
                return;
            }

            try
            {
                Directory.Delete(path);
            }
            catch (System.Security.SecurityException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (ArgumentNullException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (System.ArgumentException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (PathTooLongException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (DirectoryNotFoundException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (System.IO.IOException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (UnauthorizedAccessException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
        }

        private static void DirectoryGetCurrentFunc(IntPtr buffer, int bufsize)
        {
            // Reports the process's current directory, which DirectoryChangeFunc sets.
            WriteOutputStr(Directory.GetCurrentDirectory(), buffer, bufsize);
        }

        private static void GetInstallDirFunc(IntPtr dirbuf, int bufsize)
        {
            // The folder the app package is installed in, the one InstallFromAssetsFunc reads its
            // Assets from.
            var folder = Windows.ApplicationModel.Package.Current.InstalledLocation;
            WriteOutputStr(folder.Path, dirbuf, bufsize);
        }

        private static void GetUserDataDirFunc(IntPtr dirbuf, int bufsize)
        {
            // The package's per-user local data folder.
            var folder = ApplicationData.Current.LocalFolder;
            WriteOutputStr(folder.Path, dirbuf, bufsize);
        }

        private static void GetFixedIdentifierFunc(IntPtr buf, int bufsize)
        {
            // Joins device model, device name and platform with no separator, so the value changes
            // whenever any of the three does.
            string identifier = DeviceInfo.Model + DeviceInfo.Name + DeviceInfo.Platform.ToString();
            WriteOutputStr(identifier, buf, bufsize);
        }

        private static void GetUserPhotoDirFunc(IntPtr dirbuf, int bufsize)
        {
            // The current user's Pictures folder.
            var folder =
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures);
            WriteOutputStr(folder, dirbuf, bufsize);
        }

        /// <summary>
        /// Reports the file's last write time in local time, down to the minute; seconds are not
        /// reported. Each output pointer must address a 32-bit int.
        /// </summary>
        private static void GetFileModTimeFunc(IntPtr fullpath, IntPtr year, IntPtr month,
                                               IntPtr day, IntPtr hour, IntPtr minute,
                                               IntPtr errbuf, int bufsize)
        {
            WriteOutputStr("", errbuf, bufsize);
            try
            {
                string path = Marshal.PtrToStringUni(fullpath);
                DateTime writetime = System.IO.File.GetLastWriteTime(path);

                Marshal.WriteInt32(year, writetime.Year);
                Marshal.WriteInt32(month, writetime.Month);
                Marshal.WriteInt32(day, writetime.Day);
                Marshal.WriteInt32(hour, writetime.Hour);
                Marshal.WriteInt32(minute, writetime.Minute);
            }
            catch (System.Security.SecurityException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (ArgumentNullException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (System.ArgumentException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (PathTooLongException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (System.IO.IOException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (UnauthorizedAccessException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
        }

        /// <summary>
        /// Writes the local clock as seven separate ints, milliseconds from 0 to 999.
        /// </summary>
        private static void GetTimeNowFunc(IntPtr year, IntPtr month, IntPtr day,
                                           IntPtr hour, IntPtr minute, IntPtr second,
                                           IntPtr millisecond)
        {
            var now = DateTime.Now;
            Marshal.WriteInt32(year, now.Year);
            Marshal.WriteInt32(month, now.Month);
            Marshal.WriteInt32(day, now.Day);
            Marshal.WriteInt32(hour, now.Hour);
            Marshal.WriteInt32(minute, now.Minute);
            Marshal.WriteInt32(second, now.Second);
            Marshal.WriteInt32(millisecond, now.Millisecond);
        }

        /// <summary>
        /// DateTime.UtcNow has Kind Utc; the boxed value gets a new handle that the caller frees
        /// with DeleteHandleFunc.
        /// </summary>
        private static void GetUtcTimeNowFunc(ref IntPtr handle)
        {
            DateTime utcnow = DateTime.UtcNow;
            handle = ToCHandle(utcnow);
        }


        /// <summary>
        /// Builds a DateTime with Kind Local from the parts; an out-of-range part such as month 13
        /// makes the constructor throw, which is not caught.
        /// </summary>
        private static void MakeLocalTimeFunc(ref IntPtr handle, int year, int month, int day,
                                              int hour, int minute, int second)
        {
            var retval = new System.DateTime(year, month, day, hour, minute, second, System.DateTimeKind.Local);
            handle = ToCHandle(retval);
        }

        /// <summary>
        /// Same as MakeLocalTimeFunc but with Kind Utc; the parts are taken as UTC and nothing is
        /// converted.
        /// </summary>
        private static void MakeGMTimeFunc(ref IntPtr handle, int year, int month, int day,
                                           int hour, int minute, int second)
        {
            var retval = new System.DateTime(year, month, day, hour, minute, second, System.DateTimeKind.Utc);
            handle = ToCHandle(retval);
        }

        /// <summary>
        /// The result is tm1 minus tm2 as a new TimeSpan handle, negative when tm1 is earlier.
        /// DateTime subtraction uses the stored ticks and ignores Kind, so a Local and a Utc time
        /// are compared as written.
        /// </summary>
        private static void SubtractTimesFunc(IntPtr handle_tm1, IntPtr handle_tm2, ref IntPtr result)
        {
            var tm1 = (DateTime)(FromCHandle(handle_tm1).Target);
            var tm2 = (DateTime)(FromCHandle(handle_tm2).Target);
            var sub = tm1.Subtract(tm2);
            result = ToCHandle(sub);
        }

        /// <summary>
        /// Larger parts carry over: days 1, hours 2, minutes 3, seconds 4 make 93784 seconds, and
        /// 90 minutes equals 1 hour 30 minutes.
        /// </summary>
        private static void MakeTimespanFunc(ref IntPtr handle, int days, int hours, int minutes, int seconds)
        {
            var span = new System.TimeSpan(days, hours, minutes, seconds);
            handle = ToCHandle(span);
        }

        private static int GetTimespanSecondsFunc(IntPtr handle)
        {
            var span = (TimeSpan)(FromCHandle(handle).Target);
            // The cast truncates toward zero: 90.9 seconds gives 90, and -90.9 gives -90.
            return ((int)span.TotalSeconds);
        }

        private static void GetTimeDetailsFunc(IntPtr handle, IntPtr year, IntPtr month,
                                               IntPtr day, IntPtr hour, IntPtr minute, IntPtr second)
        {
            var tm = (DateTime)(FromCHandle(handle).Target);
            Marshal.WriteInt32(year, tm.Year);
            Marshal.WriteInt32(month, tm.Month);
            Marshal.WriteInt32(day, tm.Day);
            Marshal.WriteInt32(hour, tm.Hour);
            Marshal.WriteInt32(minute, tm.Minute);
            Marshal.WriteInt32(second, tm.Second);
        }

        private static int GetDayOfWeekFunc(IntPtr handle)
        {
            var tm = (DateTime)(FromCHandle(handle).Target);
            // DayOfWeek runs from 0 for Sunday to 6 for Saturday.
            return ((int)(tm.DayOfWeek));
        }

        /// <summary>
        /// A boxed DateTime cannot be changed, so the handle's Target is replaced with the shifted
        /// value; the handle integer stays the same, and callers keep using and later freeing that
        /// one handle.
        /// </summary>
        private static void AddTimeSpanFunc(IntPtr handle_tm, IntPtr handle_span)
        {
            GCHandle tmhandle = FromCHandle(handle_tm);
            var tm = (DateTime)(tmhandle.Target);
            var span = (TimeSpan)(FromCHandle(handle_span).Target);
            tm = tm.Add(span);
            tmhandle.Target = tm;
        }

        /// <summary>
        /// Mirror of AddTimeSpanFunc, moving the time back by the span and replacing the handle's
        /// Target the same way.
        /// </summary>
        private static void SubtractTimeSpanFunc(IntPtr handle_tm, IntPtr handle_span)
        {
            GCHandle tmhandle = FromCHandle(handle_tm);
            var tm = (DateTime)(tmhandle.Target);
            var span = (TimeSpan)(FromCHandle(handle_span).Target);
            tm = tm.Subtract(span);
            tmhandle.Target = tm;
        }

        /// <summary>
        /// Formats the stored value as it is, with the current culture's short date pattern; no
        /// time zone conversion happens, so a Utc value prints its UTC date.
        /// </summary>
        private static void GetLocalYMDStringFunc(IntPtr handle_tm, IntPtr buffer, int bufsize)
        {
            var tm = (DateTime)(FromCHandle(handle_tm).Target);
            WriteOutputStr(tm.ToShortDateString(), buffer, bufsize);
        }

        /// <summary>
        /// Short time pattern of the current culture, again with no time zone conversion.
        /// </summary>
        private static void GetLocalHMStringFunc(IntPtr handle_tm, IntPtr buffer, int bufsize)
        {
            var tm = (DateTime)(FromCHandle(handle_tm).Target);
            WriteOutputStr(tm.ToShortTimeString(), buffer, bufsize);
        }

        /// <summary>
        /// The copy gets its own handle, independent of the source; each of the two must be freed
        /// separately.
        /// </summary>
        private static void CopyTimeFunc(IntPtr handle_tm, ref IntPtr copy_tm)
        {
            DateTime copy = (DateTime)(FromCHandle(handle_tm).Target);
            copy_tm = ToCHandle(copy);
        }

        private static void CopyTimeSpanFunc(IntPtr handle_span, ref IntPtr copy_span)
        {
            TimeSpan copy = (TimeSpan)(FromCHandle(handle_span).Target);
            copy_span = ToCHandle(copy);
        }

        private static void HttpOpenRequestFunc(ref IntPtr handle,
                                                IntPtr pstr_url, IntPtr pstr_domain, IntPtr errbuf,
                                                int bufsize)
        {
            WriteOutputStr("", errbuf, bufsize);
            string domain = Marshal.PtrToStringUni(pstr_domain);
            string url = Marshal.PtrToStringUni(pstr_url);

            string apiUrl = domain + "/" + url;
            try
            {
                HttpWebRequest wq = (HttpWebRequest)WebRequest.Create(apiUrl);
                wq.Method = "POST";

                handle = ToCHandle(wq);
            }
            catch (NotSupportedException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (System.Security.SecurityException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (UriFormatException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            catch (ArgumentNullException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
        }

        private static void HttpCloseRequestFunc(IntPtr handle)
        {
            // Frees the handle only, leaving the request object to the garbage collector once
            // nothing else refers to it.
            FromCHandle(handle).Free();
        }

        /// <summary>
        /// Sends the file at pstr_path as the POST body. Its bytes go out unchanged under a
        /// multipart/form-data content type naming pstr_boundary, so the file must already hold a
        /// multipart body built with that same boundary.
        /// </summary>
        private static void HttpSendRequestFunc(IntPtr handle,
                                                IntPtr pstr_path,
                                                IntPtr pstr_domain, IntPtr pstr_useragent,
                                                IntPtr pstr_boundary,
                                                IntPtr errbuf, int bufsize)
        {
            WriteOutputStr("", errbuf, bufsize);
            try
            {
                HttpWebRequest wq = (HttpWebRequest)(FromCHandle(handle).Target);

                string domain = Marshal.PtrToStringUni(pstr_domain);
                string path = Marshal.PtrToStringUni(pstr_path);
                string useragent = Marshal.PtrToStringUni(pstr_useragent);
                string boundarystr = Marshal.PtrToStringUni(pstr_boundary);
                string contenttype = "multipart/form-data; boundary=";
                contenttype += boundarystr;

                wq.ContentType = contenttype;
                wq.UserAgent = useragent;
                wq.Host = domain;
                wq.KeepAlive = true;
                var noCachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                wq.CachePolicy = noCachePolicy;

                // The whole file is read into memory and ContentLength set from the bytes read
                // before GetRequestStream, since HttpWebRequest rejects a change to that length
                // once the request has started.
                using (BinaryReader sourceReader = new BinaryReader(System.IO.File.OpenRead(path), System.Text.Encoding.UTF8))
                {
                    var len = (int)sourceReader.BaseStream.Length;
                    Byte[] buf = new Byte[len];
                    var size = sourceReader.Read(buf, 0, len);
                    sourceReader.Close();
                    wq.ContentLength = size;
                    using (System.IO.Stream requestStream = wq.GetRequestStream())
                    {
                        requestStream.Write(buf, 0, buf.Length);
                        requestStream.Close();
                    }
                }
            }
            catch (WebException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
        }

        /// <summary>
        /// Waits for the response, saves the body to the file at pstr_path, then reads that file
        /// back into a native buffer returned through response_handle, with its length in
        /// response_size. Only WebException becomes error text.
        /// </summary>
        private static void HttpRetrieveResponseFunc(IntPtr handle,
                                                     IntPtr pstr_path,
                                                     ref IntPtr response_handle,
                                                     IntPtr response_size,
                                                     IntPtr errbuf, int bufsize)
        {
            WriteOutputStr("", errbuf, bufsize);

            string read_path = Marshal.PtrToStringUni(pstr_path);

            HttpWebResponse response = null;
            try
            {
                HttpWebRequest wq = (HttpWebRequest)(FromCHandle(handle).Target);
                int total = 0;
                using (response = (HttpWebResponse)(wq.GetResponse()))
                {
                    // FileMode.Create with FileShare.None replaces any earlier file and blocks
                    // other access while the body is written.
                    FileStream fileStream = System.IO.File.Open(read_path, FileMode.Create, FileAccess.Write,
                                                                FileShare.None);
                    using (BinaryReader br = new BinaryReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
                    {
                        Byte[] data;
                        // Reads 4096-byte chunks until ReadBytes returns an empty array: a
                        // 10000-byte body arrives as 4096, 4096 and 1808 bytes, then the empty
                        // read ends the loop with total 10000.
                        for (;;)
                        {
                            data = br.ReadBytes(4096);
                            if (data.Length == 0)
                            {
                                break;
                            }

                            fileStream.Write(data, 0, data.Length);
                            total = total + data.Length;
                        }
                    }

                    fileStream.Close();
                }

                // The file is read back only after being closed, so every byte written is on disk
                // and the copy holds exactly total bytes.
                using (BinaryReader sourceReader = new BinaryReader(System.IO.File.OpenRead(read_path), System.Text.Encoding.UTF8))
                {
                    Byte[] buf = new Byte[total];
                    sourceReader.Read(buf, 0, total);
                    sourceReader.Close();

                    Marshal.WriteInt32(response_size, total);
                    // The native buffer is one byte larger than the data, and only total bytes are
                    // copied into it.
                    IntPtr native_mem = ProvideNativeBuffer(total + 1);
                    Marshal.Copy(buf, 0, native_mem, total);
                    response_handle = native_mem;
                }
            }
            catch (WebException e)
            {
                WriteOutputStr(e.ToString(), errbuf, bufsize);
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }
        }


        private static void CancelHttpSendRequestFunc(IntPtr handle)
        {
            // Abort makes a pending GetRequestStream or GetResponse on the same request throw a
            // WebException, which those callbacks turn into error text.
            HttpWebRequest wq = (HttpWebRequest)(FromCHandle(handle).Target);
            wq.Abort();
        }

        private static void GetCurrencyFunc(IntPtr currencybuf, int bufsize)
        {
            // Currency symbol of the current culture, such as "$" under en-US.
            string currency = System.Globalization.NumberFormatInfo.CurrentInfo.CurrencySymbol;
            WriteOutputStr(currency, currencybuf, bufsize);
        }

        private static void SleepMillisecsFunc(int tickcount)
        {
            System.Threading.Thread.Sleep(tickcount);
        }

        /// <summary>
        /// Keeps the counter non-negative by clearing the sign bit: int.MinValue + 5 becomes 5, so
        /// after the wrap the value restarts near zero.
        /// </summary>
        private static int ReadMillisecsCounterFunc()
        {
            int result = System.Environment.TickCount;
            if (result < 0) // TickCount wraps negative after about 25 days of uptime.
            {
                result &= int.MaxValue;
            }

            return (result);
        }

        /// <summary>
        /// Routes one named request from the library. The page comes from the handle in _main_page,
        /// and the strings are copied into managed memory first; each known name then queues its
        /// work on uiSyncContext and returns before that work runs, and an unknown name does
        /// nothing.
        /// </summary>
        private static void PostMessageFunc(IntPtr _main_page,
                                            IntPtr _msgname, IntPtr _msgcontent,
                                            IntPtr _auxstr, int _flags,
                                            IntPtr _errhandle, IntPtr _eventhandle,
                                            IntPtr errbuf, int bufsize, IntPtr retstr,
                                            IntPtr strbuf)
        {
            MainPage main_page = (MainPage)(FromCHandle(_main_page).Target);

            string msgname = Marshal.PtrToStringUni(_msgname);
            string msg_content = Marshal.PtrToStringUni(_msgcontent);
            string auxstr = "";
            string auxstr2 = "";
            int flags = _flags;

            if (_auxstr != IntPtr.Zero)
            {
                auxstr = Marshal.PtrToStringUni(_auxstr);
            }

            if (strbuf != IntPtr.Zero)
            {
                auxstr2 = Marshal.PtrToStringUni(strbuf);
            }

            if (msgname == "QuitAppMessage")
            {
                // The exit itself runs on the UI thread through the queued task.
                Task.Factory.StartNew(() =>
                {
                    Windows.UI.Xaml.Application.Current.Exit();
                    return;
                }, default(System.Threading.CancellationToken), TaskCreationOptions.PreferFairness,
                main_page.uiSyncContext);
                return;
            }

            if (msgname == "DisplayUrlMessage")
            {
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // msg_content is loaded as HTML markup through NavigateToString, not as an
                        // address.
                        main_page.webView.CoreWebView2.NavigateToString(msg_content);
                    }
                    catch (UriFormatException)
                    {
                    }
                }, default(System.Threading.CancellationToken), TaskCreationOptions.PreferFairness,
                main_page.uiSyncContext);
                return;
            }

            if (msgname == "DisplayLocalPageMessage")
            {
                Task.Factory.StartNew(() =>
                {
                    msg_content = "file:///" + msg_content;
                    main_page.webView.CoreWebView2.Navigate(msg_content);
                }, default(System.Threading.CancellationToken), TaskCreationOptions.PreferFairness,
                main_page.uiSyncContext);
                return;
            }

            if (msgname == "DisplayTempPageMessage")
            {
                Task.Factory.StartNew(() =>
                {
                    // Handled the same way as DisplayLocalPageMessage.
                    msg_content = "file:///" + msg_content;
                    main_page.webView.CoreWebView2.Navigate(msg_content);
                }, default(System.Threading.CancellationToken), TaskCreationOptions.PreferFairness,
                main_page.uiSyncContext);
                return;
            }

            if (msgname == "ShowPhotoViewerMessage")
            {
                Task.Factory.StartNew(() =>
                    {
                        // errbuf must stay valid until ShowPhotoViewer finishes, since it writes
                        // there after this method has returned; completion comes through
                        // ReportManagedResult.
                        main_page.ShowPhotoViewer(main_page, strbuf, errbuf, bufsize, retstr, _errhandle,
                                                  _eventhandle,
                                                  msg_content, auxstr, auxstr2);
                    }, default(System.Threading.CancellationToken),
                    TaskCreationOptions.PreferFairness, main_page.uiSyncContext);
                return;
            }

            if (msgname == "GetBrowserSizeMessage")
            {
                // Saved before queuing, so the task reads these values from the page rather than
                // from this call.
                main_page.sizeErrHandle = _errhandle;
                main_page.sizeEventHandle = _eventhandle;
                Task.Factory.StartNew(() =>
                {
                    double width = main_page.webView.Width;
                    double height = main_page.webView.Height;
                    if (Double.IsNaN(width)) // See the comment for SizeChanged.
                    {
                        width = main_page.webView.ActualWidth;
                        height = main_page.webView.ActualHeight;
                    }

                    // Packs the size into one int, width in the low 16 bits and height times 65536
                    // above it: a 600 by 880 view gives 600 + 880 * 65536 = 57672280. A width of
                    // 65536 or more would spill into the height part.
                    int _width = (int)width;
                    int _height = (int)height;
                    SetWaitingInt(main_page.sizeEventHandle, main_page.sizeErrHandle,
                                  _width + (_height * 65536));
                }, default(System.Threading.CancellationToken), TaskCreationOptions.PreferFairness,
                main_page.uiSyncContext);
                return;
            }

            if (msgname == "TimeoutGUISyncMessage")
            {
                // Same size computation and packing as GetBrowserSizeMessage, but the result goes
                // to DoGUISyncdTimeout with no wait handles.
                Task.Factory.StartNew(() =>
                {
                    double width = main_page.webView.Width;
                    double height = main_page.webView.Height;
                    if (Double.IsNaN(width)) // See the comment for SizeChanged.
                    {
                        width = main_page.webView.ActualWidth;
                        height = main_page.webView.ActualHeight;
                    }

                    int _width = (int)width;
                    int _height = (int)height;
                    DoGUISyncdTimeout(_width + (_height * 65536));
                }, default(System.Threading.CancellationToken), TaskCreationOptions.PreferFairness,
                main_page.uiSyncContext);
                return;
            }

            if (msgname == "DisableTabMessage")
            {
                Task.Factory.StartNew(() =>
                {
                    // flags is read as described in DisableTabs.
                    main_page.DisableTabs(main_page, flags);
                }, default(System.Threading.CancellationToken), TaskCreationOptions.PreferFairness,
                main_page.uiSyncContext);
                return;
            }

            if (msgname == "NotificationMessage")
            {
                Task.Factory.StartNew(() =>
                {
                    // Builds a toast whose only text is msg_content and shows it with the default
                    // scenario.
                    ToastContent toastContent =
                        new ToastContentBuilder().AddText(msg_content).SetToastScenario(ToastScenario.Default)
                                                 .GetToastContent();
                    ToastNotification notification = new ToastNotification(toastContent.GetXml());
                    ToastNotificationManager.CreateToastNotifier().Show(notification);
                }, default(System.Threading.CancellationToken), TaskCreationOptions.PreferFairness,
                main_page.uiSyncContext);
                return;
            }

            if (msgname == "HandoverToAppMessage")
            {
                Task.Factory.StartNew(async () =>
                {
                    try
                    {
                        // Any content containing "http" is launched as a URI; everything else is
                        // taken as a file path and opened with its default app.
                        if (msg_content.Contains("http"))
                        {
                            await Windows.System.Launcher.LaunchUriAsync(new Uri(msg_content));
                        }
                        else
                        {
                            await Windows.System.Launcher.LaunchFileAsync(
                                await Windows.Storage.StorageFile.GetFileFromPathAsync(msg_content));
                        }
                    }
                    catch (UriFormatException)
                    {
                    }
                }, default(System.Threading.CancellationToken), TaskCreationOptions.PreferFairness,
                main_page.uiSyncContext);
                return;
            }

            if (msgname == "ShowSystemSpeechSettingsMessage")
            {
                Task.Factory.StartNew(async () =>
                {
                    try
                    {
                        // Opens the system speech settings page.
                        await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:speech"));
                    }
                    catch (UriFormatException)
                    {
                    }
                }, default(System.Threading.CancellationToken), TaskCreationOptions.PreferFairness,
                main_page.uiSyncContext);
                return;
            }

            if (msgname == "TabButtonsUpdateMessage")
            {
                Task.Factory.StartNew(() =>
                {
                    // Splits msg_content at "+" into the tab labels. For "Home+Photos+Notes+More"
                    // the first three pieces end at each "+", and the fourth takes the rest, where
                    // IndexOf returns -1 and ends the loop.
                    int lastpos = 0;
                    int currentpos = -1;
                    int span = 1;
                    do
                    {
                        currentpos = msg_content.IndexOf("+", lastpos);
                        if (span == 1)
                        {
                            main_page.tabButton1.Content = msg_content.Substring(lastpos, (currentpos - lastpos));
                        }
                        else if (span == 2)
                        {
                            main_page.tabButton2.Content = msg_content.Substring(lastpos, (currentpos - lastpos));
                        }
                        else if (span == 3)
                        {
                            main_page.tabButton3.Content = msg_content.Substring(lastpos, (currentpos - lastpos));
                        }
                        else
                        {
                            main_page.tabButton4.Content = msg_content.Substring(lastpos);
                        }
                        span++;
                        lastpos = currentpos + 1;
                    } while (currentpos != -1);
                }, default(System.Threading.CancellationToken), TaskCreationOptions.PreferFairness,
                main_page.uiSyncContext);
                return;
            }

            return;
        }

        /// <summary>
        /// Copies each file at the top level of the package's Assets folder into the target folder,
        /// replacing files of the same name; subfolders are not copied. The method returns to its
        /// caller at the first await, so the library learns of the end only through
        /// ContinueInUnmanaged in the finally block, after any error text is written.
        /// </summary>
        private static async void InstallFromAssetsFunc(IntPtr _main_page, IntPtr _target_path,
                                                        IntPtr errbuf, int bufsize,
                                                        IntPtr continuation_routine)
        {
            WriteOutputStr("", errbuf, bufsize);
            try
            {
                try
                {
                    MainPage main_page = (MainPage)(FromCHandle(_main_page).Target);
                    StorageFolder targetFolder =
                        await StorageFolder.GetFolderFromPathAsync(Marshal.PtrToStringUni(_target_path));

                    StorageFolder asset_folder = await Windows.ApplicationModel.Package.Current.InstalledLocation.GetFolderAsync("Assets");
                    IReadOnlyList<StorageFile> allAssets = await asset_folder.GetFilesAsync();
                    foreach (StorageFile file in allAssets)
                    {
                        await file.CopyAsync(targetFolder, file.Name, NameCollisionOption.ReplaceExisting);
                    }
                }
                catch (ObjectDisposedException e)
                {
                    WriteOutputStr(e.ToString(), errbuf, bufsize);
                }
                catch (NotSupportedException e)
                {
                    WriteOutputStr(e.ToString(), errbuf, bufsize);
                }
                catch (System.Text.EncoderFallbackException e)
                {
                    WriteOutputStr(e.ToString(), errbuf, bufsize);
                }
                catch (OutOfMemoryException e)
                {
                    WriteOutputStr(e.ToString(), errbuf, bufsize);
                }
                catch (IOException e)
                {
                    WriteOutputStr(e.ToString(), errbuf, bufsize);
                }
            }
            finally
            {
                ContinueInUnmanaged(continuation_routine);
            }
        }

        private static void GetJpegDimensionsFunc(IntPtr imagepath, IntPtr width, IntPtr height)
        {
            // Loads the image with System.Drawing.Bitmap and writes its pixel width and height
            // into the two int pointers.
            var myBitmap = new System.Drawing.Bitmap(Marshal.PtrToStringUni(imagepath));
            Marshal.WriteInt32(width, myBitmap.Width);
            Marshal.WriteInt32(height, myBitmap.Height);
        }

        /// <summary>
        /// Returns at the first await; the outcome is written to errbuf and then
        /// continuation_routine is called. A false result, including the case where the image
        /// already fits and nothing is written, gives "Error resizing jpeg".
        /// </summary>
        private static async void ResizeJpegFunc(IntPtr origpath, IntPtr compressed_path, int new_wid,
                                                 int new_hgt,
                                                 IntPtr errbuf, int bufsize,
                                                 IntPtr continuation_routine)
        {
            var inpath = Marshal.PtrToStringUni(origpath);
            var outpath = Marshal.PtrToStringUni(compressed_path);
            var ret = await ResizeJpeg(inpath, outpath, new_wid, new_hgt, errbuf, bufsize);
            if (ret)
            {
                WriteOutputStr("", errbuf, bufsize);
            }
            else
            {
                WriteOutputStr("Error resizing jpeg", errbuf, bufsize);
            }

            ContinueInUnmanaged(continuation_routine);
        }

        /// <summary>
        /// Returns true only after writing a scaled copy to outpath, which must already exist since
        /// it is opened with GetFileFromPathAsync. Returns false without writing when the image
        /// already fits both limits, and on any caught exception.
        /// </summary>
        public static async Task<bool> ResizeJpeg(string inpath, string outpath, int req_width, int req_height,
                                                  IntPtr errbuf, int bufsize)
        {
            try
            {
                var sampleFile = await StorageFile.GetFileFromPathAsync(inpath);
                var buffer = await FileIO.ReadBufferAsync(sampleFile);
                var fileSize = buffer.Length;
                // The file's bytes are copied into memory so the decoder reads from a stream that
                // does not keep the input file open.
                Stream stream = new MemoryStream(buffer.ToArray(0, (int)fileSize));
                IRandomAccessStream fileStream = stream.AsRandomAccessStream();
                BitmapDecoder bmpDecoder = await BitmapDecoder.CreateAsync(fileStream);
                if ((bmpDecoder.PixelHeight <= req_height) && (bmpDecoder.PixelWidth <= req_width))
                {
                    return false;
                }

                using (fileStream)
                {
                    InMemoryRandomAccessStream memStream = new InMemoryRandomAccessStream();
                    double width_factor = ((double)req_width) / bmpDecoder.PixelWidth;
                    double height_factor = ((double)req_height) / bmpDecoder.PixelHeight;
                    // The smaller factor keeps the aspect ratio and fits both limits: 4000 by 3000
                    // into 1000 by 1000 gives factors 0.25 and 0.333, so 0.25 and a 1000 by 750
                    // result.
                    double factor = Math.Min(width_factor, height_factor);
                    uint new_height = (uint)Math.Floor(bmpDecoder.PixelHeight * factor);
                    uint new_width = (uint)Math.Floor(bmpDecoder.PixelWidth * factor);
                    // Transcoding keeps the decoder's image format and applies only the scaling
                    // set below.
                    var bmpEncoder =
                        await BitmapEncoder.CreateForTranscodingAsync(memStream, bmpDecoder);
                    bmpEncoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Linear;
                    bmpEncoder.BitmapTransform.ScaledHeight = new_height;
                    bmpEncoder.BitmapTransform.ScaledWidth = new_width;
                    await bmpEncoder.FlushAsync();
                    // Rewinds to the start so the whole encoded image is read out.
                    memStream.Seek(0);
                    byte[] pixels = new byte[memStream.Size];
                    await memStream.ReadAsync(pixels.AsBuffer(), (uint)memStream.Size, InputStreamOptions.None);
                    var file = await StorageFile.GetFileFromPathAsync(outpath);
                    await FileIO.WriteBytesAsync(file, pixels);
                    return (true);
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                return (false);
            }
            catch (System.UnauthorizedAccessException)
            {
                return (false);
            }
            catch (System.ArgumentNullException)
            {
                return (false);
            }
            catch (System.NotSupportedException)
            {
                return (false);
            }
            catch (ArgumentOutOfRangeException)
            {
                return (false);
            }
            catch (System.ObjectDisposedException)
            {
                return (false);
            }
            catch (System.InvalidOperationException)
            {
                return (false);
            }
            catch (System.ArgumentException)
            {
                return (false);
            }
        }

        private static int StrToIntFunc(IntPtr str)
        {
            string text = Marshal.PtrToStringUni(str);
            // Convert.ToInt32 on a string returns 0 for null and throws on text that is not a
            // whole number.
            return Convert.ToInt32(text);
        }

        private static uint StrToUIntFunc(IntPtr str)
        {
            string text = Marshal.PtrToStringUni(str);
            return Convert.ToUInt32(text);
        }

        private static Double StrToDblFunc(IntPtr str)
        {
            string text = Marshal.PtrToStringUni(str);
            // Parsed with the current culture, so the decimal separator depends on it: "1,5" reads
            // as 1.5 under a culture that uses commas.
            return Convert.ToDouble(text);
        }

        private static void UnzipFunc(IntPtr filepath, IntPtr destpath)
        {
            string zipPath = Marshal.PtrToStringUni(filepath);
            string extractPath = Marshal.PtrToStringUni(destpath);

            try
            {
                // Extracts with overwrite on; a missing zip file is ignored silently, while other
                // errors propagate.
                System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extractPath, true);
            }
            catch (System.IO.FileNotFoundException)
            {
            }
        }

        /// <summary>
        /// Reads handles out of a List&lt;IntPtr&gt;, such as the one CreateVoicesEnumerationFunc
        /// builds.
        /// </summary>
        private static int GetNextListHandleFunc(IntPtr handle, int index, ref IntPtr output_handle)
        {
            List<IntPtr> handles = (List<IntPtr>)(FromCHandle(handle).Target);
            if (index < handles.Count)
            {
                output_handle = handles[index];
                return (1);
            }

            return (0);
        }

        /// <summary>
        /// Allocates a normal GCHandle that keeps o alive until Free is called; value types such as
        /// DateTime are boxed, so the handle refers to a copy. The integer form is what crosses to
        /// native code.
        /// </summary>
        private static IntPtr ToCHandle(Object o)
        {
            GCHandle h = GCHandle.Alloc(o);
            return (GCHandle.ToIntPtr(h));
        }

        /// <summary>
        /// Valid only for integers made by ToCHandle and not yet freed.
        /// </summary>
        private static GCHandle FromCHandle(IntPtr h)
        {
            return GCHandle.FromIntPtr(h);
        }

        /// <summary>
        /// Writes msge into a native buffer of destsize UTF-16 characters, cutting it to destsize -
        /// 1 characters and adding a NUL. With destsize 5, "hello world" becomes "hell" plus NUL,
        /// five characters copied.
        /// </summary>
        private static void WriteOutputStr(string msge, IntPtr destination, int destsize)
        {
            int len = msge.Length;
            if (len > destsize - 1)
            {
                msge = msge.Substring(0, destsize - 1);
                len = destsize - 1;
            }

            msge = msge + "\0";
            Marshal.Copy(msge.ToCharArray(), 0, destination, len + 1);
        }

        private void InitGUI()
        {
            // Must run on the UI thread, because it captures that thread's scheduler for
            // PostMessageFunc.
            uiSyncContext = TaskScheduler.FromCurrentSynchronizationContext();

            var coreWindow = Windows.UI.Xaml.Window.Current.CoreWindow;
            coreWindow.SizeChanged += mainPage_SizeChanged;

            int desired_width = 600;
            int desired_height = 950;
            // Sets a 400 by 600 minimum and asks for a 600 by 950 window, both for this launch and
            // later ones.
            ApplicationView.GetForCurrentView().SetPreferredMinSize(new Size(400, 600));
            ApplicationView.PreferredLaunchViewSize = new Size(desired_width, desired_height);
            ApplicationView.PreferredLaunchWindowingMode = ApplicationViewWindowingMode.PreferredLaunchViewSize;
            ApplicationView.GetForCurrentView().TryResizeView(new Size(desired_width, desired_height));

            // The below makes sure resizing is allowed on a folding device. But the first attempt at it 
            // does not seem to always reliably set the size. We just repeat it twice.
            ApplicationView.GetForCurrentView().TryResizeView(new Size(desired_width, desired_height));
            // Attempt the below only after TryResizeView() above seems to have completed.
            Rect rect = Windows.UI.Xaml.Window.Current.Bounds;
            // The same 70-pixel reserve that mainPage_SizeChanged applies.
            webView.Width = rect.Width;
            webView.Height = rect.Height - 70;
            return;
        }

        private void ConnectTabEvents()
        {
            tabButton1.Click += TabButtonClicked;
            tabButton2.Click += TabButtonClicked;
            tabButton3.Click += TabButtonClicked;
            tabButton4.Click += TabButtonClicked;
        }

        private void TabButtonClicked(object sender, RoutedEventArgs eventArgs)
        {
            // Buttons are compared by identity with sender; a sender matching none leaves 0.
            int tabWhich = 0;
            if (sender.Equals(tabButton1))
            {
                tabWhich = 1;
            }
            else if (sender.Equals(tabButton2))
            {
                tabWhich = 2;
            }
            else if (sender.Equals(tabButton3))
            {
                tabWhich = 3;
            }
            else if (sender.Equals(tabButton4))
            {
                tabWhich = 4;
            }

            MainTabChange(tabWhich);
            return;
        }

        private void InitSpeech()
        {
            // Speech callbacks are registered here, after the page loads, not in the constructor.
            // mediaPlayer and speechSynth are static and created below, and SpeakFunc depends on
            // them.
            createVoicesEnumerationDelegate = CreateVoicesEnumerationFunc;
            RegisterCreateVoicesEnumerationDelegate(createVoicesEnumerationDelegate);

            speakDelegate = SpeakFunc;
            RegisterSpeakDelegate(speakDelegate);

            mediaPlayer = new MediaPlayer();
            // This handler is what resumes the library after speech playback ends.
            mediaPlayer.MediaEnded += mediaPlayer_MediaEnded;
            speechSynth = new SpeechSynthesizer();
        }

        private static void LogOutputFunc(IntPtr _str)
        {
            // Reads the argument as an ANSI string and writes it to debug output.
            string line = Marshal.PtrToStringAnsi(_str);
            System.Diagnostics.Debug.WriteLine(line);
        }

        private async void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // CoreWebView2 exists only after EnsureCoreWebView2Async completes, so its events are
            // attached after the await. The page handle is registered before InitGUI captures
            // uiSyncContext; tab events and speech follow.
            await webView.EnsureCoreWebView2Async();
            webView.CoreWebView2.NavigationStarting += webView_NavigationStarting;
            webView.CoreWebView2.DOMContentLoaded += webView_DOMContentLoaded;

            RegisterMainActivityMakeApp(ToCHandle(this));
            InitGUI();
            ConnectTabEvents();
            InitSpeech();
        }

        /// <summary>
        /// Shows the photo at msg_content in a dialog titled auxstr and waits until the user closes
        /// it. Success or failure, the finally block reports through ReportManagedResult, with
        /// errbuf empty on success or holding the exception text.
        /// </summary>
        private async void ShowPhotoViewer(MainPage main_page,
                                     IntPtr _strbuf, IntPtr _errbuf, int _bufsize, IntPtr _retstr,
                                     IntPtr _errhandle, IntPtr _eventhandle,
                                     string msg_content, string auxstr, string auxstr2)
        {
            WriteOutputStr("", _errbuf, _bufsize);
            try
            {
                StorageFile photo = await StorageFile.GetFileFromPathAsync(msg_content);
                var bitmap = new Windows.UI.Xaml.Media.Imaging.BitmapImage();
                using (IRandomAccessStream stream = await photo.OpenReadAsync())
                {
                    await bitmap.SetSourceAsync(stream);
                }

                ContentDialog viewer = new ContentDialog();
                viewer.Title = auxstr;
                viewer.Content = new Image() { Source = bitmap };
                viewer.CloseButtonText = "Close";
                await viewer.ShowAsync();
            }
            catch (FileNotFoundException e)
            {
                WriteOutputStr(e.ToString(), _errbuf, _bufsize);
            }
            catch (UnauthorizedAccessException e)
            {
                WriteOutputStr(e.ToString(), _errbuf, _bufsize);
            }
            catch (System.ArgumentException e)
            {
                WriteOutputStr(e.ToString(), _errbuf, _bufsize);
            }
            catch (COMException e)
            {
                WriteOutputStr(e.ToString(), _errbuf, _bufsize);
            }
            finally
            {
                ReportManagedResult(_errbuf, _bufsize, _eventhandle, _errhandle);
            }
        }

        private void DisableTabs(MainPage main_page, int flags)
        {
            // flags 0 disables all four tabs; any other value enables them all and, for 1 to 4,
            // then disables that one. flags 2 leaves tabs 1, 3 and 4 enabled; flags 5 enables all
            // four.
            bool state = flags != 0;
            main_page.tabButton4.IsEnabled = state;
            main_page.tabButton3.IsEnabled = state;
            main_page.tabButton2.IsEnabled = state;
            main_page.tabButton1.IsEnabled = state;
            switch (flags)
            {
                case 1:
                    main_page.tabButton1.IsEnabled = false;
                    break;
                case 2:
                    main_page.tabButton2.IsEnabled = false;
                    break;
                case 3:
                    main_page.tabButton3.IsEnabled = false;
                    break;
                case 4:
                    main_page.tabButton4.IsEnabled = false;
                    break;
            }
        }

        static MediaPlayer mediaPlayer;
        /// <summary>
        /// Holds only one continuation; a second SpeakFunc before playback ends replaces it, and
        /// MediaEnded resumes with the newer one.
        /// </summary>
        static IntPtr speechContinuationRoutine;


        static SpeechSynthesizer speechSynth;

        /// <summary>
        /// handle comes back wrapping a List&lt;IntPtr&gt;, one handle per requested language code.
        /// </summary>
        public delegate void CreateVoicesEnumerationDelegate(IntPtr _required_codes, ref IntPtr handle);

        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterCreateVoicesEnumerationDelegate(CreateVoicesEnumerationDelegate callback);

        CreateVoicesEnumerationDelegate createVoicesEnumerationDelegate;

        /// <summary>
        /// Takes space-separated language codes and returns a handle to a list with one handle per
        /// code, each wrapping the display names of installed voices whose Language equals that
        /// code exactly. "en-US fr-FR" gives two inner lists, and a code without voices yields an
        /// empty one; inner and outer handles each need freeing.
        /// </summary>
        private static void CreateVoicesEnumerationFunc(IntPtr _required_codes, ref IntPtr handle)
        {
            string required_codes = Marshal.PtrToStringUni(_required_codes);
            string[] codes = required_codes.Split(" ");
            var allVoices = Windows.Media.SpeechSynthesis.SpeechSynthesizer.AllVoices;
            List<IntPtr> voiceLists = new List<IntPtr>();
            for (int i = 0; i < codes.Length; i++)
            {
                List<string> voiceNames = new List<string>();
                string lang = codes[i];
                for (int j = 0; j < allVoices.Count; j++)
                {
                    var thisVoice = allVoices[j];
                    if (thisVoice.Language == lang)
                    {
                        voiceNames.Add(thisVoice.DisplayName);
                    }
                }

                voiceLists.Add(ToCHandle(voiceNames));
            }

            handle = ToCHandle(voiceLists);
        }

        /// <summary>
        /// voice_idstr is a comma-separated text whose first and third fields SpeakFunc reads.
        /// </summary>
        public delegate void SpeakDelegate (IntPtr phrase, IntPtr voice_idstr, int percentage_speed,
                                                         int percentage_volume, IntPtr continuation_routine);

        [DllImport("Teltetec.dll", CallingConvention = CallingConvention.Winapi,
                   CharSet = CharSet.Unicode)]
        public static extern void RegisterSpeakDelegate(SpeakDelegate callback);

        SpeakDelegate speakDelegate;

        /// <summary>
        /// Splits voice_idstr at commas: field 0 is the display name, field 2 the language, and
        /// field 1 is unused. "Voice A,x,en-US" selects the installed voice with that name and
        /// language; if none matches, the synthesizer keeps its previous voice.
        /// </summary>
        private static async void SpeakFunc(IntPtr phrase, IntPtr voice_idstr,
                                                               int percentage_speed, int percentage_volume,
                                                               IntPtr continuation_routine)
        {
            speechContinuationRoutine = continuation_routine;
            string text = Marshal.PtrToStringUni(phrase);
            string voice_idstr_raw = Marshal.PtrToStringUni(voice_idstr);
            string[] fields = voice_idstr_raw.Split(",");
            string display_name = "";
            string language = "";

            for (int k = 0; k < fields.Length; k++)
            {
                if (k == 0)
                {
                    display_name = fields[k];
                }
                else if (k == 2)
                {
                    language = fields[k];
                }
            }

            // Percentages become factors: speed 150 gives 1.5 and anything under 50 is raised to
            // 0.5, while volume 80 gives 0.8 with no clamp.
            var speed = percentage_speed / 100.0;
            var vol = percentage_volume / 100.0;
            if (speed < .5)
            {
                speed = .5;
            }

            speechSynth.Options.SpeakingRate = speed;
            speechSynth.Options.AudioVolume = vol;
            for (int i = 0; i < SpeechSynthesizer.AllVoices.Count; i++)
            {
                var voice = SpeechSynthesizer.AllVoices[i];
                if (voice.DisplayName == display_name && voice.Language == language)
                {
                    speechSynth.Voice = voice;
                    break;
                }
            }

            // The method returns to its caller at the first await; playback starts on the main
            // view's dispatcher, and the library resumes only when mediaPlayer_MediaEnded fires.
            var stream = await speechSynth.SynthesizeTextToStreamAsync(text);
            await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                                           Windows.UI.Core.CoreDispatcherPriority.Normal,
                                           () =>
                                           {
                                               // Player volume stays at full; loudness comes from
                                               // the synthesizer's AudioVolume set above.
                                               mediaPlayer.Volume = 1;
                                               mediaPlayer.Source =
                                                   MediaSource.CreateFromStream(stream, stream.ContentType);
                                               mediaPlayer.Play();
                                           }).AsTask();
        }

        private void mediaPlayer_MediaEnded(MediaPlayer player, Object args)
        {
            // Resumes the library with the continuation stored by the latest SpeakFunc.
            ContinueInUnmanaged(speechContinuationRoutine);
        }
    }
}
