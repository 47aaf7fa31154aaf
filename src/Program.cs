/*
 * Starts a Java application or passes a command to an instance that is already running for the
 * current Windows user. Main first creates the per-user data and log folders and then checks for
 * the user's named pipe to decide whether an instance is running. It reduces the arguments to one
 * command string, may launch javaw with the jar, and writes any remaining command over the pipe
 * before logging the reply. Log needs logDir set, so Main builds the folders before its first
 * call.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;

namespace Peig
{
    class Program
    {
        /// <summary>
        /// The server pipe carries this name, and both the running check and the client connection
        /// use it.
        /// </summary>
        public static readonly String pipeName = "PEIG_" + Environment.UserName;
        public static Boolean DEBUG = false;
        public static Boolean TS = false;

        /// <summary>
        /// These paths are filled in at the start of Main, and Log writes under logDir.
        /// </summary>
        static Environment.SpecialFolder dataPath;
        static string myPath = "";
        static string rootDataDir = "";
        static string dataDir = "";
        static string logDir = "";

        static void Main(string[] args)
        {
            dataPath = Environment.SpecialFolder.LocalApplicationData;
            myPath = AppDomain.CurrentDomain.BaseDirectory;
            rootDataDir = Environment.GetFolderPath(dataPath) + "\\PEIG";
            dataDir = rootDataDir + "\\data";
            logDir = rootDataDir + "\\log";
            
            // CreateDirectory does nothing when a folder already exists, so repeated launches are
            // harmless.
            Directory.CreateDirectory(rootDataDir);
            Directory.CreateDirectory(dataDir);
            Directory.CreateDirectory(logDir);

            Log("PEIG called.");
            Log("DEBUG=" + DEBUG );
            Log("TS=" + TS);
            // If listing the pipes throws, run keeps this value and the launcher treats the
            // instance as running.
            bool run = true;
            
            try
            {
                var names = Directory.GetFiles(@"\\.\pipe\");
                // The client counts as running if any pipe name under \\.\pipe\ ends with pipeName;
                // that name is unique per Windows user, so each user's instance is detected
                // separately.
                if (names == null || names.FirstOrDefault(x => x.EndsWith(pipeName)) == null)
                {
                    Log("PEIG is not running.");
                    run = false;
                }
            }
            catch (Exception ex)
            {
                Log(ex.StackTrace);
            }

            String send = "";
            Boolean uri = false;

            // Each recognized argument overwrites send, so the last one wins; for example, "start
            // stop" leaves "stop". Unrecognized arguments change nothing, and uri stays true once
            // any URI argument has been seen.
            foreach (String m in args)
            {
                Log("argument: " + m);
                if (m.StartsWith("--uri=") || m.Contains("telrenor://") || m.Contains("https://") || m.Contains("http://"))
                {
                    // "--uri=x" becomes "x", while a bare URL argument is kept whole.
                    send = m.Replace("--uri=", "");
                    uri = true;
                }
                else if (m.ToLower().Equals("stop"))
                {
                    send = "stop";
                }
                else if (m.ToLower().Equals("start"))
                {
                    send = "start";
                }
                else if (m.ToLower().Equals("hidden"))
                {
                    send = "hidden"; //only for internal use and not for external use
                }
                else if (m.ToLower().Equals("autorun"))
                {
                    send = "autorun"; //only for internal use and not for external use
                }
                else if (m.ToLower().Equals("echo"))
                {
                    send = "echo";
                }
            }

            //falls stop oder echo gesendet wurde und PEIG nicht läuft
            if ((send == "stop" || send == "echo") && !run)
            {
                // No instance exists to receive these commands, so there is nothing to start or
                // send.
                Log("Stop or echo received, but not running. Closing...");
                return;
            }
            //soll nicht gestoppt oder geechoed werden
            if (!send.Equals("echo") && !(send == "stop" && run))
            {
                // An autorun request while an instance is running goes to that instance as a plain
                // start command.
                if (send == "autorun" && run)
                {
                    send = "start";
                }
                //starten oder uri und läuft nicht
                else if (((send == "start" || send == "autorun" || send == "hidden") || uri) && !run)
                {
                    // For autorun and hidden, send is cleared below and the launcher exits after
                    // the start. For "start" or a URI, send keeps its value, so the same command
                    // is also written to the pipe once the new instance is listening.
                    Log("Starting PEIG ...");
                    //PEIG starten
                    String exec = myPath + "opt\\jre\\bin\\javaw.exe";
                    // Paths are relative to the launcher's own folder, myPath; data and log folders
                    // are under the user's LocalApplicationData\PEIG.
                    String args2 = "-Djavax.net.ssl.trustStoreType=WINDOWS-ROOT -Xss4m -Xmx1g -jar \"" + myPath + "lib\\peig.jar\" --datadir=\"" + dataDir + "\" --logdir=\"" + logDir + "\"";
                    if (send.Equals("web"))
                    {
                        args2 += "  --gui=WEBGUI";
                        send = "";
                    }
                    if (send.Equals("autorun"))
                    {
                        args2 += " --autorun=yes";
                        send = "";
                    }
                    else if (send.Equals("hidden"))
                    {
                        args2 += " --hidden=yes";
                        send = "";
                    }
                    if (DEBUG)
                    {
                        args2 += " --debug=yes";
                    }
                    Log(exec + " " + args2);
                    // Process.Start does not wait for the Java process, so the pipe code below may
                    // run before the server exists.
                    System.Diagnostics.Process.Start(exec, args2);
                }
                else
                {
                    // This branch covers start, hidden, a URI or no command while an instance is
                    // already running, and then send goes over the pipe.
                    Log("Other command received");
                }
            }
            //beenden, falls nichts benötigt wird
            if (String.IsNullOrEmpty(send))
            {
                // This is reached when there were no recognized arguments, or after an autorun or
                // hidden start.
                Log("Nothing to do. Closing...");
                return;
            }
            //Servercommand an laufenden PEIG schicken
            try
            {
                NamedPipeClientStream pipeClient = new NamedPipeClientStream(pipeName);
                // Connect without a timeout waits until a server pipe with this name appears on
                // the local machine.
                pipeClient.Connect();
                StreamWriter writer = new StreamWriter(pipeClient);
                Log(send);
                writer.WriteLine(send);
                // Flush sends the command line before the reply is read.
                writer.Flush();
                StreamReader reader = new StreamReader(pipeClient);
                // ReadToEnd returns only after the server closes its end of the pipe.
                string result = reader.ReadToEnd();
                reader.Close();
                Log(result);
                pipeClient.Close();
            }
            catch (Exception ex)
            {
                Log(ex.StackTrace);
            }
        }

        public static void Log(String log)
        {
            // Logging does nothing unless DEBUG is set, so the log folder only receives files in
            // debug mode.
            if (!DEBUG)
            {
                return;
            }

            // Each message is appended as one CRLF-terminated line, so the file grows with every
            // run.
            File.AppendAllText(logDir + "\\peigwin.txt", log + "\r\n");
        }
    }
}
