/*
 * Downloads a URL to a local file, taking the URL, destination path and an optional timeout in
 * milliseconds from the command line. A zero or absent timeout runs a blocking download. Otherwise
 * an asynchronous download is started, and Main waits up to the timeout on a shared event that the
 * completion handler sets. Any exception is printed.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Threading;

namespace DownloadUrl
{
    class Program
    {
        static WebClient m_Client = null;
        static ManualResetEvent m_DownloadCompleted = new ManualResetEvent(false); 

        static void Main(string[] args)
        {
            try
            {
                if (args.Length < 2)
                {
                    Console.WriteLine("Arguments missing");
                    return;
                }

                string  strUrl = args[0];
                string  strDest = args[1];
                int     nTimeout = 0;

                // A timeout is read only when there are exactly three arguments. A non-numeric
                // value throws and is printed by the catch.
                if (args.Length == 3)
                {
                    nTimeout = Convert.ToInt32(args[2]);
                }

                m_Client = new WebClient();

                if (nTimeout == 0)
                {
                    m_Client.DownloadFile(strUrl, strDest);
                }
                else
                {
                    m_DownloadCompleted.Reset();
                    // The handler is attached before the download starts, so its completion signal
                    // cannot be missed.
                    m_Client.DownloadFileCompleted += DownloadFileCompleted;

                    m_Client.DownloadFileAsync(new Uri(strUrl), strDest);

                    // The result of WaitOne is ignored, so a timeout lets Main return with no
                    // message.
                    m_DownloadCompleted.WaitOne(nTimeout);
                }
            }
            catch (System.Exception exc)
            {
                Console.WriteLine(exc.Message);
            }
        }

        private static void DownloadFileCompleted(
            object sender, 
            AsyncCompletedEventArgs e)
        {
            // Signalled on success, error or cancel alike; an error is printed as Main prints its own.
            if (e.Error != null)
            {
                Console.WriteLine(e.Error.Message);
            }
            m_DownloadCompleted.Set();
        }
    }
}
