/*
 * These tests start the built program as a separate process in a fresh temporary folder and check
 * what it does to real files. Each test seeds files in the installation or archive folder and
 * sometimes a registry value, then runs the program with -p (archive path) and -c (command). It
 * then asserts on the copied files or the log. Each path in Files is relative to both the
 * installation and the archive, so one path checks that the layout is kept.
 */
using System;
using Xunit;

namespace MultiBISBackupRestore.Tests
{
    public class MainApplicationTests : IDisposable
    {
        private const string Connectors = "Connections/RemoteSitesConnector/";

        // Every kind of file the tool backs up, relative to the installation and the archive.
        private static readonly string[] Files =
        {
            Connectors + "RemoteSitesConnector.DetectorTypes.xml",
            Connectors + "RemoteSitesConnector/OpcRsc.exe.config",
            Connectors + "RemoteSitesConnector/OpcRemoteSitesConnector.config.crp",
            Connectors + "RemoteSitesConnector2/OpcRsc2.exe.config",
            Connectors + "RemoteSitesConnector2/RemoteAddresses/a.expcrp",
            Connectors + "RemoteSitesConnector2/RemoteAddresses/b.expcrp",
            "Tools/DistributedBISReports/DistributedReports.config",
            "Platform/BisClientProxyWcfServer/BisClientProxyWcfServer.exe.config"
        };

        /// <summary>
        /// xUnit creates a new test class instance for each test, so every test gets its own
        /// folder, which Dispose deletes afterwards.
        /// </summary>
        private readonly ProgramRun run = new ProgramRun();

        public void Dispose()
        {
            run.Dispose();
        }

        [Fact]
        public void BackupCopiesEveryFileIntoTheArchiveWithTheSameLayout()
        {
            // Each file holds its own path as content, so a match proves that the right file
            // landed at the right place and that no two files were swapped.
            foreach (string file in Files) run.Write("installation/" + file, file);

            // ProgramRun replaces <archive> with the absolute archive folder inside the temporary
            // folder.
            run.Run("-p:<archive> -c:backup");

            foreach (string file in Files) Assert.Equal(file, run.Read("archive/" + file));
        }

        [Fact]
        public void RestoreCopiesEveryFileBackOverTheInstallation()
        {
            foreach (string file in Files) run.Write("archive/" + file, file);
            // The installed OpcRsc.exe.config gets different content first, so the assertion
            // proves that restore overwrites an existing file.
            run.Write("installation/" + Files[1], "installed");

            run.Run("-p:<archive> -c:restore");

            foreach (string file in Files) Assert.Equal(file, run.Read("installation/" + file));
        }

        [Fact]
        public void AnEmptyArchivePathIsLoggedAndNothingIsCopied()
        {
            // Without -p the archive path is empty, and none of the installation files exist.
            run.Run("-c:backup");

            // Had the run gone on, each missing file would have been logged too.
            string log = run.Read(ProgramRun.LogFile);
            Assert.Contains("Error Backup Multi BIS: Backup or Restore path is empty.", log);
            Assert.DoesNotContain("File not found", log);
        }

        [Fact]
        public void LogDisabledTrueWritesNoLog()
        {
            run.SetRegistryValue("itsec", "LogDisabled", "True");

            run.Run("-c:backup");

            // Read returns null for a missing file, so this asserts that the log was never
            // created.
            Assert.Null(run.Read(ProgramRun.LogFile));
        }

        [Fact]
        public void RemoteAddressesGivesOnlyExpcrpFilesAndMayBeMissing()
        {
            run.Write("installation/" + Connectors + "RemoteSitesConnector/OpcRsc.exe.config", "0");
            run.Write("installation/" + Connectors + "RemoteSitesConnector2/RemoteAddresses/a.expcrp", "a");
            run.Write("installation/" + Connectors + "RemoteSitesConnector2/RemoteAddresses/notes.txt", "notes");

            run.Run("-p:<archive> -c:backup");

            Assert.Equal("a", run.Read("archive/" + Connectors + "RemoteSitesConnector2/RemoteAddresses/a.expcrp"));
            // notes.txt sits next to a.expcrp, so only the extension decides which file is copied.
            Assert.Null(run.Read("archive/" + Connectors + "RemoteSitesConnector2/RemoteAddresses/notes.txt"));
        }

        [Fact]
        public void AMissingFileIsLoggedAndTheNextCopyStillHappens()
        {
            // Only the proxy config exists, so every other file is missing, yet the proxy copy
            // must still reach the archive.
            run.Write("installation/" + Files[7], "proxy");

            run.Run("-p:<archive> -c:backup");

            string log = run.Read(ProgramRun.LogFile);
            Assert.Contains("File not found", log);
            Assert.Contains("DistributedReports.config", log);
            Assert.Equal("proxy", run.Read("archive/" + Files[7]));
        }

        [Fact]
        public void ALogDisabledValueThatIsNoBoolLeavesTheLogOn()
        {
            // The value "1" is neither True nor False, and unlike "True" it must leave logging on.
            run.SetRegistryValue("itsec", "LogDisabled", "1");

            run.Run("-c:backup");

            Assert.NotNull(run.Read(ProgramRun.LogFile));
        }

        [Fact]
        public void TheCommandIsMatchedInAnyCaseAndAnUnknownOneIsLoggedAndCopiesNothing()
        {
            run.Write("installation/" + Files[6], "reports");

            run.Run("-p:<archive> -c:copy");

            Assert.Null(run.Read("archive/" + Files[6]));
            Assert.Contains("Backup or Restore command is missing or unknown.", run.Read(ProgramRun.LogFile));

            // The same folder is reused, so the failed copy run before this leaves no archive file
            // that could hide a missing copy here.
            run.Run("-p:<archive> -c:Backup");

            Assert.Equal("reports", run.Read("archive/" + Files[6]));
        }
    }
}
