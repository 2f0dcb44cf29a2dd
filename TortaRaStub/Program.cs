/*
 * Starts a configured web server with a hidden window and runs the configured TortaRa executable,
 * passing it the command file named by the first argument. The stub waits for TortaRa to exit and
 * then closes the server. Before the server starts, any running processes with the server's
 * executable name are shut down. On any exception, the user sees a message box and a ".response"
 * file is written beside the command file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using TortaRaStub.Properties;

namespace TortaRaStub
{
    static class Program
    {
        /// <summary>
        /// Holds the unquoted first argument so that ProcessException can build the response file
        /// path from it.
        /// </summary>
        private static string commandFile;

        static void Main(string[] args)
        {
            // Relative settings such as the default "TortaRa.exe" resolve against the executable's
            // folder, whatever directory the stub was launched from.
            Environment.CurrentDirectory = new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName;
            using (Process tortara = new Process())
                using (Process webServer = new Process())
                {
                    try
                    {
                        // If no argument is given, this throws before the field is set, so
                        // ProcessException writes a file named just ".response" in the
                        // executable's folder.
                        commandFile = args[0];
                        CheckExistingWebServerInstance();
                        StartWebServer(webServer);
                        // The quotes are added only after commandFile is captured, so a path with
                        // spaces reaches TortaRa as one argument while the response path stays
                        // unquoted.
                        args[0] = "\"" + args[0] + "\"";
                        RunTortaRa(args, tortara);
                        CloseWebServer(webServer);
                    }
                    catch (Exception exception)
                    {
                        ProcessException(exception);
                    }
                    finally
                    {
                        // Also runs after a failure. If the server was never started, HasExited
                        // throws and CloseWebServer swallows the exception.
                        CloseWebServer(webServer);
                    }
                }
        }

        private static void CheckExistingWebServerInstance()
        {
            var settings = Settings.Default;
            var webserverFile = new FileInfo(settings.WebServerPath);
            // For example, "Portable Asp.Net Web Server.exe" becomes "Portable Asp.Net Web
            // Server", which is the name GetProcessesByName matches.
            var webserverProcName = webserverFile.Name.Replace(webserverFile.Extension, string.Empty);
            var procs = Process.GetProcessesByName(webserverProcName);

            foreach (var process in procs)
            {
                CloseWebServer(process);
            }
        }

        private static void ProcessException(Exception ex)
        {
            var message = string.Format("TortaRaTestStub failed, reason: -\r\n{0}", ex.Message);
            MessageBox.Show(message, "(Unexpected Exception)", MessageBoxButtons.OK, MessageBoxIcon.Error);

            using (StreamWriter sw = new StreamWriter(commandFile + ".response"))
            {
                sw.AutoFlush = true;
                // X4 pads to at least four hex digits, so an HResult of 0x80070002 is written as
                // "80070002".
                sw.WriteLine("Status Code: 0x{0} (Unexpected)", ex.HResult.ToString("X4"));
                sw.WriteLine("ErrorDetails: Unexpected Exception");
                sw.WriteLine("Description: " + message);
                sw.Close();
            }
        }

        /// <summary>
        /// Attempt to close the web serve wind process cleanly, otherwise terminate the process
        /// </summary>
        /// <param name="webServer"></param>
        static void CloseWebServer(Process webServer)
        {
            try
            {
                // Treats a null or already finished process as nothing to do.
                if (webServer != null && !webServer.HasExited)
                {
                    // CloseMainWindow returns false when no main window message could be sent, and
                    // then the process is killed.
                    if (!webServer.CloseMainWindow())
                    {
                        webServer.Kill();
                    }
                }
            }
            catch { }
        }

        private static void RunTortaRa(string[] args, Process tortara)
        {
            var settings = Settings.Default;

            if (!File.Exists(settings.TortaRaFilePath))
            {
                throw new FileNotFoundException(string.Format("Could not locate {0}", settings.TortaRaFilePath));
            }
            ProcessStartInfo startInfo = new ProcessStartInfo(settings.TortaRaFilePath, args[0]);
            tortara.StartInfo = startInfo;
            tortara.Start();
            // Blocks until TortaRa exits, so the server stays up for the whole run.
            tortara.WaitForExit();
        }

        private static void StartWebServer(Process webServer)
        {
            var settings = Settings.Default;

            if (!File.Exists(settings.WebServerPath))
            {
                throw new FileNotFoundException(string.Format("Could not locate Web Server {0}", settings.WebServerPath));
            }
            var webServerLocation = new FileInfo(settings.WebServerPath).DirectoryName;
            ProcessStartInfo startInfo = new ProcessStartInfo(settings.WebServerPath);
            startInfo.WorkingDirectory = webServerLocation;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            webServer.StartInfo = startInfo;
            webServer.Start();
            // Waits up to 10000 ms for the server to reach an idle message loop. On timeout, the
            // exception goes to ProcessException and the finally block closes the server.
            if (!webServer.WaitForInputIdle(10000))
            {
                throw new TimeoutException("Starting of the Web Sever did not respond in timely manner");
            }
        }
    }
}
