/*
 * Drives JobRunnerPresenter, JobCreatorPresenter and JobService against temporary folders to check
 * how the job, algorithm and programmer indexes follow the files on disk. Job packages come from
 * MakeJob, which builds and saves one from the sample algorithm. Extra algorithm packages come
 * from Package, which rewrites, signs and zips the sample driver XML. Presenters load in the
 * background, so each step waits on IsBusy through WaitFor, and every presenter is stopped in a
 * finally block so its loaders and workers are cancelled even when an assert fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Xml;
using AlbeRo.Viper.Data.Helpers;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.UI.Service.Provider.SQLite;
using Xunit;

namespace AlbeRo.Viper.WpfPresenter.Tests
{
    /// <summary>
    /// The job, algorithm and programmer indexes behind the Job Runner and Job Creator.
    /// </summary>
    public class IndexTests
    {
        [Fact]
        public void ProgrammersAddedInOneJobRunnerAreThereInTheNext()
        {
            // A random address keeps this entry distinct from any programmer left by earlier runs,
            // since the list outlives a single runner.
            var sim = "sim" + new Random().Next(100000, 999999);
            var first = NewRunner(NewFolder("jobs"));
            try
            {
                first.ProgrammerListPresenter.NewProgrammerIP = sim;
                first.ProgrammerListPresenter.NewProgrammerName = "Bench " + sim;
                first.ProgrammerListPresenter.AddProgrammer(false);
            }
            finally
            {
                // The first runner is stopped before the second is made, so the second can only
                // see the programmer through what was stored.
                Stop(first);
            }

            var second = NewRunner(NewFolder("jobs"));
            try
            {
                // SingleOrDefault gives null when the entry is missing, which the next assert
                // reports, and throws if the address appears twice.
                var again = second.ProgrammerListPresenter.ProgrammerList.SingleOrDefault(p => p.IpAddress == sim);
                Assert.NotNull(again);
                Assert.Equal("Bench " + sim, again.DisplayName);
                Assert.True(again.IsSimulator);
                // Removes the entry again so repeated runs do not pile up programmers; the check
                // below confirms the removal reached the stored programmer index.
                second.ProgrammerListPresenter.RemoveProgrammer(again);
            }
            finally
            {
                Stop(second);
            }

            using (var index = new SqLiteProvider(string.Empty, string.Empty, "C:\\LumenX"))
            {
                Assert.DoesNotContain(index.GetAllProgrammers(), p => p.IpAddress == sim);
            }
        }

        [Fact]
        public void EmptyJobFolderListsNoJobs()
        {
            var runner = NewRunner(NewFolder("jobs"));
            try
            {
                runner.LoadJobList(string.Empty);
                WaitFor(() => !runner.IsBusy);
                // An empty folder is not an error: the status text reports that no job was found
                // and the list stays empty.
                Assert.Equal("Job(s) not found.", runner.StatusText);
                Assert.Empty(runner.JobList);
            }
            finally
            {
                Stop(runner);
            }
        }

        [Fact]
        public void JobRunnerListsFiltersSelectsAndSavesNotes()
        {
            using (var data = new PackageTestData())
            {
                var jobs = NewFolder("jobs");
                // MakeJob writes into the test data folder, and the copy into the job folder is
                // what the runner indexes.
                File.Copy(MakeJob(data, "Alpha Board"), Path.Combine(jobs, "Alpha Board.jobpkg"));
                var runner = NewRunner(jobs);
                try
                {
                    Load(runner, string.Empty);
                    Assert.Equal(new[] { "Alpha Board" }, runner.JobList.Select(j => j.JobName));
                    Assert.Equal("Job list updated.", runner.StatusText);

                    // A package copied in later appears (file watcher or the 5 s poll).
                    File.Copy(MakeJob(data, "Beta Board"), Path.Combine(jobs, "Beta Board.jobpkg"));
                    // Both conditions are needed: the entry can appear while a reload is still
                    // running, and the next Load expects an idle runner.
                    WaitFor(() => runner.JobList.Any(j => j.JobName == "Beta Board") && !runner.IsBusy);

                    // The upper-case filter matches "Beta Board", so job filtering ignores case.
                    Load(runner, "BETA");
                    Assert.Equal(new[] { "Beta Board" }, runner.JobList.Select(j => j.JobName));
                    Load(runner, "no such job");
                    Assert.Equal("Job(s) not found.", runner.StatusText);
                    Load(runner, string.Empty);

                    // Selection by name ignores case too: the lower-case name selects "Alpha
                    // Board".
                    Assert.NotNull(runner.SelectJobByJobName("alpha board"));
                    Assert.Equal("Alpha Board", runner.SelectedJobPresenter.JobName);
                    // SelectJobByIndex takes a position in the current JobList, found here from
                    // Beta's entry, and returns true on success.
                    Assert.True(runner.SelectJobByIndex(runner.JobList.IndexOf(runner.JobList.First(j => j.JobName == "Beta Board"))));
                    Assert.Equal("Beta Board", runner.SelectedJobPresenter.JobName);

                    runner.SelectedJobPresenter.OperatorNotes = "Use the blue tray";
                    // SaveNotes runs in the background; once it finishes, the notes are checked in
                    // the list and in the package file itself.
                    runner.SaveNotes(string.Empty);
                    WaitFor(() => !runner.IsBusy);
                    Assert.Equal("Use the blue tray", runner.JobList.First(j => j.JobName == "Beta Board").Notes);
                    Assert.Equal("Use the blue tray", data.Packager.LoadPackage(Path.Combine(jobs, "Beta Board.jobpkg")).Notes);
                    // Notes are searchable, so this filter finds Beta only through the text just
                    // saved.
                    Load(runner, "blue tray");
                    Assert.Equal(new[] { "Beta Board" }, runner.JobList.Select(j => j.JobName));
                }
                finally
                {
                    Stop(runner);
                }
            }
        }

        [Fact]
        public void ChangingTheJobFolderReindexesItAndDeletedJobsGo()
        {
            using (var data = new PackageTestData())
            {
                var other = NewFolder("other");
                File.Copy(MakeJob(data, "Gamma"), Path.Combine(other, "Gamma.jobpkg"));
                var jobs = NewFolder("jobs");
                var runner = NewRunner(jobs);
                try
                {
                    Load(runner, string.Empty);
                    Assert.Empty(runner.JobList);

                    // A folder that does not exist: the indexer with a property name returns that
                    // property's validation message.
                    runner.DirectoryPresenter.NewJobDirectory = other + "-missing";
                    Assert.Equal("Error: could not find directory, go to Settings -> Settings for more information.", runner.DirectoryPresenter["NewJobDirectory"]);
                    // With an invalid folder, UpdateJobIndex refuses and copies the validation
                    // message into the status text.
                    Assert.False(runner.UpdateJobIndex(string.Empty));
                    Assert.Equal(runner.DirectoryPresenter["NewJobDirectory"], runner.StatusText);

                    runner.DirectoryPresenter.NewJobDirectory = other;
                    Assert.True(runner.UpdateJobIndex(string.Empty));
                    WaitFor(() => !runner.IsBusy);
                    Assert.Equal(new[] { "Gamma" }, runner.JobList.Select(j => j.JobName));
                    // Reindexing writes its index file into the newly chosen job folder.
                    Assert.True(File.Exists(Path.Combine(other, SqLiteProvider.JobIndexFileName)));

                    // Notes saved now go into the new folder's index, not the old one's
                    Assert.NotNull(runner.SelectJobByJobName("Gamma"));
                    runner.SelectedJobPresenter.OperatorNotes = "Gamma notes";
                    runner.SaveNotes(string.Empty);
                    WaitFor(() => !runner.IsBusy);
                    // Each provider opens the index of one job folder, so the old folder's index
                    // must hold no jobs and the new one must hold Gamma with its notes.
                    using (var oldIndex = new SqLiteProvider(jobs, string.Empty, string.Empty))
                        Assert.Empty(oldIndex.GetAllJobs());
                    using (var newIndex = new SqLiteProvider(other, string.Empty, string.Empty))
                        Assert.Equal("Gamma notes", newIndex.GetAllJobs().Single().Notes);

                    runner.DbgDeleteSelectedJob(0);
                    // The list being empty is the sign that the deletion has finished; the package
                    // file is checked only after that.
                    WaitFor(() => !runner.IsBusy && runner.JobList.Count == 0);
                    Assert.False(File.Exists(Path.Combine(other, "Gamma.jobpkg")));
                    Load(runner, string.Empty);
                    Assert.Equal("Job(s) not found.", runner.StatusText);
                }
                finally
                {
                    Stop(runner);
                }
            }
        }

        [Fact]
        public void JobCreatorListsAlgorithmsAndCreatesEditsDuplicatesAndDeletesJobs()
        {
            using (var data = new PackageTestData())
            {
                var jobs = NewFolder("jobs");
                Func<string[], string> algoFolder = packages =>
                {
                    var folder = NewFolder("algos");
                    foreach (var package in packages)
                    {
                        File.Copy(PackageTestData.SamplePackage, Path.Combine(folder, package));
                    }

                    Directory.CreateDirectory(Path.Combine(folder, "AdapterInfo"));
                    foreach (var info in Directory.GetFiles(Path.Combine(PackageTestData.AlgoDirectory, "AdapterInfo")))
                    {
                        File.Copy(info, Path.Combine(folder, "AdapterInfo", Path.GetFileName(info)));
                    }

                    return folder;
                };
                var algos = algoFolder(new[] { "SampleFlash.algpkg" });
                // Both files start empty, so the first listing holds only the sample package;
                // their content is written later to exercise the index poll.
                File.WriteAllBytes(Path.Combine(algos, "Same.algpkg"), new byte[0]);
                File.WriteAllBytes(Path.Combine(algos, "Other.algpkg"), new byte[0]);

                var creator = new JobCreatorPresenter(jobs, algos, null, s => { });
                EnsureSimulator(creator);
                try
                {
                    WaitFor(() => !creator.IsBusy);
                    creator.LoadAlgoList(string.Empty);
                    WaitFor(() => !creator.IsBusy);
                    // The status text names the folder the list was read from.
                    Assert.Equal("Algorithm list updated using directory: " + algos, creator.StatusText);
                    var algo = creator.AlgoList.Single();
                    Assert.Equal(Path.Combine(algos, "SampleFlash.algpkg"), algo.DriverLocation);
                    Assert.True(File.Exists(Path.Combine(algos, SqLiteProvider.AlgoIndexFileName)));

                    creator.LoadAlgoList("no such part");
                    WaitFor(() => !creator.IsBusy);
                    Assert.Empty(creator.AlgoList);
                    // A null filter behaves like an empty one and lists every algorithm again.
                    creator.LoadAlgoList(null);
                    WaitFor(() => !creator.IsBusy);
                    Assert.Single(creator.AlgoList);
                    creator.LoadAlgoList(algo.DeviceMenuName.ToLowerInvariant());
                    WaitFor(() => !creator.IsBusy);
                    Assert.Single(creator.AlgoList);
                    // LoadDeviceList returns true when the load starts; the device list is read
                    // only after the background work ends.
                    Assert.True(creator.LoadDeviceList(string.Empty));
                    WaitFor(() => !creator.IsBusy);
                    Assert.Equal(algo.DeviceMenuName, creator.DeviceList.Single().DeviceMenuName);

                    // Packages whose content arrives after their file was made (the watcher sees no change) reach the device
                    // list through the 5 s index poll: one row a device.
                    File.WriteAllBytes(Path.Combine(algos, "Same.algpkg"), Package(20014564376584, "SF25N08"));
                    File.WriteAllBytes(Path.Combine(algos, "Other.algpkg"), Package(20031744245767, "SF25N16"));
                    WaitFor(() => creator.DeviceList.Any(d => d.DeviceMenuName == "SF25N16"));
                    Assert.Equal(new[] { "SF25N08", "SF25N16" }, creator.DeviceList.Select(d => d.DeviceMenuName));

                    // Create: refused without an image, saved with one, then listed.
                    creator.CreateNewJob(0);
                    // The new job gets adapter 1001 and a name before the first save attempt.
                    creator.NewJobPresenter.SelectedAdapterId = "1001";
                    creator.NewJobPresenter.JobName = "Created";
                    Assert.False(creator.SaveJobToDisk());
                    data.AddImage(creator.NewJobPresenter, 0, data.BootImage);
                    Assert.True(creator.SaveJobToDisk(), creator.StatusText);
                    Assert.Equal("Saved job: Created", creator.StatusText);
                    Load(creator, string.Empty);
                    Assert.Equal(new[] { "Created" }, creator.JobList.Select(j => j.JobName));

                    // Edit and re-save.
                    Assert.NotNull(creator.SelectJobByJobName("Created"));
                    var selected = creator.SelectedJobPresenter.GetSelectedJob();
                    selected.ArchiveMode = JobArchiveMode.ReadyToPerform;
                    // A job whose archive mode is ReadyToPerform cannot be edited; switching it to
                    // Disabled lets the edit go ahead.
                    Assert.False(creator.EditSelectedJob());
                    Assert.Equal("Cannot edit archived job that is in the Ready state.", creator.StatusText);
                    selected.ArchiveMode = JobArchiveMode.Disabled;
                    Assert.True(creator.EditSelectedJob());
                    creator.NewJobPresenter.Description = "Edited once";
                    Assert.True(creator.SaveJobToDisk(), creator.StatusText);
                    // The description edit is searchable, so the "edited" filter finds the
                    // re-saved job.
                    Load(creator, "edited");
                    Assert.Equal(new[] { "Created" }, creator.JobList.Select(j => j.JobName));

                    // Duplicate.
                    creator.DuplicateJob(creator.JobList.Single());
                    // The duplicate gets the source name with " Copy (1)" appended and keeps the
                    // other fields, such as the edited description checked below.
                    Assert.Equal("Created Copy (1)", creator.NewJobPresenter.JobName);
                    Assert.True(creator.SaveJobToDisk(), creator.StatusText);
                    Load(creator, string.Empty);
                    Assert.Equal(new[] { "Created", "Created Copy (1)" }, creator.JobList.Select(j => j.JobName));
                    Assert.Equal("Edited once", creator.JobList.Last().Description);

                    // Delete to the recycle bin (stubs/Microsoft.VisualBasic: the freedesktop trash under XDG_DATA_HOME),
                    // then a job whose package is already gone.
                    var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                    var trash = NewFolder("data");
                    // Points the trash at a fresh folder so deleted files land where the test can
                    // look, and restores the old value in finally.
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", trash);
                    try
                    {
                        var copy = creator.JobList.Last();
                        creator.RemoveJobByItem(copy);
                        Assert.Equal("'Created Copy (1)' deleted.", creator.StatusText);
                        var kept = creator.JobList.Single();
                        Assert.Equal("Created", kept.JobName);
                        var package = Path.GetFileName(copy.JobLocation);
                        Assert.False(File.Exists(copy.JobLocation));
                        Assert.True(File.Exists(Path.Combine(trash, "Trash", "files", package)));
                        // A trash info file written next to the trashed file records where it came
                        // from.
                        Assert.StartsWith("[Trash Info]\nPath=", File.ReadAllText(Path.Combine(trash, "Trash", "info", package + ".trashinfo")));
                        Assert.True(File.Exists(kept.JobLocation));

                        // The package is removed by hand first, so deleting this job fails and the
                        // status asks the user to check the logs.
                        File.Delete(kept.JobLocation);
                        creator.RemoveJobByItem(kept);
                        Assert.Equal("Error deleting job; check logs", creator.StatusText);
                    }
                    finally
                    {
                        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
                    }

                    // Another algorithm folder: its packages are indexed and searchable, the old folder's are gone.
                    var other = algoFolder(new[] { "First.algpkg", "Second.algpkg" });
                    creator.DirectoryPresenter.NewAlgoDirectory = other;
                    // UpdateAlgoIndex switches to the new folder and rebuilds the index from it.
                    // Both new files are copies of the sample package, so the device-name search
                    // returns both and none from the old folder.
                    Assert.True(creator.UpdateAlgoIndex());
                    WaitFor(() => !creator.IsBusy);
                    creator.LoadAlgoList(algo.DeviceMenuName);
                    WaitFor(() => !creator.IsBusy);
                    Assert.Equal(new[] { "First.algpkg", "Second.algpkg" }, creator.AlgoList.Select(a => Path.GetFileName(a.DriverLocation)).OrderBy(n => n));
                }
                finally
                {
                    // Algorithm loading is cancelled before the presenter is stopped.
                    creator.DbgCancelAlgoLoading();
                    Stop(creator);
                }
            }
        }

        [Fact]
        public void UnreadablePackageIsLeftOutAndNotReindexedUntilItChanges()
        {
            using (var data = new PackageTestData())
            {
                var jobs = NewFolder("jobs");
                File.Copy(MakeJob(data, "Good"), Path.Combine(jobs, "Good.jobpkg"));
                var broken = Path.Combine(jobs, "Broken.jobpkg");
                // Text that is not a zip archive stands for a package that cannot be read.
                File.WriteAllText(broken, "not a zip");
                using (var index = new SqLiteProvider(string.Empty, string.Empty, string.Empty))
                {
                    var service = new UI.Service.JobService(data.Packager, index);
                    // Before any indexing, the service reports no change.
                    Assert.False(service.HasJobsChanged());

                    // Indexing skips the broken package instead of failing, so only Good is
                    // listed, and the service then reports no change.
                    service.IndexJobs(new[] { jobs });
                    Assert.Equal(new[] { "Good" }, service.GetAllJobs().Select(j => j.JobName));
                    Assert.False(service.HasJobsChanged());

                    // The broken file gets valid content, and its last-write time is set
                    // explicitly a minute ahead, so the change is seen whatever timestamp the copy
                    // leaves.
                    File.Copy(Path.Combine(jobs, "Good.jobpkg"), broken, true);
                    File.SetLastWriteTimeUtc(broken, DateTime.UtcNow.AddMinutes(1));
                    Assert.True(service.HasJobsChanged());
                    // After the change the repaired package is found by a search at its own path;
                    // the Where keeps only that path, so exactly one such hit is required.
                    Assert.Equal(new[] { broken }, service.SearchJobIndex("good").Select(j => j.JobLocation).Where(l => l == broken));
                }
            }
        }

        #region Helpers

        /// <summary>
        /// A job package from the sample algorithm, saved as JobCreatorPresenter.SaveJobToDisk saves a new job.
        /// </summary>
        internal static string MakeJob(PackageTestData data, string name)
        {
            // Builds the job the way a new job is made in the Job Creator: adapter, one boot image
            // and name, then validation and conversion into the ProgrammingJob.
            var presenter = data.NewJob();
            presenter.SelectedAdapterId = "1001";
            data.AddImage(presenter, 0, data.BootImage);
            presenter.JobName = name;
            presenter.ValidateJob();
            presenter.SetProgrammingJobFromProperties();
            var job = (ProgrammingJob)presenter.GetSelectedJob();
            // The presenter's AdapterId is copied onto the driver through reflection, with the
            // property looked up by name on the driver's runtime type.
            job.Driver.GetType().GetProperty("AdapterId").SetValue(job.Driver, presenter.AdapterId, null);
            // A new GUID per call keeps jobs made from the same sample distinct.
            job.JobId = Guid.NewGuid().ToString();
            job.MinRuntimeVersion = "1.0.0.15".FullVersion();
            job.FilePath = Path.Combine(data.Folder, name + ".jobpkg");
            using (var output = new FileStream(job.FilePath, FileMode.Create, FileAccess.Write))
            {
                // The package is written from the sample algorithm package's bytes and the
                // algorithm folder, into a file named after the job in the test data folder.
                data.Packager.SavePackage(job, new MemoryStream(File.ReadAllBytes(PackageTestData.SamplePackage)), output, PackageTestData.AlgoDirectory);
            }

            return job.FilePath;
        }

        /// <summary>
        /// A signed algorithm package of the sample algorithm with another driver id and part name (data/README.md).
        /// </summary>
        private static byte[] Package(ulong driverId, string part)
        {
            // Whitespace is preserved so the document is signed and saved exactly as loaded, apart
            // from the edited nodes.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(Path.Combine(PackageTestData.AlgoDirectory, "SampleFlash.xml"));
            doc.SelectSingleNode("/Driver/DriverId").InnerText = driverId.ToString();
            // The device menu name and every part name are set to the same value, so indexing and
            // search see one part name per package.
            foreach (XmlNode node in doc.SelectNodes("/Driver/DeviceMenuName|/Driver/PartNames/PartName"))
            {
                node.InnerText = part;
            }

            // A fresh 1024-bit DSA key signs each package. The empty reference covers the whole
            // document, the enveloped transform leaves the signature element out of the digest,
            // and the public key is embedded in KeyInfo.
            var key = new DSACryptoServiceProvider(1024);
            var signed = new SignedXml(doc) { SigningKey = key, KeyInfo = new KeyInfo() };
            var reference = new Reference(string.Empty);
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signed.AddReference(reference);
            signed.KeyInfo.AddClause(new DSAKeyValue(key));
            signed.ComputeSignature();
            doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));
            using (var zip = new Ionic.Zip.ZipFile())
            using (var stream = new MemoryStream())
            {
                // The package is a zip holding the signed XML as a single driver.xml entry,
                // returned as bytes.
                zip.AddEntry("driver.xml", doc.OuterXml);
                zip.Save(stream);
                return stream.ToArray();
            }
        }

        private static void Load(JobRunnerPresenter runner, string filter)
        {
            // Job loading runs in the background, so the test waits before and after, and the list
            // is stable when the caller asserts.
            WaitFor(() => !runner.IsBusy);
            runner.LoadJobList(filter);
            WaitFor(() => !runner.IsBusy);
        }

        private static string NewFolder(string name)
        {
            var folder = Path.Combine(Path.GetTempPath(), "index-tests", Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static JobRunnerPresenter NewRunner(string jobFolder)
        {
            // Each runner gets its own job folder, a null argument and a status callback that does
            // nothing.
            var runner = new JobRunnerPresenter(jobFolder, null, s => { });
            EnsureSimulator(runner);
            return runner;
        }

        /// <summary>
        /// Keeps the programmer list non-empty so ProgrammerListPresenter never adds its default address.
        /// </summary>
        private static void EnsureSimulator(JobRunnerPresenter runner)
        {
            if (!runner.ProgrammerListPresenter.ProgrammerList.Any(p => p.IpAddress == "sim1"))
            {
                runner.ProgrammerListPresenter.NewProgrammerIP = "sim1";
                runner.ProgrammerListPresenter.NewProgrammerName = "sim1";
                runner.ProgrammerListPresenter.AddProgrammer(false);
            }
        }

        private static void Stop(JobRunnerPresenter runner)
        {
            // Job loading is cancelled first, then the presenter's background workers.
            runner.DbgCancelJobLoading();
            runner.CancelBackgroundWorkers();
        }

        private static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            // Polls every 100 ms; with the default 30 s that is about 300 checks before the assert
            // fails with "Timed out.".
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "Timed out.");
                Thread.Sleep(100);
            }
        }

        #endregion
    }
}
