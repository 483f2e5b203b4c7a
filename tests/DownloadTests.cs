/*
 * Drives CustomDownloadManager through the same Download call the browser makes, and reads a throw
 * as a refused link and a normal return as a taken one. Settings are staged either by writing cfg
 * files beside the tested assembly through WithCfg, which deletes them afterwards, or by setting
 * and then removing a registry value under the current user. One test serves a real body from a
 * local HttpListener and waits for the file beside the DLL. The others point at port 1, so a taken
 * link's downloader fails at once.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace CustDMExt
{
    // One class, so that no two tests share the cfg files and the registry value at once.
    public class DownloadTests
    {
        /// <summary>
        /// The folder of the assembly under test, where the tests place cfg files and expect
        /// downloads to land.
        /// </summary>
        private static readonly string dllDir = Path.GetDirectoryName(typeof(CustomDownloadManager).Assembly.Location);

        // Nothing listens on port 1, so the downloader started for a taken link ends at once.
        private const string Unserved = "http://127.0.0.1:1/";

        /// <summary>
        /// Only the moniker carries data; the other arguments are null or zero, as in the browser
        /// example.
        /// </summary>
        private static void Offer(string url)
        {
            IDownloadManager manager = new CustomDownloadManager();
            manager.Download(new UrlMoniker(url), null, 0, 0, IntPtr.Zero, null, null, 0);
        }

        private static void Refused(string url)
        {
            // ThrowsAny accepts any exception type, so these checks do not depend on which
            // exception the add-in raises.
            Assert.ThrowsAny<Exception>(() => Offer(url));
        }

        /// <summary>
        /// The finally block removes the file even when the action fails an assertion, so later
        /// checks run without it.
        /// </summary>
        private static void WithCfg(string name, string text, Action action)
        {
            string path = Path.Combine(dllDir, name);
            File.WriteAllText(path, text);
            try
            {
                action();
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void TakenLinkIsDownloadedBesideTheDll()
        {
            // Binding to port 0 makes the system pick a free port, which is released again for
            // HttpListener to use.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            byte[] body = Encoding.UTF8.GetBytes("served body");
            // The offered URL's last segment is "my%20file.txt" once escaped, which the downloader
            // unescapes to this name.
            string saved = Path.Combine(dllDir, "my file.txt");
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // Only one request is answered, which is all a single download needs.
                listener.BeginGetContext(result =>
                {
                    HttpListenerContext context = listener.EndGetContext(result);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }, null);
                try
                {
                    Offer("http://127.0.0.1:" + port + "/files/my file.txt");
                    // The download runs in another process after Offer returns, so this polls for
                    // up to 300 × 100 ms = 30 s. The length check keeps a partly written file from
                    // being read.
                    for (int i = 0; i < 300 && !(File.Exists(saved) && new FileInfo(saved).Length == body.Length); i++)
                    {
                        Thread.Sleep(100);
                    }
                    Assert.Equal("served body", File.ReadAllText(saved));
                }
                finally
                {
                    File.Delete(saved);
                }
            }
        }

        [Fact]
        public void SchemesAndHttpsSetting()
        {
            Offer("ftp://127.0.0.1:1/a.zip");
            Refused("gopher://127.0.0.1:1/a.zip");
            Refused("files/a.zip");
            Refused("https://127.0.0.1:1/a.zip");
            // With HttpsEnabled=True in CustDMExt.cfg, the same https link that was refused above
            // is taken.
            WithCfg("CustDMExt.cfg", "HttpsEnabled=True\n", () => Offer("https://127.0.0.1:1/a.zip"));
            // Only True or False may stand there; anything else refuses every link.
            WithCfg("CustDMExt.cfg", "HttpsEnabled=yes\n", () => Refused(Unserved + "a.zip"));
        }

        [Fact]
        public void UrlRulesFromTheDownloadersCfg()
        {
            // The value holds an include pattern, then an exclude pattern. So a.zip is taken,
            // a.txt fails the include pattern, and secret.zip is refused by the exclude pattern
            // even though it ends in .zip.
            WithCfg("VisualWget.cfg", "DefDlUrlRegexps=\\.zip$ secret\n", () =>
            {
                Offer(Unserved + "a.zip");
                Refused(Unserved + "a.txt");
                Refused(Unserved + "secret.zip");
            });
            // An empty include pattern takes every link that no exclude pattern matches.
            WithCfg("VisualWget.cfg", "DefDlUrlRegexps=\"\" secret\n", () =>
            {
                Offer(Unserved + "a.txt");
                Refused(Unserved + "secret.txt");
            });
        }

        [Fact]
        public void UrlRulesFromTheRegistryWithoutCfg()
        {
            const string key = "Software\\ExampleVendor\\VisualWget\\2.0";
            // Registry.SetValue creates the key if needed. The exclude pattern here is the empty
            // "", and the test expects this value to be read when no VisualWget.cfg exists.
            Registry.SetValue("HKEY_CURRENT_USER\\" + key, "DefDlUrlRegexps", "\\.zip$ \"\"");
            try
            {
                Offer(Unserved + "a.zip");
                Refused(Unserved + "a.txt");
            }
            finally
            {
                // Opened writable so that only the value is deleted; the key itself stays.
                using (RegistryKey opened = Registry.CurrentUser.OpenSubKey(key, true))
                {
                    opened.DeleteValue("DefDlUrlRegexps");
                }
            }
        }
    }
}
