/*
 * Runs the Windows Forms application with Form1 as its main window. If the message loop throws,
 * the exception is written to a log file and then thrown again.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace callisto
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                 Application.Run(new Form1());
            }
            catch (Exception f)
            {
                 DumpException(f);
                 throw f;
            }
        }

        /// <summary>
        /// Builds a report with the local date and time, a version line, the message and the stack
        /// trace. It then creates dumplog.txt, or appends to it if the file already exists. The
        /// name is relative, so it resolves against the process's current directory.
        /// </summary>
        static void DumpException(Exception e)
        {
            string contents = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + "\r\n";
            contents += "version: 1.4.5\r\n";
            contents += "exception: " + e.Message + "\r\n";
            contents += "trace: " + e.StackTrace + "\r\n";
            contents += "-+-+- report ends -+-+-\r\n";

            // Any error while writing is swallowed, so Main still reaches its rethrow.
            try
            {
                if (!File.Exists("dumplog.txt"))
                {
                    using (StreamWriter sw = File.CreateText("dumplog.txt"))
                    {
                        sw.Write(contents);
                    }
                }
                else
                {
                    using (StreamWriter sw = File.AppendText("dumplog.txt"))
                    {
                        sw.Write(contents);
                    }
                }
            }
            catch {}
        }
    }
}
