/*
 * Tests ManagedClass2 through IDLHttpsVideos against an HttpListener on a free loopback port that
 * the test itself runs. Each request goes to whatever delegate is in m_handler at that moment, so
 * a test sets the handler before it calls the downloader. WriteTask writes the INI task and a
 * pre-sized output file, and it also switches the handler to ServeData. Buffer hands out
 * zero-padded unmanaged char buffers that Dispose frees, and the tests read these buffers back to
 * see the progress the downloader wrote into them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace AVGOMDFcbk2.Tests
{
    // One class, so no two tests run in parallel: ManagedClass2 keeps its cookies in a static field
    public class ManagedClass2Tests : IDisposable
    {
        /// <summary>
        /// The data is 50000 bytes that repeat every 251 bytes. Offsets such as 20000 are not
        /// multiples of 251, so a byte written at the wrong place fails the comparison.
        /// </summary>
        private static readonly byte[] s_data = Enumerable.Range(0, 50000).Select(i => (byte)(i * 7 % 251)).ToArray();

        private readonly IDLHttpsVideos m_dl = new ManagedClass2();
        private readonly HttpListener m_listener = new HttpListener();
        private readonly List<IntPtr> m_buffers = new List<IntPtr>();
        /// <summary>
        /// Each test instance gets its own directory, and Dispose deletes it along with everything
        /// inside.
        /// </summary>
        private readonly string m_dir = Directory.CreateTempSubdirectory().FullName;
        private readonly string m_url;
        private Action<HttpListenerContext> m_handler;

        public ManagedClass2Tests()
        {
            // Binding to port 0 lets the system pick a free port. The probe is then stopped so
            // that HttpListener can take that port through m_url.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            m_url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            m_listener.Prefixes.Add(m_url);
            m_listener.Start();
            // Serve is started and never awaited, so it keeps accepting requests for as long as
            // the listener is open.
            Task.Run(Serve);
        }

        public void Dispose()
        {
            m_listener.Close();
            m_buffers.ForEach(Marshal.FreeHGlobal);
            Directory.Delete(m_dir, true);
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext ctx = await m_listener.GetContextAsync();
                // Each request runs on its own task, so the downloader can hold one response open
                // while another request is accepted.
                _ = Task.Run(() =>
                {
                    try
                    {
                        m_handler(ctx);
                        ctx.Response.Close();
                    }
                    catch (Exception)
                    {
                        // the client may close before the whole body is sent
                    }
                });
            }
        }

        private static void Reply(HttpListenerContext ctx, byte[] body)
        {
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }

        // Serves s_data, from N on for "Range: bytes=N-", chunked under /chunked
        private static void ServeData(HttpListenerContext ctx)
        {
            string sRange = ctx.Request.Headers["Range"];
            // The substring skips "bytes=" and the trailing '-' is trimmed, so "bytes=20000-"
            // gives 20000. Only open-ended ranges are parsed.
            int iFrom = sRange == null ? 0 : int.Parse(sRange.Substring(6).TrimEnd('-'));
            ctx.Response.StatusCode = sRange == null ? 200 : 206;
            // A chunked reply carries no Content-Length, which is why the length-only request for
            // it expects -1.
            if (ctx.Request.Url.AbsolutePath == "/chunked")
                ctx.Response.SendChunked = true;
            else
                ctx.Response.ContentLength64 = s_data.Length - iFrom;
            // The body always runs from iFrom to the end of the data. The server never limits it
            // to the segment, so stopping at the segment's end is left to the downloader.
            ctx.Response.OutputStream.Write(s_data, iFrom, s_data.Length - iFrom);
        }

        // A zero-filled char buffer holding s, as the native caller hands it in
        private unsafe char* Buffer(string s)
        {
            // Padding to 64 chars leaves room for the downloader to write a longer progress string
            // in place. The zero fill keeps that string terminated.
            IntPtr p = Marshal.StringToHGlobalUni(s.PadRight(64, '\0'));
            // The pointer is kept so that Dispose can free it.
            m_buffers.Add(p);
            return (char*)p;
        }

        // Writes the task's INI file and a file at the full length for its segments
        private string WriteTask(string sPath)
        {
            string sIni = Path.Combine(m_dir, "task.ini");
            File.WriteAllText(sIni, "[task]\ndlurl=" + m_url + sPath + "\nfilename=" + Path.Combine(m_dir, "out.bin") + "\n");
            // The file is sized to the full length in advance, as the caller does before starting
            // segments, so that each segment can write at its own offset.
            using (FileStream file = File.Create(Path.Combine(m_dir, "out.bin")))
                file.SetLength(s_data.Length);
            m_handler = ServeData;
            return sIni;
        }

        [Fact]
        public void CopyStreamCopiesPastItsBuffer()
        {
            MemoryStream output = new MemoryStream();
            // A 50000-byte source means a copy that stops after a single read of any smaller
            // buffer would fail the comparison.
            m_dl.CopyStream(new MemoryStream(s_data), output);
            Assert.Equal(s_data, output.ToArray());
        }

        [Fact]
        public void OpenOneURLCapturesCookiesThenPostsWithThem()
        {
            m_handler = ctx =>
            {
                if (ctx.Request.Url.AbsolutePath == "/login")
                {
                    // The second request must send this cookie back. That proves cookies are kept
                    // between separate OpenOneURL calls.
                    ctx.Response.Headers.Add("Set-Cookie", "sid=abc");
                    Reply(ctx, Encoding.ASCII.GetBytes("hello"));
                    return;
                }
                string sBody = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                Reply(ctx, Encoding.ASCII.GetBytes(ctx.Request.HttpMethod + "|" + ctx.Request.Headers["Cookie"] + "|" + ctx.Request.UserAgent + "|" + sBody));
            };
            string sFile = Path.Combine(m_dir, "answer.txt");

            // "hello" is 5 bytes, and the call returns that byte count.
            Assert.Equal(5, m_dl.OpenOneURL(m_url + "login", sFile, "", 0));
            long lSaved = m_dl.OpenOneURL(m_url + "post", sFile, "a=1&b=2", 1);

            string[] parts = File.ReadAllText(sFile).Split('|');
            Assert.Equal(new FileInfo(sFile).Length, lSaved);
            Assert.Equal("POST", parts[0]);
            Assert.Equal("sid=abc", parts[1]);
            Assert.Contains("Firefox/10.0.2", parts[2]);
            Assert.Equal("a=1&b=2", parts[3]);
        }

        [Fact]
        public void OpenOneURLSavesThePageOverALongerFileAndFailsOn404()
        {
            m_handler = ctx =>
            {
                if (ctx.Request.Url.AbsolutePath == "/missing")
                    ctx.Response.StatusCode = 404;
                else
                    Reply(ctx, Encoding.ASCII.GetBytes("0123456789"));
            };
            string sFile = Path.Combine(m_dir, "page.html");
            File.WriteAllText(sFile, new string('x', 100));

            // The 100-byte file shrinks to the 10-byte page, so saving replaces the old content
            // instead of writing over its start.
            Assert.Equal(10, m_dl.OpenOneURL(m_url + "page", sFile, "", 2));
            Assert.Equal("0123456789", File.ReadAllText(sFile));
            Assert.Equal(-1, m_dl.OpenOneURL(m_url + "missing", sFile, "", 2));
        }

        [Fact]
        public unsafe void LengthOnlyReturnsContentLengthOrMinusOne()
        {
            // An empty third argument asks only for the length: 50000 comes from Content-Length,
            // and the chunked reply gives -1.
            Assert.Equal(s_data.Length, m_dl.Download1TaskOrGetLength(WriteTask("data"), "task", "", Buffer(""), Buffer("0")));
            Assert.Equal(-1, m_dl.Download1TaskOrGetLength(WriteTask("chunked"), "task", "", Buffer(""), Buffer("0")));
        }

        [Fact]
        public unsafe void TwoSegmentsFillTheFileAtTheirOffsets()
        {
            string sIni = WriteTask("data");
            char* first = Buffer("50000,0,20000,0,1");
            char* second = Buffer("50000,20000,30000,0,2");

            // The calls run one after the other, and each one returns only once its segment is
            // written.
            m_dl.Download1TaskOrGetLength(sIni, "task", "1", first, Buffer("0"));
            m_dl.Download1TaskOrGetLength(sIni, "task", "2", second, Buffer("0"));

            Assert.Equal(s_data, File.ReadAllBytes(Path.Combine(m_dir, "out.bin")));
            // The fourth field grows from 0 to the segment length, 20000 here and 30000 for the
            // second segment.
            Assert.Equal("50000,0,20000,20000,1", new string(first));
            Assert.Equal("50000,20000,30000,30000,2", new string(second));
        }

        [Fact]
        public unsafe void ExitStopsTheSegmentAfterItsFirstChunk()
        {
            char* trans = Buffer("50000,0,50000,0,1");

            // The exit flag is already '1' when the call starts.
            m_dl.Download1TaskOrGetLength(WriteTask("data"), "task", "1", trans, Buffer("1"));

            long lBegin = long.Parse(new string(trans).Split(',')[3]);
            // Some bytes arrived but not all of them, so the segment stopped part way through.
            Assert.InRange(lBegin, 1, s_data.Length - 1);
        }

        [Fact]
        public unsafe void ZeroLengthWaitsUntilTheCallerStoresItOrExits()
        {
            string sIni = WriteTask("data");
            // "00000" reads as 0; one stored character turns it into 50000
            IntPtr trans = (IntPtr)Buffer("50000,0,00000,0,1");
            IntPtr exit = (IntPtr)Buffer("0");
            IntPtr stopTrans = (IntPtr)Buffer("50000,0,00000,0,1");
            IntPtr stop = (IntPtr)Buffer("0");
            Thread download = new Thread(() => m_dl.Download1TaskOrGetLength(sIni, "task", "1", (char*)trans, (char*)exit));
            // It is a background thread, so if it never returned it would not keep the test
            // process alive.
            Thread stopped = new Thread(() => m_dl.Download1TaskOrGetLength(sIni, "task", "1", (char*)stopTrans, (char*)stop)) { IsBackground = true };
            download.Start();
            stopped.Start();

            Thread.Sleep(1000);
            // After a second, both threads are still waiting because the segment length still
            // reads 0.
            Assert.True(download.IsAlive && stopped.IsAlive);
            ((char*)stop)[0] = '1';
            Assert.True(stopped.Join(10000));
            ((char*)trans)[8] = '5';

            // Index 8 is the first digit of "00000", since "50000,0," is 8 chars long. Storing '5'
            // there makes the length 50000, and the waiting download then fetches the whole file.
            Assert.True(download.Join(10000));
            Assert.Equal(s_data, File.ReadAllBytes(Path.Combine(m_dir, "out.bin")));
        }
    }
}
