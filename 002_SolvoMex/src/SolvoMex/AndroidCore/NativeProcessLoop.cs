/*
 * Keeps an external program running on a worker thread. Start launches one loop, which removes the
 * pid file if present, starts the program with its output drained and raises ProcessStartNewEvent.
 * With check_running on, it then waits for the program to exit and starts it again; with it off,
 * the loop only sleeps in five-second steps. Stop clears the flag and the subscribers, aborts the
 * worker and kills the current program. The runing flag, the proc handle and the event are shared
 * between the caller's thread and the worker.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace SolvoMex.AndroidCore
{
    class NativeProcessLoop
    {
        /// <summary>
        /// Loop flag that LoopWork checks on every pass and Stop clears.
        /// </summary>
        private bool runing = false;
        private Thread RunThread;
        /// <summary>
        /// The running child; null tells the next pass of LoopWork to start a new one.
        /// </summary>
        private Process proc;

        private string _filename = "";
        private string _args = "";
        /// <summary>
        /// An empty path skips the delete-before-start step.
        /// </summary>
        private string _pid_file = "";
        /// <summary>
        /// When false, proc is never reset to null, so the program is started once and not
        /// restarted after it exits.
        /// </summary>
        private bool _check_running = true;
        public delegate void ProcessStartNewDelegate();
        public event ProcessStartNewDelegate ProcessStartNewEvent;

        public NativeProcessLoop(string filename, string args, string pid_file,bool check_running=true)
        {
            _filename = filename;
            _args = args;
            _pid_file = pid_file;
            _check_running = check_running;
        }

        /// <summary>
        /// 启动循环服务
        /// </summary>
        public void Start()
        {
            // The flag is set before the null check, so a second Start reuses the existing worker
            // instead of creating another.
            runing = true;
            if (RunThread == null)
            {
                RunThread = new Thread(LoopWork);
                RunThread.Start();
            }
        }

        /// <summary>
        /// 停止循环服务
        /// </summary>
        public void Stop()
        {
            runing = false;
            if (ProcessStartNewEvent != null)
            {
                // Dropping subscribers keeps a start already in progress from notifying listeners
                // after Stop.
                ProcessStartNewEvent = null;
            }
            if (RunThread != null)
            {
                try
                {
                    RunThread.Abort();
                }
                catch
                {
                }
                RunThread = null;
            }
            try
            {
                // Runs after the flag is cleared and the worker aborted; a program that has
                // already exited makes Kill throw, and that is swallowed.
                proc?.Kill();
            }
            catch
            {
            }
        }



        /// <summary>
        /// 执行命令
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        private Process Exec(string filename, string args)
        {
            Process proc = new Process();
            //设定程序路径，并设定工作目录
            proc.StartInfo.WorkingDirectory = NativeManager.NativeInfoSaveDirectory;
            // Redirecting the output streams requires UseShellExecute to be false.
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.FileName = filename;
            proc.StartInfo.Arguments = args;
            proc.StartInfo.RedirectStandardOutput = true;//将输出重定向
            proc.StartInfo.RedirectStandardError = true;
            proc.Start();
            // The output is read and dropped, so a helper that writes much never blocks on a full
            // pipe.
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();


            return proc;
        }


        /// <summary>
        /// 循环执行指定命令
        /// </summary>
        private void LoopWork()
        {
            while (runing)
            {
                if (proc == null)
                {
                    // A leftover pid file is removed before each start; if the delete fails, the
                    // start goes ahead anyway.
                    if (!String.IsNullOrEmpty(_pid_file))
                    {
                        if (File.Exists(_pid_file))
                        {
                            try
                            {
                                File.Delete(_pid_file);
                            }
                            catch
                            {
                                //File in using by another process?
                            }
                        }
                    }
                    proc = Exec(_filename, _args);
                    if (proc != null)
                    {
                        // Read once, as Stop may clear the event from another thread meanwhile.
                        ProcessStartNewDelegate startNew = ProcessStartNewEvent;
                        if (startNew != null)
                        {
                            startNew();
                        }
                    }
                }
                // WaitForExit blocks this thread until the child ends. The handle is then released
                // and nulled, so the next pass restarts the program at once, without sleeping.
                if (proc != null && _check_running)
                {
                    proc.WaitForExit();
                    proc.Dispose();
                    proc = null;
                }
                else
                {
                    // Reached when no process is running or checking is off; the stop flag is
                    // rechecked every 5 seconds.
                    Thread.Sleep(5000);
                }

            }
        }

    }

}
