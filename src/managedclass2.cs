/*
 * Downloads HTTP or HTTPS content to local files, either whole in one request or as a byte-range
 * segment written into an existing file at its own offset. OpenOneURL fetches a URL by GET or form
 * POST and saves the body; its length-only mode stores the response cookies in a static collection
 * that a later POST call sends back. Download1TaskOrGetLength reads the URL and target file from
 * an INI section, then either returns the response length or downloads one segment. The caller
 * passes segment progress in a shared character buffer of five comma-separated numbers, which is
 * read again before each write and rewritten after it; a second buffer stops the loop when it
 * holds "1".
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace AVGOMDFcbk2
{
    public interface IDLHttpsVideos
    {
        void CopyStream(System.IO.Stream input, System.IO.Stream output);

        long OpenOneURL(string sWebURL, string sDesfile, string sPostdata, int iOperation);

        unsafe long Download1TaskOrGetLength(string sInifile, string sSection, string sThread, char* sTransData, char* pExit);
    }

    public class ManagedClass2 : IDLHttpsVideos
    {
        /// <summary>
        /// Static, so it is shared by every instance and every thread; it is set only by OpenOneURL
        /// with iOperation 0 and read by iOperation 1.
        /// </summary>
        private static CookieCollection m_cookies;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section,
            string key, string val, string filePath);

        /// <summary>
        /// Used to read the "dlurl" and "filename" keys; a missing key gives the empty default.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section,
            string key, string def, StringBuilder retVal,
            int size, string filePath);

        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        public static extern int FindWindow(string lpClassName, string lpWindowName);

        [DllImport("User32.dll", EntryPoint = "MessageBox")]
        public static extern int MessageBox(int Handle, string Message, string Caption, int Type);

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int lpdwBufferLength);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int SendMessage(int hWnd, int msg, int wParam, IntPtr lParam);

        /// <summary>
        /// Copies in 1024-byte chunks until Read returns 0, and leaves both streams open and
        /// unflushed.
        /// </summary>
        public void CopyStream(System.IO.Stream input, System.IO.Stream output)
        {
            byte[] buffer = new byte[1024];
            int bytesRead;
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }
        /*************************************************************************
        功能：  	open one url,save read cookies or read saved cookies
        入口参数：	sWebURL HTTP or HTTPS url
                        sDesfile:保存到本地文件名
                        sPostdata:POST的数据
                        iOperation: 0,1,2
         *************************************************************************/
        public long OpenOneURL(string sWebURL, string sDesfile, string sPostdata, int iOperation)
        {
            try
            {
                // This is a process-wide setting, so all requests in the process can use up to 50
                // concurrent connections per host.
                ServicePointManager.DefaultConnectionLimit = 50;

                long lFilelen = 0;
                HttpWebRequest tempRequest = (HttpWebRequest)WebRequest.Create(sWebURL);

                if (iOperation == 0)
                {
                    // An empty container is attached so that the framework fills
                    // retResponse.Cookies; without a CookieContainer the response cookie
                    // collection stays empty.
                    CookieCollection outCookies = new CookieCollection();
                    tempRequest.CookieContainer = new CookieContainer();
                    tempRequest.CookieContainer.Add(outCookies);

                    HttpWebResponse retResponse = (HttpWebResponse)tempRequest.GetResponse();
                    // Only the header length is returned and the body is not read; it is -1 when
                    // the server sends no Content-Length.
                    lFilelen = retResponse.ContentLength;
                    m_cookies = retResponse.Cookies;

                    retResponse.Close();
                    tempRequest.Abort();
                    return lFilelen;
                }
                if (iOperation == 1)
                {
                    tempRequest.CookieContainer = new CookieContainer();

                    // If no iOperation 0 call has run, m_cookies is still null, Add throws, and
                    // the catch below returns -1.
                    tempRequest.CookieContainer.Add(m_cookies);

                    tempRequest.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:10.0.2) Gecko/20100101 Firefox/10.0.2";
                    tempRequest.Method = "POST";
                    tempRequest.AllowWriteStreamBuffering = true;
                    tempRequest.ProtocolVersion = HttpVersion.Version11;
                    tempRequest.AllowAutoRedirect = true;
                    tempRequest.ContentType = "application/x-www-form-urlencoded";

                    // ASCII encoding turns any non-ASCII character into '?', so sPostdata should
                    // already be URL-encoded.
                    byte[] PostData = System.Text.Encoding.ASCII.GetBytes(sPostdata);
                    tempRequest.ContentLength = PostData.Length;

                    Stream requestStream = tempRequest.GetRequestStream();

                    requestStream.Write(PostData, 0, PostData.Length);
                    requestStream.Close();
                }
                if (iOperation == 2)
                {
                    tempRequest.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:10.0.2) Gecko/20100101 Firefox/10.0.2";
                }
                using HttpWebResponse httpWebResponse = (HttpWebResponse)tempRequest.GetResponse();
                using Stream s = httpWebResponse.GetResponseStream();

                // Streams the body to sDesfile in 4 KB chunks and returns the number of bytes
                // actually written, not the header length; any other iOperation value falls
                // through here as a plain GET.
                byte[] by = new byte[4096];
                int osize;
                long lTemp =0;
                using (FileStream file = File.Create(sDesfile))
                {
                    while ((osize = s.Read(by, 0, by.Length)) > 0)
                    {
                        file.Write(by, 0, osize);
                        lTemp += osize;
                    }
                    file.Close();
                }
                s.Close();
                httpWebResponse.Close();
                tempRequest.Abort();
                return lTemp;
            }
            catch (System.Exception)
            {
            }
            // Reached after any failure, including network errors and a file that cannot be
            // created.
            return -1;
        }
        /*************************************************************************
        功能：   		下载部分文件
        入口参数：		sInifile:部分文件信息文件，sSection:段名（部分文件键名），
                        sThread: 普通URL下载时为""
                        sTransData:传输的数据，逗号分隔的5个数字
                        pExit =1:终止线程继续下载
         *************************************************************************/

        unsafe public long Download1TaskOrGetLength(string sInifile, string sSection, string sThread, char* sTransData, char* pExit)
        {
            long iTotal = 0;
            long lenNeed = 0;
            long lBeginPoint = 0;
            long lFileOnlen = 0;
            long number = 0;

            StringBuilder sUrl = new StringBuilder(1000);
            StringBuilder sFilename = new StringBuilder(200);

            GetPrivateProfileString(sSection, "dlurl", "", sUrl, sUrl.Capacity, sInifile);
            GetPrivateProfileString(sSection, "filename", "", sFilename, sFilename.Capacity, sInifile);

            string sPattern = ",";
            // new string(char*) reads up to the first null character, so the buffer must be
            // null-terminated.
            string result = new string(sTransData);
            string[] results;

            // Fields in order: iTotal, lenNeed (segment start in the file), lFileOnlen (segment
            // length), lBeginPoint (bytes already written in the segment), number; iTotal and
            // number are only written back unchanged.
            if (!sThread.Equals(""))
            {
                results = Regex.Split(result, sPattern, RegexOptions.IgnoreCase);
                iTotal = Convert.ToInt64(results[0]);
                lenNeed = Convert.ToInt64(results[1]);
                lFileOnlen = Convert.ToInt64(results[2]);
                lBeginPoint = Convert.ToInt64(results[3]);
                number = Convert.ToInt64(results[4]);
            }

            //设置http timeout
            int ntime = 45 * 1000;
            // Option 6 is applied to the WinINet process default handle with a 45-second value.
            // HttpWebRequest below does not use WinINet, so it gets the value as its own timeout.
            InternetSetOption(IntPtr.Zero, 6, (IntPtr)(&ntime), sizeof(int));

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sUrl.ToString());
            request.Timeout = ntime;

            request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:10.0.2) Gecko/20100101 Firefox/10.0.2";
            request.Credentials = new NetworkCredential("username", "password", "domain");

            // AddRange(long) asks for every byte from that offset to the end, so a resumed segment
            // continues from where it stopped.
            if (!sThread.Equals(""))
                request.AddRange(lenNeed + lBeginPoint);//指定开始字节

            using HttpWebResponse webResponse = (HttpWebResponse)request.GetResponse();
            using Stream stream = webResponse.GetResponseStream();
            // With a range request this is the length of the remaining part, not of the whole
            // resource.
            long totalLength = webResponse.ContentLength;

            // Length-only mode, used when sThread is empty: nothing is written and the INI
            // filename is not used.
            if (sThread.Equals(""))
            {
                stream.Close();
                return totalLength;
            }

            byte[] by = new byte[4096];
            int osize;
            // FileMode.Open requires that the file already exists; FileShare.ReadWrite lets other
            // segments keep it open for writing at the same time.
            using (FileStream file = File.Open(sFilename.ToString(), FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                file.Seek(lenNeed + lBeginPoint, SeekOrigin.Begin);

                while ((osize = stream.Read(by, 0, by.Length)) > 0)
                {
                    // The length is read again for every chunk so the caller can change field 2
                    // while the download runs, for example to shorten this segment.
                    result = new string(sTransData);
                    string[] sResult = Regex.Split(result, sPattern, RegexOptions.IgnoreCase);
                    lFileOnlen = Convert.ToInt64(sResult[2]);

                    if (lFileOnlen == 0)
                        System.Threading.Thread.Sleep(200);

                    // While the shared file length reads as 0, this waits in 200 ms steps and does
                    // not write, until the caller stores a non-zero length or sets pExit to "1".
                    while (lFileOnlen == 0 && new string(pExit) != "1")
                    {
                        result = new string(sTransData);
                        sResult = Regex.Split(result, sPattern, RegexOptions.IgnoreCase);
                        lFileOnlen = Convert.ToInt64(sResult[2]);
                        if (lFileOnlen == 0)
                            System.Threading.Thread.Sleep(200);
                    }
                    if (lFileOnlen == 0)
                        break;

                    // Trims the chunk to the end of the segment. Example: lBeginPoint 200,
                    // lFileOnlen 500 and a 4096-byte read give osize 300, so lBeginPoint becomes
                    // 500 and the loop ends.
                    if (lBeginPoint + osize > lFileOnlen)
                    {
                        osize = (int)(lFileOnlen - lBeginPoint);
                    }

                    file.Write(by, 0, osize);
                    lBeginPoint += osize;

                    // Writes the updated progress back into the caller's buffer without a
                    // terminating null, so the caller sees lBeginPoint grow after each chunk.
                    result = String.Format("{0:F0},{1:F0},{2:F0},{3:F0},{4:F0}", iTotal, lenNeed, lFileOnlen, lBeginPoint, number);
                    Marshal.Copy(result.ToCharArray(), 0, (IntPtr)sTransData, result.Length);

                    result = new string(pExit);
                    // Stops when the caller sets pExit to "1" or the segment is full; the rest of
                    // the response is not read.
                    if (result == "1" || lBeginPoint >= lFileOnlen)
                        break;
                }
                file.Close();
            }
            stream.Close();

            // Returns the response length rather than the number of bytes written; exceptions in
            // this method are not caught and reach the caller.
            return totalLength;
        }
    }
}
