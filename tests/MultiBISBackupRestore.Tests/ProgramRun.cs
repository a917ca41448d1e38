using System;
using System.Diagnostics;
using System.IO;

namespace MultiBISBackupRestore.Tests
{
    /// <summary>
    /// A temporary working folder with a registry, an installation, an archive and the log folder,
    /// in which the built program runs under mono as a user starts it.
    /// </summary>
    internal sealed class ProgramRun : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        // Where the log lands: this folder stands in for the log folder on drive C:, which Mono does not map.
        public const string LogFile = "c:/S3k_Logging/RemoteSitesConnectorConfigurator/MultiBISBackupRestore.log";

        public ProgramRun()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_folder, LogFile)));
            SetRegistryValue("", "InstallationPath", Path.Combine(_folder, "installation"));
        }

        // Writes a value under HKLM\SOFTWARE\Security Systems\Platform\<subkey> in Mono's registry store.
        public void SetRegistryValue(string subkey, string name, string value)
        {
            string key = Path.Combine(_folder, "registry/LocalMachine/software/security systems/platform", subkey);
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values>\n<value name=\"" + name + "\" type=\"string\">" + value + "</value>\n</values>\n");
        }

        public void Write(string relativePath, string content)
        {
            string path = Path.Combine(_folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        // The file's content, or null where the file is missing.
        public string Read(string relativePath)
        {
            string path = Path.Combine(_folder, relativePath);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public void Run(string arguments)
        {
            var start = new ProcessStartInfo("mono", "\"" + typeof(MainApplication).Assembly.Location + "\" " + arguments.Replace("<archive>", Path.Combine(_folder, "archive")))
            {
                UseShellExecute = false,
                WorkingDirectory = _folder
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = "registry";
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
            }
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }
    }
}
