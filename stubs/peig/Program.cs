// Stand-in for the Java desktop client (lib\peig.jar), which these machines lack. It appends the
// arguments it was started with, and each line it is sent, to peig.txt in the --logdir folder,
// serves the named pipe "PEIG_" + user name, answers each line with that same line, and exits
// after "stop".
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;

namespace PeigStandIn
{
    class Program
    {
        static void Main(string[] args)
        {
            String logDir = args.First(a => a.StartsWith("--logdir=")).Substring(9);
            String log = Path.Combine(logDir, "peig.txt");
            File.AppendAllText(log, String.Join(" ", args) + "\n");
            using NamedPipeServerStream server = new NamedPipeServerStream("PEIG_" + Environment.UserName);
            String line;
            do
            {
                server.WaitForConnection();
                line = new StreamReader(server).ReadLine();
                File.AppendAllText(log, line + "\n");
                StreamWriter writer = new StreamWriter(server);
                writer.WriteLine(line);
                writer.Flush();
                server.Disconnect();
            } while (line != "stop");
        }
    }
}
