/*
 * Routes Trace output to a log file beside the process executable. StartListening builds a pair of
 * helpers and adds a DelegateTraceListener to the calling domain's Trace.Listeners. That listener
 * is built with the helper's Write as its delegate, and Write forwards to the parent helper's
 * RemoteWrite, which calls Trace.Write again. The listener itself appends each message to "<main
 * module path>.log" when that file exists and discards every error, so tracing does not throw into
 * the traced code.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace NorreZo.Infrastructure
{
    public class CrossDomainTraceHelper : MarshalByRefObject
    {
        /// <summary>
        /// Target of the forwarded writes; set once by Register.
        /// </summary>
        CrossDomainTraceHelper _parentDomain;

        public CrossDomainTraceHelper()
        {
        }

        /// <summary>
        /// Both instances are created in the calling domain, so the parent reference points to a
        /// local object.
        /// </summary>
        public static void StartListening()
        {
            var traceHelper = new CrossDomainTraceHelper();
            traceHelper.Register(new CrossDomainTraceHelper());
        }

        /// <summary>
        /// A null lease keeps a remoted helper alive until its domain unloads.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        void Register(CrossDomainTraceHelper parentDomain)
        {
            _parentDomain = parentDomain;
            var traceListener = new DelegateTraceListener(Write);
            // Trace.Listeners is per domain, so this listener only sees Trace calls made in the
            // domain that ran StartListening.
            Trace.Listeners.Add(traceListener);
        }

        void Write(string message)
        {
            _parentDomain.RemoteWrite(message);
        }

        void RemoteWrite(string message)
        {
            Trace.Write(message);
        }
    }
    
    //A TraceListener that appends the output to the process's log file if that file exists

    public class DelegateTraceListener : TraceListener
    {
        
        Action<string> _write;

        public DelegateTraceListener(Action<string> write)
        {
            _write = write;
        }

        /// <summary>
        /// Any exception from logging is swallowed, so a failed log write cannot break the caller.
        /// </summary>
        public override void Write(string message)
        {
            try
            {
                this.WriteLogFileIfExists(message);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Appending Environment.NewLine makes each WriteLine produce one prefixed log line.
        /// </summary>
        public override void WriteLine(string message)
        {
            Write(message + System.Environment.NewLine);
        }


        public void WriteLogFileIfExists(string text)
        {
            try
            {
                using (var process = Process.GetCurrentProcess())
                {
                    // For an executable host.exe the log is host.exe.log in the same folder. The
                    // file is never created here, so logging stays off until that file exists.
                    var logFileName = process.MainModule.FileName + ".log";
                    if(File.Exists(logFileName))
                    {
                        try
                        {
                            // Every call gets its own prefix of local time, process id, managed
                            // thread id and thread name; the name is empty for unnamed threads.
                            File.AppendAllText(logFileName, string.Format("[{0},PID:{1},TID:{2},TName:{3}]:{4}", 
                                                                              DateTime.Now,
                                                                              process.Id,
                                                                              System.Threading.Thread.CurrentThread.ManagedThreadId, 
                                                                              System.Threading.Thread.CurrentThread.Name, 
                                                                              text));
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // On access denial it waits between 0 and 50 ms, because NextDouble is
                            // below 1 and the ceiling of 50 times it lies in 0..50, and then drops
                            // this message without retrying.
                            System.Threading.Thread.Sleep((int)(Math.Ceiling(new Random().NextDouble() * 50)));
                        }
                    }
                }

            }
            catch (Exception)
            {
            }
        }
    }
}
