// Stand-in for the downloader program that CustomDownloadManager starts beside CustDMExt.dll: it
// downloads the one URL it is given into its working folder, named after the URL's last segment.
using System;
using System.IO;
using System.Net;

namespace CustDMExt
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Uri uri = new Uri(args[0]);
            string path = Path.GetFullPath(Uri.UnescapeDataString(uri.Segments[uri.Segments.Length - 1]));
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(uri, path);
            }
            Console.WriteLine(args[0] + " saved as " + path);
        }
    }
}
