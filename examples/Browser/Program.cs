// Does the browser's part, which can't run here: it offers each URL on its command line to the
// add-in, as the browser does for each download, and says whether the add-in took it.
using System;

namespace CustDMExt
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            foreach (string url in args)
            {
                IDownloadManager manager = new CustomDownloadManager();
                try
                {
                    manager.Download(new UrlMoniker(url), null, 0, 0, IntPtr.Zero, null, null, 0);
                    Console.WriteLine("taken: " + url);
                }
                catch (Exception e)
                {
                    // The browser downloads a refused link itself.
                    Console.WriteLine("refused: " + url + " (" + e.GetType().Name + ")");
                }
            }
        }
    }
}
