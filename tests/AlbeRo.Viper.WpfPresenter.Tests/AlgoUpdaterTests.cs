/*
 * Exercises the algorithm update path against temporary folders. Publish copies the sample package
 * and adapter info into a fresh source folder and writes the driver and adapter lists there with
 * the presenter's server-side tools. Each test then reads that folder in one of three ways:
 * through a NetworkAlgos share, through an HttpAlgos or FtpAlgos source served by a python3 child
 * process, or through a NetworkAlgos subclass that overrides Fetch. Downloads land in a separate
 * fresh folder. Every background or served step is awaited through WaitFor, which polls a
 * condition until a deadline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml.Serialization;
using AlbeRo.Viper.AlgoUpdater;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.UI.Service.NetworkAlgos;
using AlbeRo.Viper.UI.Service.Provider.SQLite;
using Xunit;

namespace AlbeRo.Viper.WpfPresenter.Tests
{
    /// <summary>
    /// The Algo Updater's remote algorithm sources. DriverUpdaterPresenter's constructor does not run
    /// under Mono (System.Deployment has no ApplicationDeployment there, and ShowDownloadedFilter needs a WPF dispatcher), so its
    /// server-side tools run on an instance made without the constructor, and the update and download steps are
    /// driven through the sources with the calls the presenter makes.
    /// </summary>
    public class AlgoUpdaterTests
    {
        /// <summary>
        /// Host that the served sources bind to, that FreePort reserves ports on and that
        /// WaitForPort connects to, so all three refer to the same interface.
        /// </summary>
        private const string Address = "127.0.0.61";

        /// <summary>
        /// Driver id of the sample package; the tests expect the published list to carry exactly
        /// this one id.
        /// </summary>
        private const ulong SampleId = 20014564376583;

        [Fact]
        public void ServerToolsWriteTheListsOfAFolderOfPackages()
        {
            string source = Publish();

            List<DriverInfo> algos;
            using (var stream = File.OpenRead(Path.Combine(source, NetworkAlgos.AlgoListFileName)))
            {
                // The list is read back with a plain XmlSerializer over List<DriverInfo>, so these
                // asserts check the on-disk format and not only what NetworkAlgos makes of it.
                algos = (List<DriverInfo>)new XmlSerializer(typeof(List<DriverInfo>)).Deserialize(stream);
            }

            var algo = algos.Single();
            Assert.Equal(SampleId, algo.DriverId);
            Assert.Equal("SampleFlash.algpkg", algo.DriverLocation);
            Assert.Equal("SF25N08", algo.DeviceMenuName);

            using (var stream = File.OpenRead(Path.Combine(source, "AdapterInfo", "_adapterList.xml")))
            {
                // The adapter list is a serialized string array of file names relative to the
                // AdapterInfo folder, with one entry for the single file Publish copies.
                Assert.Equal(new[] { "1001_SampleAdapter.xml" }, (string[])new XmlSerializer(typeof(string[])).Deserialize(stream));
            }
        }

        [Fact]
        public void ShareListIsIndexedFilteredAndDownloadedIntoTheJobCreatorsList()
        {
            string source = Publish();
            string algoDir = NewFolder("algos");
            var remote = new NetworkAlgos(source);

            // StartUpdateRemoteList, UpdateRemoteAdapterInfoList and FinishUpdateRemoteList
            DriverInfo[] list = remote.GetRemoteAlgos();
            remote.DownloadAdapterInfos(remote.GetAdapterInfos(), algoDir);
            Assert.True(File.Exists(Path.Combine(algoDir, "AdapterInfo", "1001_SampleAdapter.xml")));

            // A fresh folder for the index, so the search below sees only the drivers of the
            // remote list.
            using (var index = new SqLiteProvider(string.Empty, NewFolder("remote-index"), string.Empty))
            {
                foreach (var algo in list)
                {
                    index.IndexDriver(algo);
                }

                // SearchRemoteAlgorithms
                Assert.Equal(SampleId, index.GetAllDrivers().Single().DriverId);
                // The lower-case query still finds the upper-case device name, so the driver index
                // search ignores case.
                Assert.Equal(SampleId, index.SearchDriverIndex("sf25n08").Single().DriverId);
                Assert.Empty(index.SearchDriverIndex("no such part"));
            }

            var creator = new JobCreatorPresenter(NewFolder("jobs"), algoDir, null, s => { });
            try
            {
                EnsureSimulator(creator);
                LoadAlgos(creator);

                // IsDownloaded, which the downloaded filter hides (ApplyFilters)
                Assert.DoesNotContain(creator.AlgoList, x => x.DriverId == SampleId);

                // DoDownload, then FinishDownload's LoadAlgoList
                remote.DownloadDrivers(new[] { SampleId }, algoDir);
                Assert.Equal(File.ReadAllBytes(PackageTestData.SamplePackage), File.ReadAllBytes(Path.Combine(algoDir, "SampleFlash.algpkg")));
                Assert.Equal("SampleFlash.algpkg", remote.CurrentFile);
                Assert.Equal(100, (int)remote.DownloadProgress);
                Assert.Equal(100, (int)remote.OverallProgress);

                // The Job Creator's 5 s index poll adds it; the watcher sees no Created for a renamed file.
                LoadAlgos(creator);
                // The poll runs in the background, so the test waits for the entry instead of
                // asserting at once.
                WaitFor(() => creator.AlgoList.Any(x => x.DriverId == SampleId));
                Assert.Equal(Path.Combine(algoDir, "SampleFlash.algpkg"), creator.AlgoList.Single(x => x.DriverId == SampleId).DriverLocation);
            }
            finally
            {
                creator.CancelBackgroundWorkers();
                creator.DbgCancelAlgoLoading();
            }
        }

        [Theory]
        [InlineData("http")]
        [InlineData("ftp")]
        public void ServedSourceGivesTheListAdapterInfosAndPackages(string scheme)
        {
            string source = Publish();
            string algoDir = NewFolder("algos");
            int port = FreePort();
            // http.server and pyftpdlib each serve the published folder read-only at the chosen
            // address and port; the quotes keep a temp path with spaces as one argument.
            string arguments = scheme == "http"
                ? string.Format("-m http.server --bind {0} {1} --directory \"{2}\"", Address, port, source)
                : string.Format("-m pyftpdlib -i {0} -p {1} -d \"{2}\"", Address, port, source);

            // Uses /usr/bin/python3 when it exists and otherwise leaves the lookup of python3 to
            // PATH. Both output streams are redirected and then read asynchronously so the server
            // never blocks on a full pipe.
            using (var server = Process.Start(new ProcessStartInfo(File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3", arguments) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true }))
            {
                try
                {
                    server.ErrorDataReceived += (s, e) => { };
                    server.BeginErrorReadLine();
                    server.BeginOutputReadLine();
                    // The server takes a moment to start listening, so no request is made until a
                    // TCP connect succeeds.
                    WaitForPort(port);

                    // SetupRemoteAlgo
                    string url = string.Format("{0}://{1}:{2}/", scheme, Address, port);
                    // FTP logs in anonymously with a placeholder password, and HTTP gets empty
                    // credentials.
                    IRemoteAlgo remote = scheme == "http" ? (IRemoteAlgo)new HttpAlgos(url, string.Empty, string.Empty) : new FtpAlgos(url, "anonymous", "AlgoUpdater");

                    Assert.Equal(SampleId, remote.GetRemoteAlgos().Single().DriverId);
                    remote.DownloadAdapterInfos(remote.GetAdapterInfos(), algoDir);
                    remote.DownloadDrivers(new[] { SampleId }, algoDir);

                    Assert.True(File.Exists(Path.Combine(algoDir, "AdapterInfo", "1001_SampleAdapter.xml")));
                    Assert.Equal(File.ReadAllBytes(PackageTestData.SamplePackage), File.ReadAllBytes(Path.Combine(algoDir, "SampleFlash.algpkg")));
                    Assert.True(remote.NetworkSpeed > 0);
                    Assert.Equal(100, (int)remote.OverallProgress);
                }
                finally
                {
                    // Kill ends the server even if an assert failed; the wait is capped at 5 s so
                    // a stuck process cannot hang the test run.
                    server.Kill();
                    server.WaitForExit(5000);
                }
            }
        }

        [Fact]
        public void SourceThatIsNotThereThrowsTheErrorThePresenterNotifies()
        {
            // FinishUpdateRemoteList shows the task's error as "Error in finishing remote list update".
            Assert.ThrowsAny<IOException>(() => new NetworkAlgos(Path.Combine(NewFolder("gone"), "share")).GetRemoteAlgos());
            // FreePort returns a port that has just been released, so nothing answers there and
            // the HTTP request fails.
            Assert.Throws<WebException>(() => new HttpAlgos(string.Format("http://{0}:{1}/", Address, FreePort()), string.Empty, string.Empty).GetRemoteAlgos());
        }

        [Fact]
        public void CancelStopsTheDownloadAndLeavesNoPackage()
        {
            string algoDir = NewFolder("algos");
            var remote = new CancelledMidFile(Publish());
            // The list is read first, as the presenter does before starting a download.
            remote.GetRemoteAlgos();

            remote.DownloadDrivers(new[] { SampleId }, algoDir);

            // The cancel happens before the package is read, so the algorithm folder must stay
            // without files, not even a partial one.
            Assert.Empty(Directory.GetFiles(algoDir));
        }

        [Fact]
        public void PackageListedInASubfolderIsWrittenIntoTheAlgorithmFolder()
        {
            // A list written on Windows names the package in a subfolder of the source with '\'.
            string source = Publish();
            Directory.CreateDirectory(Path.Combine(source, "Drivers"));
            File.Move(Path.Combine(source, "SampleFlash.algpkg"), Path.Combine(source, "Drivers", "SampleFlash.algpkg"));
            string list = Path.Combine(source, NetworkAlgos.AlgoListFileName);
            // Only the list's entry is rewritten to the backslash form; the file itself is moved
            // into Drivers above to match it.
            File.WriteAllText(list, File.ReadAllText(list).Replace(">SampleFlash.algpkg<", ">Drivers\\SampleFlash.algpkg<"));
            string algoDir = NewFolder("algos");

            new WindowsShare(source).DownloadDrivers(new[] { SampleId }, algoDir);

            // Only the file name survives: the package lands directly in the algorithm folder, not
            // under a Drivers subfolder.
            Assert.Equal(new[] { Path.Combine(algoDir, "SampleFlash.algpkg") }, Directory.GetFiles(algoDir));
        }

        #region Helpers

        /// <summary>
        /// A folder holding the sample package and adapter info, with the lists written by the presenter's server-side tools.
        /// </summary>
        private static string Publish()
        {
            string source = NewFolder("source");
            Directory.CreateDirectory(Path.Combine(source, "AdapterInfo"));
            File.Copy(PackageTestData.SamplePackage, Path.Combine(source, "SampleFlash.algpkg"));
            File.Copy(Path.Combine(PackageTestData.AlgoDirectory, "AdapterInfo", "1001_SampleAdapter.xml"), Path.Combine(source, "AdapterInfo", "1001_SampleAdapter.xml"));

            // The tools use no state of the presenter; its constructor does not run under Mono.
            var tools = (DriverUpdaterPresenter)FormatterServices.GetUninitializedObject(typeof(DriverUpdaterPresenter));
            tools.CreateAlgorithmListXml(source);
            tools.CreateAdapterInfoList(Path.Combine(source, "AdapterInfo"));
            return source;
        }

        private static void LoadAlgos(JobCreatorPresenter creator)
        {
            // LoadAlgoList runs in the background, so the test waits for any earlier load to
            // finish before starting a new one and then waits for the new one.
            WaitFor(() => !creator.IsBusy);
            creator.LoadAlgoList(string.Empty);
            WaitFor(() => !creator.IsBusy);
        }

        /// <summary>
        /// Keeps the programmer list non-empty so ProgrammerListPresenter never adds its default address.
        /// </summary>
        private static void EnsureSimulator(JobRunnerPresenter runner)
        {
            // Adds the entry only when it is missing, so calling this again on a list that
            // persists does not add a duplicate.
            if (!runner.ProgrammerListPresenter.ProgrammerList.Any(p => p.IpAddress == "sim1"))
            {
                runner.ProgrammerListPresenter.NewProgrammerIP = "sim1";
                runner.ProgrammerListPresenter.NewProgrammerName = "sim1";
                runner.ProgrammerListPresenter.AddProgrammer(false);
            }
        }

        private static string NewFolder(string name)
        {
            // Each call makes a new GUID folder (32 hex digits, no hyphens) under the temp path,
            // so tests never share files. The name comes last, as in
            // …/algoupdater-tests/<guid>/algos.
            string folder = Path.Combine(Path.GetTempPath(), "algoupdater-tests", Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system pick a free port; the port is read from the bound
            // endpoint and then released for the caller to use.
            var listener = new TcpListener(IPAddress.Parse(Address), 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitForPort(int port)
        {
            WaitFor(() =>
            {
                try
                {
                    // A successful connect means the server is listening; the client is closed
                    // straight away. A SocketException means it is not listening yet, so the
                    // condition is retried.
                    using (new TcpClient(Address, port))
                    {
                        return true;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }

        private static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            // Polls every 100 ms; with the default 30 s that is about 300 checks before the assert
            // fails the test with "Timed out.".
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "Timed out.");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// The share source, with the user pressing Cancel once a package is open.
        /// </summary>
        private sealed class CancelledMidFile : NetworkAlgos
        {
            public CancelledMidFile(string folder)
                : base(folder)
            {
            }

            protected override void Fetch(string relativePath, Action<Stream, long> read)
            {
                // Cancel is called before base.Fetch, so the source is already cancelled when the
                // package stream is read; list and adapter files are fetched normally.
                if (relativePath.EndsWith(".algpkg"))
                {
                    this.Cancel();
                }

                base.Fetch(relativePath, read);
            }
        }

        /// <summary>
        /// The share source as Windows reads it, where '\' also separates folders.
        /// </summary>
        private sealed class WindowsShare : NetworkAlgos
        {
            public WindowsShare(string folder)
                : base(folder)
            {
            }

            protected override void Fetch(string relativePath, Action<Stream, long> read)
            {
                // Turns each backslash into a forward slash before the base fetch, so a list entry
                // like Drivers\SampleFlash.algpkg resolves on this platform.
                base.Fetch(relativePath.Replace('\\', '/'), read);
            }
        }

        #endregion
    }
}
