// Stand-in for SeasideResearch.LibCurlNet, a .NET wrapper of libcurl that no package registry
// serves. It holds only the members that WpfFTP calls and hands each call on to the system's
// libcurl (libcurl.so.4, Debian's libcurl4) through P/Invoke. Option, info and code values are
// libcurl's own, from curl.h. Option values are passed as C longs, so it needs an LP64 system.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SeasideResearch.LibCurlNet
{
    /// <summary>
    /// The kinds of text that libcurl hands to a debug function.
    /// </summary>
    public enum CURLINFOTYPE
    {
        CURLINFO_TEXT = 0, CURLINFO_HEADER_IN, CURLINFO_HEADER_OUT, CURLINFO_DATA_IN,
        CURLINFO_DATA_OUT, CURLINFO_SSL_DATA_IN, CURLINFO_SSL_DATA_OUT
    }

    /// <summary>
    /// The result codes of libcurl, in curl.h's order.
    /// </summary>
    public enum CURLcode
    {
        CURLE_OK = 0, CURLE_UNSUPPORTED_PROTOCOL, CURLE_FAILED_INIT, CURLE_URL_MALFORMAT,
        CURLE_NOT_BUILT_IN, CURLE_COULDNT_RESOLVE_PROXY, CURLE_COULDNT_RESOLVE_HOST,
        CURLE_COULDNT_CONNECT, CURLE_WEIRD_SERVER_REPLY, CURLE_REMOTE_ACCESS_DENIED,
        CURLE_FTP_ACCEPT_FAILED, CURLE_FTP_WEIRD_PASS_REPLY, CURLE_FTP_ACCEPT_TIMEOUT,
        CURLE_FTP_WEIRD_PASV_REPLY, CURLE_FTP_WEIRD_227_FORMAT, CURLE_FTP_CANT_GET_HOST,
        CURLE_HTTP2, CURLE_FTP_COULDNT_SET_TYPE, CURLE_PARTIAL_FILE, CURLE_FTP_COULDNT_RETR_FILE,
        CURLE_OBSOLETE20, CURLE_QUOTE_ERROR, CURLE_HTTP_RETURNED_ERROR, CURLE_WRITE_ERROR,
        CURLE_OBSOLETE24, CURLE_UPLOAD_FAILED, CURLE_READ_ERROR, CURLE_OUT_OF_MEMORY,
        CURLE_OPERATION_TIMEDOUT, CURLE_OBSOLETE29, CURLE_FTP_PORT_FAILED,
        CURLE_FTP_COULDNT_USE_REST, CURLE_OBSOLETE32, CURLE_RANGE_ERROR, CURLE_HTTP_POST_ERROR,
        CURLE_SSL_CONNECT_ERROR, CURLE_BAD_DOWNLOAD_RESUME, CURLE_FILE_COULDNT_READ_FILE,
        CURLE_LDAP_CANNOT_BIND, CURLE_LDAP_SEARCH_FAILED, CURLE_OBSOLETE40,
        CURLE_FUNCTION_NOT_FOUND, CURLE_ABORTED_BY_CALLBACK, CURLE_BAD_FUNCTION_ARGUMENT,
        CURLE_OBSOLETE44, CURLE_INTERFACE_FAILED, CURLE_OBSOLETE46, CURLE_TOO_MANY_REDIRECTS,
        CURLE_UNKNOWN_OPTION, CURLE_SETOPT_OPTION_SYNTAX, CURLE_OBSOLETE50, CURLE_OBSOLETE51,
        CURLE_GOT_NOTHING, CURLE_SSL_ENGINE_NOTFOUND, CURLE_SSL_ENGINE_SETFAILED, CURLE_SEND_ERROR,
        CURLE_RECV_ERROR, CURLE_OBSOLETE57, CURLE_SSL_CERTPROBLEM, CURLE_SSL_CIPHER,
        CURLE_PEER_FAILED_VERIFICATION, CURLE_BAD_CONTENT_ENCODING, CURLE_OBSOLETE62,
        CURLE_FILESIZE_EXCEEDED, CURLE_USE_SSL_FAILED, CURLE_SEND_FAIL_REWIND,
        CURLE_SSL_ENGINE_INITFAILED, CURLE_LOGIN_DENIED, CURLE_TFTP_NOTFOUND, CURLE_TFTP_PERM,
        CURLE_REMOTE_DISK_FULL, CURLE_TFTP_ILLEGAL, CURLE_TFTP_UNKNOWNID, CURLE_REMOTE_FILE_EXISTS,
        CURLE_TFTP_NOSUCHUSER, CURLE_OBSOLETE75, CURLE_OBSOLETE76, CURLE_SSL_CACERT_BADFILE,
        CURLE_REMOTE_FILE_NOT_FOUND, CURLE_SSH, CURLE_SSL_SHUTDOWN_FAILED, CURLE_AGAIN,
        CURLE_SSL_CRL_BADFILE, CURLE_SSL_ISSUER_ERROR, CURLE_FTP_PRET_FAILED, CURLE_RTSP_CSEQ_ERROR,
        CURLE_RTSP_SESSION_ERROR, CURLE_FTP_BAD_FILE_LIST, CURLE_CHUNK_FAILED,
        CURLE_NO_CONNECTION_AVAILABLE, CURLE_SSL_PINNEDPUBKEYNOTMATCH, CURLE_SSL_INVALIDCERTSTATUS,
        CURLE_HTTP2_STREAM, CURLE_RECURSIVE_API_CALL, CURLE_AUTH_ERROR, CURLE_HTTP3,
        CURLE_QUIC_CONNECT_ERROR, CURLE_PROXY, CURLE_SSL_CLIENTCERT, CURLE_UNRECOVERABLE_POLL
    }

    public enum CURLoption
    {
        CURLOPT_URL = 10002,
        CURLOPT_READFUNCTION = 20012,
        CURLOPT_VERBOSE = 41,
        CURLOPT_NOPROGRESS = 43,
        CURLOPT_UPLOAD = 46,
        CURLOPT_DEBUGFUNCTION = 20094,
        CURLOPT_FTP_CREATE_MISSING_DIRS = 110,
        CURLOPT_INFILESIZE_LARGE = 30115,
        CURLOPT_USE_SSL = 119,
        CURLOPT_USERNAME = 10173,
        CURLOPT_PASSWORD = 10174,
        CURLOPT_XFERINFOFUNCTION = 20219,
    }

    public enum CURLINFO
    {
        CURLINFO_RESPONSE_CODE = 0x200002,
        CURLINFO_OS_ERRNO = 0x200019,
        CURLINFO_SPEED_UPLOAD_T = 0x60000A,
    }

    /// <summary>
    /// Values of CURLOPT_USE_SSL.
    /// </summary>
    public enum CURLusessl
    {
        CURLUSESSL_ALL = 3
    }

    /// <summary>
    /// One libcurl easy handle. SetOpt takes a string, a number, a bool, an enum value or one of
    /// the delegates below, as the option needs.
    /// </summary>
    public class Easy : IDisposable
    {
        /// <summary>
        /// Fills buffer with up to count bytes and returns how many it filled; 0 ends the upload.
        /// </summary>
        public delegate int ReadFunction(byte[] buffer, int count);

        public delegate void DebugFunction(CURLINFOTYPE infoType, string message);

        /// <summary>
        /// Returns non-zero to abort the transfer.
        /// </summary>
        public delegate int ProgressFunction(long dlTotal, long dlNow, long ulTotal, long ulNow);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate UIntPtr NativeRead(IntPtr buffer, UIntPtr size, UIntPtr nitems, IntPtr userData);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int NativeDebug(IntPtr handle, CURLINFOTYPE type, IntPtr data, UIntPtr size, IntPtr userData);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int NativeProgress(IntPtr clientData, long dlTotal, long dlNow, long ulTotal, long ulNow);

        const string Lib = "libcurl.so.4";
        [DllImport(Lib)] static extern int curl_global_init(long flags);
        [DllImport(Lib)] static extern IntPtr curl_easy_init();
        [DllImport(Lib)] static extern void curl_easy_cleanup(IntPtr handle);
        [DllImport(Lib)] static extern CURLcode curl_easy_perform(IntPtr handle);
        [DllImport(Lib)] static extern CURLcode curl_easy_setopt(IntPtr handle, CURLoption option, long value);
        [DllImport(Lib)] static extern CURLcode curl_easy_setopt(IntPtr handle, CURLoption option, byte[] value);
        [DllImport(Lib)] static extern CURLcode curl_easy_setopt(IntPtr handle, CURLoption option, IntPtr value);
        [DllImport(Lib)] static extern CURLcode curl_easy_getinfo(IntPtr handle, CURLINFO info, ref long value);

        static Easy()
        {
            curl_global_init(3); // CURL_GLOBAL_ALL, once and before any thread makes a handle
        }

        IntPtr _handle = curl_easy_init();
        // Keeps each callback alive while libcurl holds a pointer to it.
        Delegate _read, _debug, _progress;
        byte[] _readBuffer = new byte[0];

        public CURLcode SetOpt(CURLoption option, object value)
        {
            string text = value as string;
            if (text != null)
            {
                // libcurl copies the string, so a managed, null-terminated UTF-8 copy will do.
                return curl_easy_setopt(_handle, option, Encoding.UTF8.GetBytes(text + "\0"));
            }
            ReadFunction read = value as ReadFunction;
            if (read != null)
            {
                _read = new NativeRead((buffer, size, nitems, userData) =>
                {
                    int count = (int)((ulong)size * (ulong)nitems);
                    if (_readBuffer.Length < count)
                    {
                        _readBuffer = new byte[count];
                    }
                    int filled = read(_readBuffer, count);
                    Marshal.Copy(_readBuffer, 0, buffer, filled);
                    return (UIntPtr)filled;
                });
                return curl_easy_setopt(_handle, option, Marshal.GetFunctionPointerForDelegate(_read));
            }
            DebugFunction debug = value as DebugFunction;
            if (debug != null)
            {
                _debug = new NativeDebug((handle, type, data, size, userData) =>
                {
                    byte[] bytes = new byte[(int)size];
                    Marshal.Copy(data, bytes, 0, bytes.Length);
                    debug(type, Encoding.UTF8.GetString(bytes));
                    return 0;
                });
                return curl_easy_setopt(_handle, option, Marshal.GetFunctionPointerForDelegate(_debug));
            }
            ProgressFunction progress = value as ProgressFunction;
            if (progress != null)
            {
                _progress = new NativeProgress((clientData, dlTotal, dlNow, ulTotal, ulNow) =>
                    progress(dlTotal, dlNow, ulTotal, ulNow));
                return curl_easy_setopt(_handle, option, Marshal.GetFunctionPointerForDelegate(_progress));
            }
            // Numbers, bools and enum values go to libcurl as a C long.
            return curl_easy_setopt(_handle, option, Convert.ToInt64(value));
        }

        public CURLcode Perform()
        {
            return curl_easy_perform(_handle);
        }

        /// <summary>
        /// Reads a long or curl_off_t value; both are 64 bits wide on LP64.
        /// </summary>
        public CURLcode GetInfo(CURLINFO info, ref long value)
        {
            return curl_easy_getinfo(_handle, info, ref value);
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                curl_easy_cleanup(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }
}
