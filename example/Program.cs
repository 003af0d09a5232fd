using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace AVGOMDFcbk2.Example
{
    /// <summary>
    /// Plays the native downloader's part: downloads URL into FILE in two segments on two threads.
    /// </summary>
    unsafe class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: Example URL FILE");
                return;
            }
            IDLHttpsVideos dl = new ManagedClass2();
            string sInifile = Path.GetTempFileName();
            File.WriteAllText(sInifile, "[task]\ndlurl=" + args[0] + "\nfilename=" + args[1] + "\n");
            IntPtr pExit = Buffer("0");

            long lLength = dl.Download1TaskOrGetLength(sInifile, "task", "", (char*)Buffer(""), (char*)pExit);
            if (lLength < 0)
            {
                Console.WriteLine(args[0] + " gives no length; nothing is downloaded");
                File.Delete(sInifile);
                return;
            }
            using (FileStream file = File.Create(args[1]))
                file.SetLength(lLength);

            // Segment 1 takes the first half, segment 2 the rest: "total,need,length,begin,number"
            long lHalf = lLength / 2;
            long[] lSegment = { lHalf, lLength - lHalf };
            IntPtr[] sTransData = { Buffer(lLength + ",0," + lHalf + ",0,1"), Buffer(lLength + "," + lHalf + "," + lSegment[1] + ",0,2") };
            Thread[] threads = new Thread[2];
            for (int i = 0; i < threads.Length; i++)
            {
                int iSegment = i;
                // A segment of length 0 has nothing to fetch, and would wait for a length
                threads[i] = new Thread(() =>
                {
                    if (lSegment[iSegment] > 0)
                        dl.Download1TaskOrGetLength(sInifile, "task", (iSegment + 1).ToString(), (char*)sTransData[iSegment], (char*)pExit);
                });
                threads[i].Start();
            }
            foreach (Thread thread in threads)
                thread.Join();

            Console.WriteLine("length " + lLength);
            foreach (IntPtr p in sTransData)
                Console.WriteLine(Marshal.PtrToStringUni(p));
            File.Delete(sInifile);
        }

        // A char buffer as the native caller holds it, zero-filled, with room for the progress
        static IntPtr Buffer(string s)
        {
            return Marshal.StringToHGlobalUni(s.PadRight(64, '\0'));
        }
    }
}
