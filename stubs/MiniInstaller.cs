// Stands in for the Ulaa browser's installer (a Chromium mini_installer). world.sh builds it per
// version with AssemblyInformationalVersion = the Chromium version (its ProductVersion), and signs it.
// Args: [--system-level]. Installs ulaa.exe, chrome_proxy.exe and <chromium version>/Installer/setup.exe
// (copies of itself) into <LocalApplicationData or ProgramFiles>/Evdeza/Ulaa/Application.
// Exit codes: 0 installed, 4 HIGHER_VERSION_EXISTS, 7 INSTALL_FAILED. Appends mini_installer.log in its working folder.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

static class MiniInstaller
{
    static int Main(string[] args)
    {
        string self = Assembly.GetExecutingAssembly().Location;
        string version = FileVersionInfo.GetVersionInfo(self).ProductVersion;
        bool systemLevel = Array.IndexOf(args, "--system-level") >= 0;
        string root = Environment.GetFolderPath(systemLevel
            ? Environment.SpecialFolder.ProgramFiles : Environment.SpecialFolder.LocalApplicationData);
        string dir = Path.Combine(root, "Evdeza", "Ulaa", "Application");
        string ulaa = Path.Combine(dir, "ulaa.exe");
        string message;
        int code;
        try
        {
            Version installed;
            if (File.Exists(ulaa) && Version.TryParse(FileVersionInfo.GetVersionInfo(ulaa).ProductVersion, out installed)
                && installed > new Version(version))
            {
                message = "higher version " + installed + " exists in " + dir;
                code = 4;
            }
            else
            {
                Directory.CreateDirectory(Path.Combine(dir, version, "Installer"));
                File.Copy(self, ulaa, true);
                File.Copy(self, Path.Combine(dir, "chrome_proxy.exe"), true);
                File.Copy(self, Path.Combine(dir, version, "Installer", "setup.exe"), true);
                message = "installed " + version + " into " + dir;
                code = 0;
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            message = "cannot install into " + dir + ": " + ex.Message;
            code = 7;
        }
        try
        {
            File.AppendAllText("mini_installer.log", string.Format("{0:u} mini_installer {1} [{2}]: {3}; exit code {4}\n",
                DateTime.UtcNow, version, string.Join(" ", args), message, code));
        }
        catch (Exception) { }
        return code;
    }
}
