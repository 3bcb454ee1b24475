/*
 * End-to-end tests that drive the setup menu through standard input and then inspect the files,
 * processes and server state it leaves behind. Sandbox launches each process with its own config
 * home and PATH. It finds leftover processes by looking for that home path in their /proc command
 * lines, kills them on dispose and then deletes the home. Server runs a node stub on a free port
 * and lets tests poll a monitor's heartbeat and queue commands for it. WaitFor is the single
 * polling helper, so every asynchronous effect gets the same wait of about 30 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace SelmeNex.Tests
{
    // Runs the built setup program and the agent files as a user does: a temporary config home
    // (XDG_CONFIG_HOME) and stubs/ first on PATH. Each test ends the processes it started by id.
    public class SetupTests
    {
        /// <summary>
        /// Found once per test run by walking up from the test binary's directory to the first
        /// ancestor that holds a stubs folder.
        /// </summary>
        static readonly string Root = FindRoot(AppContext.BaseDirectory);
        static readonly string Stubs = Path.Combine(Root, "stubs");
        static readonly string AgentSources = Path.Combine(Root, "src", "agent");

        static string FindRoot(string dir) =>
            Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir));

        static void WaitFor(Func<bool> condition, string what)
        {
            // Checks at most 150 times, 200 ms apart, so about 30 s in all. The final assert runs
            // the condition once more, so a condition that turns true on the last check still
            // passes.
            for (int i = 0; i < 150 && !condition(); i++) Thread.Sleep(200);
            Assert.True(condition(), what);
        }

        static string CommandLine(int id)
        {
            // The NUL-separated argument list of the process. A process that exits between the
            // directory listing and this read raises an IOException, and the empty string then
            // matches no sandbox.
            try { return File.ReadAllText($"/proc/{id}/cmdline"); } catch (IOException) { return ""; }
        }

        sealed class Sandbox : IDisposable
        {
            /// <summary>
            /// Each sandbox gets a new temporary folder, and its unique path is the marker that
            /// Processes searches command lines for.
            /// </summary>
            public readonly string Home = Directory.CreateTempSubdirectory("brinotia").FullName;
            public string AgentDir => Path.Combine(Home, "BrinoTiaAgent");

            public Process Start(string file, string arguments, string path = null)
            {
                var psi = new ProcessStartInfo(file, arguments) { RedirectStandardInput = true, RedirectStandardOutput = true };
                psi.Environment["XDG_CONFIG_HOME"] = Home;
                // A given path replaces PATH entirely, which can hide real tools. Otherwise stubs/
                // is put first, so its fake executables shadow the real ones.
                psi.Environment["PATH"] = path ?? Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
                return Process.Start(psi);
            }

            // Everything the setup program prints before the final Console.ReadKey, which throws on
            // redirected input.
            public string Setup(string input, string path = null) =>
                Finish(Start(Path.Combine(AppContext.BaseDirectory, "BrinoTiaSetup"), "", path), input);

            /// <summary>
            /// The script's full path is on the command line, so the started process contains Home
            /// and Processes finds it.
            /// </summary>
            public string Run(string script) =>
                Finish(Start(Path.Combine(Stubs, "powershell.exe"), $"-NoProfile -File \"{Path.Combine(AgentDir, script)}\""), "");

            static string Finish(Process p, string input)
            {
                using (p)
                {
                    // Closing stdin after writing tells the program its input has ended.
                    p.StandardInput.Write(input);
                    p.StandardInput.Close();
                    // Reading all output before WaitForExit keeps a full pipe buffer from blocking
                    // the child while the test waits on it.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return output;
                }
            }

            public int AgentPid()
            {
                string file = Path.Combine(AgentDir, "agent.pid");
                // Returns 0 when the pid file is missing or unparsable. Processes never yields 0,
                // so AgentRunning is then false.
                return File.Exists(file) && int.TryParse(File.ReadAllText(file), out int id) ? id : 0;
            }

            public bool AgentRunning() => Processes().Contains(AgentPid());

            // The processes whose command line names a file of this sandbox: agents, loops, scripts.
            public int[] Processes() => Directory.GetDirectories("/proc")
                .Select(d => int.TryParse(Path.GetFileName(d), out int id) ? id : 0)
                .Where(id => id > 0 && CommandLine(id).Contains(Home))
                .ToArray();

            public void Dispose()
            {
                // Exceptions are ignored because a listed process may already have exited before
                // Kill runs.
                foreach (int id in Processes())
                {
                    try { Process.GetProcessById(id).Kill(); } catch (Exception) { }
                }
                // Processes are killed first, and only then is the whole home folder removed
                // recursively.
                Directory.Delete(Home, true);
            }
        }

        sealed class Server : IDisposable
        {
            /// <summary>
            /// The argument 0 asks for any free port. The stub's first output line is that port,
            /// which the constructor reads into Url.
            /// </summary>
            readonly Process process = Process.Start(new ProcessStartInfo("node", $"\"{Path.Combine(Stubs, "brinotia-server.mjs")}\" 0") { RedirectStandardOutput = true });
            readonly HttpClient http = new HttpClient();
            public readonly string Url;

            public Server() => Url = "http://127.0.0.1:" + process.StandardOutput.ReadLine();

            public void WaitForHeartbeat(string pin, string token, string agent)
            {
                JsonElement heartbeat = default;
                // Polls the monitor by its escaped PIN until heartbeat is non-null. The assignment
                // inside the lambda keeps the last value for the checks below.
                WaitFor(() => (heartbeat = JsonDocument.Parse(http.GetStringAsync($"{Url}/api/monitors/{Uri.EscapeDataString(pin)}").Result)
                    .RootElement.GetProperty("heartbeat")).ValueKind != JsonValueKind.Null, "heartbeat");
                Assert.Equal(token, heartbeat.GetProperty("token").GetString());
                Assert.Equal(agent, heartbeat.GetProperty("agent").GetString());
            }

            /// <summary>
            /// A non-success status throws, which fails the test.
            /// </summary>
            public void Queue(string pin, string command) =>
                http.PostAsync($"{Url}/api/monitors/{pin}/commands", new StringContent(command, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

            public void Dispose()
            {
                // Waiting after Kill makes sure the server has stopped before the test goes on,
                // for example when checking the agent's failure log.
                process.Kill();
                process.WaitForExit();
            }
        }

        [Theory]
        [InlineData("3\n", "Saliendo...", false)]
        [InlineData("2\n", "No se encontro ninguna instalacion activa", false)]
        [InlineData("1\nN\n", "La instalacion requiere Node.js para funcionar.", true)]
        public void MenuChoicesThatInstallNothing(string input, string message, bool withoutNode)
        {
            using var box = new Sandbox();
            // Without node, PATH is stubs/ alone, which drops the system PATH.
            string output = box.Setup(input, withoutNode ? Stubs : null);
            Assert.Contains(message, output);
            // The home must still be empty, so none of these choices wrote anything.
            Assert.Empty(Directory.GetFileSystemEntries(box.Home));
        }

        [Fact]
        public void InstallRunsTheAgentUpdateReplacesItAndUninstallRemovesIt()
        {
            using var box = new Sandbox();
            using var server = new Server();
            // Chooses install, sends an empty PIN to trigger the re-prompt, then the PIN, the URL
            // and the token.
            string output = box.Setup($"1\n\nO'Neil\n{server.Url}\ntok\n");
            Assert.Contains("(Obligatorio): El PIN no puede estar vacio.\nIntroduce el PIN del Monitor (Obligatorio): Introduce la URL", output);
            Assert.Contains("INSTALACION COMPLETADA CON EXITO", output);
            Assert.All(Directory.GetFiles(AgentSources), f => Assert.True(File.Exists(Path.Combine(box.AgentDir, Path.GetFileName(f))), f));
            string config = File.ReadAllText(Path.Combine(box.AgentDir, "agent.config.ps1"));
            // The quote in O'Neil is doubled inside a PowerShell single-quoted string. Stripping
            // \r makes the check independent of line endings.
            Assert.Contains($"$ServerBaseUrl = '{server.Url}'\n$MonitorPin = 'O''Neil'\n$MonitorToken = 'tok'\n", config.Replace("\r", ""));

            server.WaitForHeartbeat("O'Neil", "tok", "windows-companion-v1");
            // The msedge stub logs its arguments to this file, and here the PIN appears unescaped
            // in the player URL.
            Assert.Equal($"--new-window {server.Url}/player/O'Neil\n", File.ReadAllText(Path.Combine(box.Home, "msedge.log")));
            string status = box.Run("status.ps1");
            Assert.Contains("Tarea programada: registrada", status);
            Assert.Contains("Agente: en ejecucion", status);

            int first = box.AgentPid();
            // Kills the agent directly, then checks that the watchdog script notices and starts a
            // new agent with a different pid.
            Process.GetProcessById(first).Kill();
            WaitFor(() => !box.AgentRunning(), "agent ended");
            Assert.Contains("se reinicia", box.Run("watchdog.ps1"));
            WaitFor(() => box.AgentPid() != first && box.AgentRunning(), "agent started again by the watchdog");

            int beforeUpdate = box.AgentPid();
            // Reinstalls with a blank URL, which makes the config fall back to the default server
            // URL checked below.
            box.Setup("1\nO'Neil\n\ntok\n");
            Assert.Contains("$ServerBaseUrl = 'https://brinotia.example'", File.ReadAllText(Path.Combine(box.AgentDir, "agent.config.ps1")));
            WaitFor(() => box.AgentPid() != beforeUpdate && box.AgentRunning(), "updated agent running");
            // Exactly one companion process must remain, so the update replaced the agent rather
            // than adding a second one.
            Assert.Single(box.Processes(), id => CommandLine(id).Contains("companion.mjs"));

            output = box.Setup("2\n");
            Assert.Contains("Desinstalacion completa con exito.", output);
            Assert.DoesNotContain("/im node.exe", output);
            Assert.False(Directory.Exists(box.AgentDir));
            // The stub's schtasks folder must exist and hold no files.
            Assert.Empty(Directory.GetFiles(Path.Combine(box.Home, "schtasks")));
            WaitFor(() => box.Processes().Length == 0, "nothing left running");
        }

        [Fact]
        public void AgentHeartbeatsOpensThePlayerAndCommandsAndOutlivesTheServer()
        {
            using var box = new Sandbox();
            using var server = new Server();
            Directory.CreateDirectory(box.AgentDir);
            foreach (string file in Directory.GetFiles(AgentSources)) File.Copy(file, Path.Combine(box.AgentDir, Path.GetFileName(file)));
            // Hand-written config with 200 ms poll and heartbeat intervals, which keeps the test
            // fast without running setup.
            File.WriteAllText(Path.Combine(box.AgentDir, "agent.config.ps1"),
                $"$ServerBaseUrl = '{server.Url}'\n$MonitorPin = '42'\n$MonitorToken = 'tok'\n$PlayerUrl = ''\n$ForceSecondary = $true\n$SecondaryX = 1920\n$SecondaryY = 0\n" +
                "$NodeExe = 'node'\n$BrowserExe = 'msedge'\n$PollMs = 200\n$HeartbeatMs = 200\n$AgentName = 'test-agent'\n");
            // Not waited on. The sandbox's Dispose finds and kills it through its command line.
            box.Start(Path.Combine(Stubs, "powershell.exe"), $"-NoProfile -File \"{Path.Combine(box.AgentDir, "run-agent.ps1")}\"");

            server.WaitForHeartbeat("42", "tok", "test-agent");
            string browser = Path.Combine(box.Home, "msedge.log");
            WaitFor(() => File.Exists(browser), "player opened");
            server.Queue("42", "{\"type\":\"open\",\"url\":\"http://example.test/a\"}");
            WaitFor(() => File.ReadAllText(browser).Contains("example.test"), "command opened");
            // The extra second spans several poll cycles, so the exact two-line check also rules
            // out repeated browser launches.
            Thread.Sleep(1000);
            Assert.Equal(new[] { $"--new-window --window-position=1920,0 {server.Url}/player/42", "--new-window --window-position=1920,0 http://example.test/a" },
                File.ReadAllLines(browser));

            server.Dispose();
            string log = Path.Combine(box.AgentDir, "agent.log");
            // Once the server is gone the heartbeat fails, and the agent must log the error yet
            // keep running.
            WaitFor(() => File.ReadAllText(log).Contains("Error en latido"), "failure logged");
            Thread.Sleep(500);
            Assert.True(box.AgentRunning(), "agent still running");
        }
    }
}
