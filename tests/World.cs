using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    // One stand-in world (stubs/world.sh) for one job test: its own folder, HOME, registry, update server and
    // Xvfb, the built exe copied into Dir/run. Dispose ends every process the test and the world started.
    sealed class World : IDisposable
    {
        public const string ProductCode = "{11111111-2222-3333-4444-555555555555}";
        public const string MsiPass = "--msi-install --user-level --msi-product-code=" + ProductCode;
        /// <summary>
        /// Two levels above the folder holding the test binaries.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        public static readonly string BuiltExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UlaaUpdateAssistant.exe");
        public static readonly string UpdaterVersion = FileVersionInfo.GetVersionInfo(BuiltExe).FileVersion!.Substring(0, 5);

        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "world-" + Guid.NewGuid().ToString("N"));
        public string Exe => Path.Combine(Dir, "run", "UlaaUpdateAssistant.exe");
        public string InstallDir => Path.Combine(Dir, "home", ".local", "share", "Evdeza", "Ulaa", "Application");
        public string InstalledExe => Path.Combine(InstallDir, "UlaaUpdateAssistant", "UlaaUpdateAssistant.exe");
        private readonly Dictionary<string, string> env = new Dictionary<string, string>();
        private readonly List<Process> started = new List<Process>();

        public World()
        {
            // world.sh up must run first: it writes Dir/env, read just below.
            Sh("up");
            foreach (string line in File.ReadAllLines(Path.Combine(Dir, "env")))
            {
                // Split at the first '=' only, so values may themselves contain '='.
                env[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Exe)!);
            File.Copy(BuiltExe, Exe);
            // Publishes the built exe as the current updater, so a started updater finds no newer
            // version of itself.
            Sh("publish-updater", BuiltExe, UpdaterVersion);
        }

        public void Sh(string command, params string[] args)
        {
            var psi = new ProcessStartInfo("bash") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // Every argument is wrapped in double quotes so paths with spaces stay whole.
            psi.Arguments = string.Join(" ", new[] { Path.Combine(Repo, "stubs", "world.sh"), command, Dir }.Concat(args).Select(a => "\"" + a + "\""));
            using var process = Process.Start(psi)!;
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            // The script's output becomes the failure message.
            Assert.True(process.ExitCode == 0, $"world.sh {command}: {output}");
        }

        // Starts `mono exe args` in the world, from Dir/run.
        public Process Start(string exe, string args, Dictionary<string, string>? extraEnv = null)
        {
            var psi = new ProcessStartInfo("mono", $"\"{exe}\" {args}") { UseShellExecute = false, WorkingDirectory = Path.Combine(Dir, "run") };
            var process = Process.Start(InWorld(psi, extraEnv))!;
            started.Add(process);
            return process;
        }

        // The world's environment (and extraEnv) for a process to start.
        private ProcessStartInfo InWorld(ProcessStartInfo psi, Dictionary<string, string>? extraEnv)
        {
            // extraEnv comes after env, so one of its keys overrides the world's value.
            foreach (var pair in env.Concat(extraEnv ?? new Dictionary<string, string>()))
            {
                psi.EnvironmentVariables[pair.Key] = pair.Value;
            }
            return psi;
        }

        // Runs the exe to its end and returns its exit code.
        public int Run(string exe, string args, int timeoutSeconds = 120)
        {
            var process = Start(exe, args);
            Assert.True(process.WaitForExit(timeoutSeconds * 1000), $"{args} did not finish:\n{Log(exe)}");
            return process.ExitCode;
        }

        public static string Log(string exe)
        {
            // The log lives beside the exe, so each copy (run, installed, online) has its own.
            string log = Path.Combine(Path.GetDirectoryName(exe)!, "UlaaUpdateAssistant.log");
            return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
        }

        public static void WaitFor(Func<bool> condition, Func<string> what, int timeoutSeconds = 90)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Checked only after a failed poll, so a condition already true never times out;
                // the message is built only on timeout.
                Assert.True(watch.Elapsed.TotalSeconds < timeoutSeconds, "Timed out waiting for " + what());
                Thread.Sleep(250);
            }
        }

        public static void WaitForLog(string exe, string text, int timeoutSeconds = 90)
        {
            WaitFor(() => Log(exe).Contains(text), () => $"'{text}' in the log:\n{Log(exe)}", timeoutSeconds);
        }

        public static bool Alive(int pid)
        {
            try
            {
                // The state letter follows the last ')' because the command name may itself
                // contain ')'. A zombie counts as dead, and pid 0 (no task run) is never alive.
                return pid > 0 && File.ReadAllText($"/proc/{pid}/stat").Split(')').Last().Trim()[0] != 'Z';
            }
            catch (IOException)
            {
                return false;
            }
        }

        // Builds src/ with these MSBuild properties into Dir/name (obj/ there too) and returns the exe.
        public string Build(string name, string properties)
        {
            string output = Path.Combine(Dir, name);
            // Its own obj folder, no node reuse and no shared compiler keep builds from sharing
            // intermediates or leaving build servers running. --no-restore requires packages to be
            // restored beforehand.
            var psi = new ProcessStartInfo("dotnet", $"build \"{Path.Combine(Repo, "src")}\" -o \"{output}\" {properties} " +
                $"-p:IntermediateOutputPath=\"{output}/obj/\" --no-restore -nodeReuse:false -p:UseSharedCompilation=false -nologo -v q")
            { UseShellExecute = false, RedirectStandardOutput = true };
            using var dotnet = Process.Start(psi)!;
            string buildOutput = dotnet.StandardOutput.ReadToEnd();
            dotnet.WaitForExit();
            Assert.True(dotnet.ExitCode == 0, "dotnet build: " + buildOutput);
            return Path.Combine(output, "UlaaUpdateAssistant.exe");
        }

        // A value of the world's registry as Mono keeps it (a values.xml per key, lower-cased key names).
        public string? Reg(bool machine, string subKey, string name)
        {
            string file = Path.Combine(RegDir(machine, subKey), "values.xml");
            return File.Exists(file)
                ? XDocument.Load(file).Root!.Elements("value").FirstOrDefault(v => (string?)v.Attribute("name") == name)?.Value
                : null;
        }

        public void SetReg(bool machine, string subKey, string name, string value, string type = "string")
        {
            string dir = RegDir(machine, subKey);
            Directory.CreateDirectory(dir);
            // Rewrites values.xml whole, so the key ends up holding only this value.
            File.WriteAllText(Path.Combine(dir, "values.xml"), $"<values><value name=\"{name}\" type=\"{type}\">{value}</value></values>");
        }

        private string RegDir(bool machine, string subKey)
        {
            string root = machine ? Path.Combine(Dir, "machine-registry", "LocalMachine") : Path.Combine(Dir, "home", ".mono", "registry", "CurrentUser");
            // Each part of the key path becomes a lower-cased folder, e.g. Software\A\B gives
            // root/software/a/b.
            return Path.Combine(new[] { root }.Concat(subKey.ToLowerInvariant().Split('\\')).ToArray());
        }

        // The stand-in Task Scheduler's record of a task (JSON), or null when there is no such task.
        public string? Task(string name)
        {
            string file = Path.Combine(Dir, "tasks", name + ".json");
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        // The pid the stand-in Task Scheduler recorded for the task's last run (0: none).
        public int TaskPid(string name)
        {
            // Matches exactly one space after the colon, as the record is written.
            var match = Regex.Match(Task(name) ?? "", "\"pid\": (\\d+)");
            return match.Success ? int.Parse(match.Groups[1].Value) : 0;
        }

        // Waits for the task's updater to get past its window system's start ("Running in User Level", logged
        // after `from`). Mono's WinForms now and then stalls a start there under load: such a run is ended and the
        // task run again once.
        public void WaitForTaskUpdater(string name, Dictionary<string, string>? extraEnv = null, int from = 0)
        {
            for (int attempt = 0; ; attempt++)
            {
                int pid = TaskPid(name);
                bool started = false;
                var watch = Stopwatch.StartNew();
                // `started` is set inside the condition. The loop ends when the process dies, the
                // line appears, or 30 s pass. The trailing newline keeps a longer line with the
                // same start from matching.
                while (Alive(pid) && !(started = Log(InstalledExe).IndexOf("Running in User Level" + Environment.NewLine, from, StringComparison.Ordinal) >= 0) && watch.Elapsed.TotalSeconds < 30)
                {
                    Thread.Sleep(250);
                }
                // Both are needed: a process that logged the line and then died is a failed start.
                if (started && Alive(pid))
                {
                    return;
                }
                // Only one rerun: a second failure fails the test.
                Assert.True(attempt == 0, "the task's updater did not start:\n" + Log(InstalledExe));
                RunTaskAgain(name, extraEnv);
            }
        }

        // Ends the task's running instance and runs the task again.
        public void RunTaskAgain(string name, Dictionary<string, string>? extraEnv = null)
        {
            // /End before /Run, so the task never has two instances.
            foreach (string verb in new[] { "/End", "/Run" })
            {
                var psi = new ProcessStartInfo(Path.Combine(Repo, "stubs", "bin", "schtasks.exe"), $"{verb} /TN \"{name}\"") { UseShellExecute = false, RedirectStandardOutput = true };
                using var schtasks = Process.Start(InWorld(psi, extraEnv))!;
                // Output is drained so the process cannot block on a full pipe.
                schtasks.StandardOutput.ReadToEnd();
                schtasks.WaitForExit();
            }
        }

        // A tray manager (Debian's trayer) along the top edge of the world's display: the first tray icon docks
        // at its left end, 24x24 at (1,1). Start it after the MSI pass (STANDINS.md).
        public void StartTray()
        {
            var psi = new ProcessStartInfo("trayer", "--edge top --align left") { UseShellExecute = false, RedirectStandardError = true };
            psi.EnvironmentVariables["DISPLAY"] = env["DISPLAY"];
            started.Add(Process.Start(psi)!);
            // --sync blocks until the panel window exists, so an icon started afterwards can dock.
            Xdotool("search --sync --name \"^panel$\"");
        }

        // Opens the context menu of the docked tray icon with a right click and clicks at (x, y) of the menu,
        // which opens below and right of the pointer.
        public void ClickTrayMenu(int x, int y)
        {
            // 13,13 is the icon's centre: at (1,1) and 24 px wide, 1 + 12 = 13. Button 3 opens the
            // menu, and the 2 s sleep lets it appear before the left click.
            Xdotool($"mousemove 13 13 click 3 sleep 2 mousemove {13 + x} {13 + y} click 1");
        }

        // Clicks at a fraction of the window's size (no window manager: the window is where Xvfb put it).
        public void Click(string windowName, double x, double y)
        {
            string id = Xdotool($"search --sync --onlyvisible --name \"{windowName}\"").Split('\n')[0];
            // --shell prints KEY=value lines, among them X, Y, WIDTH and HEIGHT.
            var geometry = Xdotool($"getwindowgeometry --shell {id}").Split('\n').Where(l => l.Contains('='))
                .ToDictionary(l => l.Split('=')[0], l => int.Parse(l.Split('=')[1]));
            // E.g. X 100, WIDTH 300 and x 0.5 give 250.
            Xdotool($"mousemove {geometry["X"] + (int)(geometry["WIDTH"] * x)} {geometry["Y"] + (int)(geometry["HEIGHT"] * y)} click 1");
        }

        private string Xdotool(string args)
        {
            // timeout caps each call at 60 s, since a --sync search waits for as long as no window
            // matches.
            var psi = new ProcessStartInfo("timeout", "60 xdotool " + args) { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["DISPLAY"] = env["DISPLAY"];
            using var process = Process.Start(psi)!;
            string output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return output;
        }

        public void Dispose()
        {
            foreach (var process in started)
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
                process.Dispose();
            }
            // The world's own services are stopped before their folder is deleted.
            Sh("down");
            Directory.Delete(Dir, true);
        }
    }
}
