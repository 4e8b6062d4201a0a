/*
 * Launches the built GarroVia executable as a child process and checks that only one instance can
 * run. A second launch in a new session must exit with code 10 and report it on stderr while the
 * first keeps running. SIGTERM must then stop the first within thirty seconds.
 */
using System.Diagnostics;
using Xunit;

namespace GarroVia.Tests
{
    public class ProgramTests
    {
        private static Process Start(string fileName, params string[] args)
        {
            // Both streams are redirected. Each must be drained, or a full pipe buffer can block
            // the child.
            var info = new ProcessStartInfo(fileName) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            return Process.Start(info);
        }

        [Fact]
        public void Program_Starts_AndASecondStartFromAnotherSessionExitsWithCode10()
        {
            AppSettings settings = TestEnv.NewSettings(1);
            string program = Path.Combine(AppContext.BaseDirectory, "GarroVia");
            using Process first = Start(program);
            first.BeginOutputReadLine();
            first.BeginErrorReadLine();
            try
            {
                TestEnv.WaitForPort(settings.portHttp, true);

                using Process second = Start("setsid", "--wait", program);
                // stderr is read before waiting, so the child cannot block on a full pipe while
                // the test waits for it to exit.
                Task<string> error = second.StandardError.ReadToEndAsync();
                if (!second.WaitForExit(30000))
                {
                    // Kill(true) ends the whole tree, including the program under setsid.
                    second.Kill(true);
                    Assert.Fail("the second start runs on");
                }
                Assert.Equal(10, second.ExitCode);
                Assert.Contains("Application is already running.", error.Result);
                Assert.False(first.HasExited);
            }
            finally
            {
                // Process.Kill sends SIGKILL on Unix, so kill -TERM is used to test the graceful
                // shutdown path.
                Process.Start("kill", new[] { "-TERM", first.Id.ToString() }).WaitForExit();
                Assert.True(first.WaitForExit(30000), "SIGTERM stops the first");
            }
        }
    }
}
