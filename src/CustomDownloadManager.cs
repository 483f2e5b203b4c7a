/*
 * Implements a COM download manager that reads the URL from the moniker's display name and decides
 * whether to accept the download. The URL is accepted only if it is absolute, uses ftp or http (or
 * https when enabled), and passes the accept and exclude patterns read through Util.GetSetting. A
 * rejection is thrown as an exception, which reaches the COM caller as a failure HRESULT. An
 * accepted URL is quoted and given to an executable in the assembly's folder, which is started
 * without waiting.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace CustDMExt
{
    /// <summary>
    /// The interface derives from IUnknown only, so calls go through the vtable; the method's
    /// signature and position must match the native declaration for this IID exactly.
    /// </summary>
    [
    ComVisible(true),
    Guid("988934A4-064B-11D3-BB80-00104B35E7F9"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)
    ]
    public interface IDownloadManager
    {
        void Download(
                IMoniker pmk,
                IBindCtx pbc,
                uint dwBindVerb,
                int grfBINDF,
                IntPtr pBindInfo,
                [MarshalAs(UnmanagedType.LPWStr)] string pszHeaders,
                [MarshalAs(UnmanagedType.LPWStr)] string pszRedir,
                uint uiCP);
    }

    /// <summary>
    /// With ClassInterfaceType.None, no class interface is generated, so COM clients reach this
    /// object only through IDownloadManager.
    /// </summary>
    [
    ComVisible(true),
    ClassInterface(ClassInterfaceType.None),
    Guid("4B31AC95-6066-4D20-BE12-C947EACAFE2E")
    ]
    public class CustomDownloadManager : IDownloadManager
    {
        public void Download(
                IMoniker pmk,
                IBindCtx pbc,
                uint dwBindVerb,
                int grfBINDF,
                IntPtr pBindInfo,
                string pszHeaders,
                string pszRedir,
                uint uiCP)
        {
            String url;
            pmk.GetDisplayName(pbc, null, out url);

            // Check URI
            Uri uri = new Uri(url, UriKind.Absolute);

            // Check URI scheme
            bool badScheme = (uri.Scheme != "ftp") && (uri.Scheme != "http");
            // HttpsEnabled reads its own config file, not the file or registry used by GetSetting.
            if (Util.HttpsEnabled())
            {
                badScheme = badScheme && (uri.Scheme != "https");
            }
            if (badScheme)
            {
                throw new Exception();
            }

            // Check for file types to be downloaded
            string[] urlRegexps = Util.CmdLineArgsToArgs(Util.GetSetting("DefDlUrlRegexps", ""));
            // Even-indexed arguments are accept patterns and odd-indexed ones are exclude
            // patterns. acceptAll stays true only while every accept pattern seen is empty, so an
            // empty setting accepts every URL.
            bool acceptAll = true;
            int i;
            for (i = 0; i < urlRegexps.Length; i += 2)
            {
                String urlRule = urlRegexps[i];
                if (urlRule != "")
                {
                    Regex acceptUrlRegexp = new Regex(urlRule);
                    if (acceptUrlRegexp.IsMatch(url))
                    {
                        break;
                    }
                    else
                    {
                        acceptAll = false;
                    }
                }
            }
            // Here i has run past the end, so no non-empty accept pattern matched. For example,
            // with \.zip$ the URL a.zip breaks at i = 0, but a.exe leaves i = 2 with acceptAll
            // false and is rejected.
            if ((i >= urlRegexps.Length) && !acceptAll)
            {
                throw new Exception();
            }
            // Exclusions override acceptance. IsMatch is unanchored and case-sensitive, so any
            // match anywhere in the URL rejects it.
            for (int j = 1; j < urlRegexps.Length; j += 2)
            {
                String urlRule = urlRegexps[j];
                if (urlRule != "")
                {
                    Regex excludeUrlExp = new Regex(urlRule);
                    if (excludeUrlExp.IsMatch(url))
                    {
                        throw new Exception();
                    }
                }
            }

            // Download with VisualWget
            Process process = new Process();
            string visualWgetDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            process.StartInfo.FileName = System.IO.Path.Combine(visualWgetDir, "VisualWget.exe");
            // The URL goes to the executable as a single quoted argument.
            process.StartInfo.Arguments = Util.AddQuotes(url);
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.WorkingDirectory = visualWgetDir;
            process.Start();
            // The browser process lives long; its handle to the downloader is no longer needed.
            process.Dispose();
        }
    }
}
