using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Peig.Tests
{
    // Runs the launcher installed in stubs/, from stubs/ unless a test says otherwise, with a fresh
    // data folder and reads what the client stand-in wrote. All runs share the pipe "PEIG_" + user
    // name, so the tests run one after another, and each stops its client.
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// Four levels up from the test output folder.
        /// </summary>
        static readonly String root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        static readonly String pipe = "/tmp/CoreFxPipe_PEIG_" + Environment.UserName;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh folder.
        /// </summary>
        readonly String dataHome = Directory.CreateTempSubdirectory().FullName;
        String workingFolder = Path.Combine(root, "stubs");

        String Launch => $"--datadir={dataHome}\\PEIG\\data --logdir={dataHome}\\PEIG\\log";

        String[] Lines()
        {
            // On Linux the backslashes are part of one folder name beside dataHome; only the last
            // separator is a real one.
            String log = dataHome + "\\PEIG\\log/peig.txt";
            // No log means the client was never launched.
            return File.Exists(log) ? File.ReadAllLines(log) : new String[0];
        }

        void Run(params String[] args)
        {
            // XDG_DATA_HOME points the launcher at dataHome.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = workingFolder };
            start.ArgumentList.Add(Path.Combine(root, "stubs/Peig.dll"));
            args.ToList().ForEach(start.ArgumentList.Add);
            start.Environment["XDG_DATA_HOME"] = dataHome;
            using Process launcher = Process.Start(start);
            Boolean returned = launcher.WaitForExit(30000);
            // Kill a hung launcher before asserting, so a failing test does not leave it running.
            if (!returned)
            {
                launcher.Kill();
            }
            Assert.True(returned, "the launcher did not return");
        }

        /// <summary>
        /// Polls up to 300 times at 100 ms, about 30 seconds, then asserts once more.
        /// </summary>
        static void WaitFor(Func<Boolean> done)
        {
            for (int i = 0; i < 300 && !done(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(done());
        }

        public void Dispose()
        {
            Run("stop");
            // The launcher's folders stand beside dataHome, named with \PEIG, \PEIG\data and \PEIG\log.
            foreach (String dir in Directory.GetDirectories(Path.GetDirectoryName(dataHome), Path.GetFileName(dataHome) + "*"))
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void StartLaunchesTheClientOnceAndSendsStart()
        {
            Run("start");
            // The second start goes over the pipe instead of launching, so the launch line appears
            // once.
            Run("start");
            Assert.Equal(new[] { Launch, "start", "start" }, Lines());
        }

        [Fact]
        public void StopEndsARunningClientAndReturnsWhenNoneRuns()
        {
            Run("stop");
            Assert.Empty(Lines());
            Run("start");
            Run("stop");
            Assert.Equal(new[] { Launch, "start", "stop" }, Lines());
            // The socket file goes once the client has read "stop" and exited.
            WaitFor(() => !File.Exists(pipe));
        }

        [Fact]
        public void UriIsSentWithoutItsPrefixAfterLaunchingTheClient()
        {
            // A protocol handler starts in its caller's folder, which here holds only the pipe namespace.
            workingFolder = dataHome;
            // The backslashes make this one link name inside dataHome, pointing at /tmp.
            Directory.CreateSymbolicLink(Path.Combine(dataHome, "\\\\.\\pipe\\"), "/tmp");
            // The --uri= prefix is dropped; the https argument below is sent as given.
            Run("--uri=telrenor://open?id=1");
            Run("https://example.org/a");
            Assert.Equal(new[] { Launch, "telrenor://open?id=1", "https://example.org/a" }, Lines());
        }

        [Fact]
        public void AutorunLaunchesWithItsFlagOrSendsStartToARunningClient()
        {
            Run("autorun");
            // The second call must find the client serving, or it would launch again.
            WaitFor(() => File.Exists(pipe));
            Run("autorun");
            Run("stop");
            Assert.Equal(new[] { Launch + " --autorun=yes", "start", "stop" }, Lines());
        }

        [Fact]
        public void HiddenLaunchesWithItsFlagOrIsSentToARunningClient()
        {
            Run("hidden");
            WaitFor(() => File.Exists(pipe));
            Run("hidden");
            Run("stop");
            Assert.Equal(new[] { Launch + " --hidden=yes", "hidden", "stop" }, Lines());
        }

        [Fact]
        public void EchoIsSentToARunningClientAndReturnsWhenNoneRuns()
        {
            Run("echo");
            Assert.Empty(Lines());
            Run("start");
            Run("echo");
            Assert.Equal(new[] { Launch, "start", "echo" }, Lines());
        }

        [Fact]
        public void OnlyTheLastRecognisedArgumentCounts()
        {
            Run("--help");
            Assert.Empty(Lines());
            // --help is ignored here, so "start" is the last recognised argument.
            Run("stop", "start", "--help");
            Run("stop", "echo");
            Assert.Equal(new[] { Launch, "start", "echo" }, Lines());
        }
    }
}
