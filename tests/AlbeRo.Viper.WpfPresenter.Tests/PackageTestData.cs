/*
 * Builds the fixtures that the package tests share. It makes a unique temp folder holding two
 * generated image files, and a JobPackager wired with 7-Zip archives and a driver extractor that
 * checks XML signatures. NewJob, AddImage and Save repeat the Job Creator's steps in order: load
 * the sample driver, place images in regions, validate, then write a .jobpkg whose driver comes
 * from the sample package. The sample package is found by walking up from the test binaries.
 * Dispose deletes the temp folder with every file written into it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.DriverManagement;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.Security;
using AlbeRo.Viper.WpfPresenter;

namespace AlbeRo.Viper.WpfPresenter.Tests
{
    /// <summary>
    /// The sample algorithm package (data/Algorithms), image files and a job built as the Job Creator builds it.
    /// </summary>
    internal sealed class PackageTestData : IDisposable
    {
        public PackageTestData()
        {
            this.Folder = Path.Combine(Path.GetTempPath(), "packagetests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.Folder);

            // SingleMemoryRangePresenter's own MEF catalog needs the folder (an empty one: no plug-ins)
            Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "Plugins"));

            // Boot image, 16 KiB: block 0 holds two runs 0x100 apart (one piece), blocks 1-2 blank, block 3 data.
            this.BootImage = this.WriteImage("boot.bin", 0x4000, b => (b >= 0x10 && b < 0x20) || (b >= 0x120 && b < 0x200) || b >= 0x3000);

            // Main image, 64 KiB, no blank byte.
            this.MainImage = this.WriteImage("main.bin", 0x10000, b => true);
            this.Packager = new JobPackager(new SevenZipArchiveFactory(), new DriverExtractor(new SevenZipArchiveFactory(), new DSAXmlValidator()));
        }

        public static string AlgoDirectory
        {
            get
            {
                // Walks from the test binaries' folder towards the file-system root and returns
                // the first data/Algorithms folder that contains SampleFlash.algpkg, whatever the
                // depth of the build output.
                for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                {
                    string candidate = Path.Combine(dir.FullName, "data", "Algorithms");
                    if (File.Exists(Path.Combine(candidate, "SampleFlash.algpkg")))
                    {
                        return candidate;
                    }
                }

                throw new FileNotFoundException("data/Algorithms/SampleFlash.algpkg");
            }
        }

        public static string SamplePackage
        {
            get { return Path.Combine(AlgoDirectory, "SampleFlash.algpkg"); }
        }

        public string Folder { get; private set; }

        public string BootImage { get; private set; }

        public string MainImage { get; private set; }

        public JobPackager Packager { get; private set; }

        public IDriver LoadSampleDriver()
        {
            using (var package = File.OpenRead(SamplePackage))
            {
                return this.Packager.DriverExtractor.GetDriverFromPackage(package);
            }
        }

        /// <summary>A new job from the sample algorithm in a SingleJobPresenter, as JobCreatorPresenter.CreateNewJob makes it.</summary>
        public SingleJobPresenter NewJob()
        {
            var presenter = new SingleJobPresenter(this.Packager, new ConfigurationAccessLevel());
            presenter.SetSelectedJobNew(this.LoadSampleDriver(), new ConfigurationAccessLevel());
            presenter.SetForEdit(true);
            return presenter;
        }

        /// <summary>Places an image in a region, as the view's "add image" does.</summary>
        public SingleMemoryRangePresenter AddImage(SingleJobPresenter job, int region, string image)
        {
            var range = new SingleMemoryRangePresenter(job.Regions[region]);
            range.UserDataPath = image;
            job.Regions[region].Ranges.Add(range);
            return range;
        }

        /// <summary>Validates and saves the job as JobCreatorPresenter.SaveJobToDisk does for a new job.</summary>
        public string Save(SingleJobPresenter presenter, string name)
        {
            presenter.JobName = name;
            // Nothing is written unless validation passes; the error messages are joined with "; "
            // so a failing test shows them all.
            presenter.ValidateJob();
            if (presenter.HasErrors)
            {
                throw new InvalidOperationException(string.Join("; ", presenter.ValidationErrors.Select(e => e.Message)));
            }

            string path = Path.Combine(this.Folder, name + ".jobpkg");
            presenter.SetProgrammingJobFromProperties();
            var job = (ProgrammingJob)presenter.GetSelectedJob();
            // AdapterId is set by reflection on the driver's runtime type, so that type must have
            // a public settable property of that name.
            job.Driver.GetType().GetProperty("AdapterId").SetValue(job.Driver, presenter.AdapterId, null);
            job.FilePath = path;
            using (var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
            {
                // The driver source is an in-memory copy of the sample package, and AlgoDirectory
                // is passed as the algorithm folder.
                this.Packager.SavePackage(job, new MemoryStream(File.ReadAllBytes(SamplePackage)), fs, AlgoDirectory);
            }

            return path;
        }

        public static string Run7z(string arguments)
        {
            var info = new ProcessStartInfo("7z", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                // Standard output is read to the end before waiting, so a full pipe cannot stall
                // 7z. A process still running after 30 s is killed, and the output read so far is
                // returned.
                string output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(30000))
                {
                    process.Kill();
                }

                return output;
            }
        }

        public void Dispose()
        {
            Directory.Delete(this.Folder, true);
        }

        private string WriteImage(string name, int length, Func<int, bool> isData)
        {
            var bytes = new byte[length];
            // Seeding with the length gives the same image on every run. Next(0, 255) yields
            // 0-254, so a data byte never equals the 0xFF blank value and the blank layout is
            // exactly what isData says.
            var random = new Random(length);
            for (int i = 0; i < length; i++)
            {
                bytes[i] = isData(i) ? (byte)random.Next(0, 255) : (byte)0xFF;
            }

            string path = Path.Combine(this.Folder, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }
    }
}
