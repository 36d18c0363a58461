/*
 * Runs an external program with no window, in the folder of the running assembly, blocks until it
 * exits and returns its exit code. Standard output is read line by line on a background thread.
 * Each non-empty line is added to a buffer and then passed to OutputDataReceive subscribers. The
 * buffer keeps growing across calls to Do on the same instance and is read through Output.
 * Subscribe before calling Do to receive lines as they arrive.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.IO;

namespace APS400nServer.Net.Application
{
    class CommandLineProcess
    {
        public delegate void OutputDataReceiveHandler(object sender, DataReceivedEventArgs data);

        private OutputDataReceiveHandler handler;

        public event OutputDataReceiveHandler OutputDataReceive
        {
            add
            {
                // Adds the subscriber without a lock. It builds a combined delegate from the
                // current snapshot, and CompareExchange stores it only if the field still holds
                // that snapshot. Otherwise it retries with the newer value, so a concurrent add is
                // not lost.
                OutputDataReceiveHandler dlgCurrent = handler;
                OutputDataReceiveHandler dlg;
                do
                {
                    dlg = dlgCurrent;
                    OutputDataReceiveHandler dlgNew = (OutputDataReceiveHandler)System.Delegate.Combine(dlg, value);
                    dlgCurrent = System.Threading.Interlocked.CompareExchange(ref this.handler, dlgNew, dlg);

                } while (dlgCurrent != dlg);
            }
            remove
            {
                // Same retry loop as add, but Delegate.Remove takes the subscriber out of the
                // snapshot.
                OutputDataReceiveHandler dlgCurrent = handler;
                OutputDataReceiveHandler dlg;
                do
                {
                    dlg = dlgCurrent;
                    OutputDataReceiveHandler dlgNew = (OutputDataReceiveHandler)System.Delegate.Remove(dlg, value);
                    dlgCurrent = System.Threading.Interlocked.CompareExchange(ref this.handler, dlgNew, dlg);

                } while (dlgCurrent != dlg);
            }
        }

        public int Do(string filename, string arguments)
        {
            try
            {
                Process pCmd = new Process();

                pCmd.StartInfo.FileName = filename;
                pCmd.StartInfo.Arguments = arguments;

                pCmd.StartInfo.RedirectStandardOutput = false;
                pCmd.StartInfo.WorkingDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                pCmd.StartInfo.UseShellExecute = false;
                pCmd.StartInfo.CreateNoWindow = true;
                pCmd.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;


                //实时捕获控制台的输出信息

                pCmd.StartInfo.RedirectStandardOutput = true;

                //添加处理资料的方法

                pCmd.OutputDataReceived += new DataReceivedEventHandler(pCmd_OutputDataReceived);

                pCmd.Start();

                //开启异步读取操作

                pCmd.BeginOutputReadLine();

                // With no timeout, this overload also waits until the asynchronously read output
                // has been handled, so Output is complete when Do returns.
                pCmd.WaitForExit();

                int nExitCode = pCmd.ExitCode;
                pCmd.Dispose();

                return nExitCode;
            }
            catch
            {
                throw;
            }
        }

        //实时捕获控制台的输出信息

        private void pCmd_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                // Lines are appended with no separator, so Output holds every line joined end to
                // end.
                sbOutput.Append(e.Data);

                if (handler != null)
                {
                    handler(this, e);  //将此刻接收到的单行信息暴露在事件外面，以方便实时处理该行数据
                }
            }
        }

        private StringBuilder sbOutput = new StringBuilder();

        public string Output
        {
            get { return sbOutput.ToString(); }
        }
    }
}
