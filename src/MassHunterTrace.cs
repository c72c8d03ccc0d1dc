/*
 * Configures tracing to a new timestamped log file by writing settings under a fixed registry key,
 * then later switches tracing off and may delete the file. StartTrace and the thread that EndTrace
 * launches share traceOn, path and oldPath under one lock. Starting while a trace is on moves the
 * running file into oldPath, so the next EndTrace handles only that earlier file and leaves the
 * new trace running.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.IO;
using System.Threading;

namespace RFMassHunterS
{
    public class MassHunterTrace
    {
        private const string KeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Agilent\Cerity\Trace";
        private static object TraceLock = new object();

        private volatile bool traceOn = false;
        private volatile string path = "";
        /// <summary>
        /// File of a trace replaced by a later StartTrace while still on; empty when there is none.
        /// </summary>
        private volatile string oldPath = "";

        public void StartTrace(string dir)
        {
            lock (TraceLock)
            {
                if (traceOn)
                    oldPath = path;

                // Replace invalid characters with empty strings.
                // Sortable timestamp without dashes or colons, e.g. 2020-01-02T03:04:05 becomes
                // 20200102T030405.
                string sortable = Regex.Replace(DateTime.Now.ToString("s"), "[-:]", "");

                // With dir D and stamp S this gives D\MassHunter_trace_S.log.
                path = dir + "\\MassHunter_trace_" + sortable + ".log";

                Registry.SetValue(KeyName, "ProcessId", "0");
                Registry.SetValue(KeyName, "TraceFile", path);
                Registry.SetValue(KeyName, "TraceKey", "* Sigbuf RealTimePlot SpectrumControl DataStoreServer ISP PEAKFIND MTCALC qtofui_Acq");
                Registry.SetValue(KeyName, "TraceLevel", "9");
                Registry.SetValue(KeyName, "WriteHeapStatus", "0");
                Registry.SetValue(KeyName, "WriteMemUsage", "0");
                Registry.SetValue(KeyName, "WriteResourceCount", "0");
                Registry.SetValue(KeyName, "WriteToDebug", "0");
                Registry.SetValue(KeyName, "WriteToFile", "1");
                traceOn = true;
                // TraceFlag is written after the file, key and level values, so those are already
                // set when it switches on.
                Registry.SetValue(KeyName, "TraceFlag", "1");
            }
        }

        public void EndTrace(bool save = false)
        {
            // Runs on its own thread because stopping sleeps for seconds; the caller returns at
            // once and sees no result.
            Thread t = new Thread(EndTraceThread);
            t.Start(save);
        }

        private void EndTraceThread(object saveObject)
        {
            bool save = (bool)saveObject;
            string pathToDelete = "";
            bool deleteFlag = false;
            lock (TraceLock)
            {
                if (oldPath.Length > 0)
                {
                    pathToDelete = oldPath;
                    oldPath = "";
                    deleteFlag = (!save && pathToDelete.Length > 0);
                }
                else
                {
                    pathToDelete = path;
                    // With traceOn false no trace is running, so nothing is deleted.
                    deleteFlag = (traceOn && !save && pathToDelete.Length > 0);

                    // This wait is inside the lock, so a StartTrace call made meanwhile blocks
                    // until tracing is off.
                    Thread.Sleep(1000);
                    // A registry failure is ignored and leaves traceOn true.
                    try
                    {
                        Registry.SetValue(KeyName, "TraceFlag", "0");
                        Registry.SetValue(KeyName, "WriteToFile", "0");
                        traceOn = false;
                    }
                    catch
                    {
                    }
                }
            }

            if (deleteFlag)
            {
                // Give MH some time to finish writing.
                Thread.Sleep(2000);
                // A failed delete waits 200 ms and tries again, a success breaks out, and after 50
                // failures, about 10 s, the file stays.
                for (int i = 0; i < 50; ++i)
                {
                    try
                    {
                        File.Delete(pathToDelete);
                    }
                    catch
                    {
                        Thread.Sleep(200);
                        continue;
                    }
                    break;
                }
            }
        }
    }
}
