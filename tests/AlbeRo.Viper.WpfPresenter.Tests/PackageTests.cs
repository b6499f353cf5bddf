/*
 * Exercises the job package end to end. A job is built and saved through PackageTestData, listed
 * with the 7z tool, reopened with LoadPackage, checked region by region and saved again from its
 * own package. Other tests cover SingleMemoryRangePresenter's offset checks, its splitting into
 * non-blank pieces and its checksums. They also cover MEF plug-in loading beside a missing or
 * broken Plugins folder, signature checking of algorithm packages, and zip interchange between the
 * 7-Zip and DotNetZip factories. xUnit makes a new instance for each test, so each test has its
 * own PackageTestData, and Dispose deletes it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.DriverManagement;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.WpfPresenter;
using PluginsInterface;
using Xunit;

namespace AlbeRo.Viper.WpfPresenter.Tests
{
    /// <summary>
    /// Job and algorithm packages, memory ranges, checksums and plug-ins.
    /// </summary>
    [Collection("Programmers")]
    public class PackageTests : IDisposable
    {
        private readonly PackageTestData data = new PackageTestData();

        public void Dispose()
        {
            this.data.Dispose();
        }

        [Fact]
        public void NewJobShowsTheAlgorithmAndIsRefusedWithoutAnImage()
        {
            var job = this.data.NewJob();
            job.SelectedAdapterId = "1001";

            Assert.Equal(new[] { "Boot", "Main" }, job.Regions.Select(r => r.Name));
            Assert.Equal(new[] { string.Empty, "1001", "1002" }, job.AdapterIdStrings);
            Assert.Equal(new[] { "Blank check", "Write protect", "Vcc (mV)" }, job.Settings.Select(s => s.Name));
            Assert.Equal("Boot lock bits", job.Regions[0].Settings.Single().Name);

            job.ValidateJob();

            // Neither region has an image yet, so validation fails with HasErrors set and
            // IsValidated left false.
            Assert.True(job.HasErrors);
            Assert.False(job.IsValidated);
            Assert.Contains(job.ValidationErrors, e => e.Message.StartsWith("No Image has been added to this job"));
        }

        [Fact]
        public void SavedJobOpensAgainWithItsRegionsRangesAndSettings()
        {
            var job = this.data.NewJob();
            job.SelectedAdapterId = "1002";
            this.data.AddImage(job, 0, this.data.BootImage);
            // Display strings are hex, so "8000" puts the main image at device offset 0x8000 once
            // Validate parses it.
            this.data.AddImage(job, 1, this.data.MainImage).RangeStartForDisplay = "8000";
            job.Regions[1].Ranges[0].Validate();
            var vcc = job.Settings.Single(s => s.Name == "Vcc (mV)");
            vcc.InputValue = "1800";
            job.Regions[0].Settings.Single().InputValue = "LOCK-5A";

            string path = this.data.Save(job, "Saved");

            string listing = PackageTestData.Run7z("l \"" + path + "\"");
            // Boot's two pieces are stored as range0_0 and range0_1 and main's single piece as
            // range1_0, beside job.xml and the driver under locked/.
            foreach (var entry in new[] { "job.xml", "locked/driver.algpkg", "data/range0_0.bin", "data/range0_1.bin", "data/range1_0.bin" })
            {
                Assert.Contains(entry, listing);
            }

            var opened = this.data.Packager.LoadPackage(path);
            var again = new SingleJobPresenter(this.data.Packager, new ConfigurationAccessLevel());
            again.SetNewProgrammingJob(opened);

            Assert.Equal(path, again.FilePath);
            Assert.Equal("Saved", again.JobName);
            Assert.Equal("1002", again.SelectedAdapterId);
            Assert.Equal(new[] { "Boot", "Main" }, again.Regions.Select(r => r.Name));
            // After reopening, each region has one range; main's load length is the whole
            // 0x10000-byte file and boot's range keeps its two pieces.
            Assert.Equal(new[] { 1, 1 }, again.Regions.Select(r => r.Ranges.Count));
            var main = again.Regions[1].Ranges[0];
            Assert.Equal(0x8000, main.RangeStartByteOffset);
            Assert.Equal(0x10000, main.FileLoadLength);
            Assert.Equal(2, again.Regions[0].Ranges[0].GetMemoryRange().SubRangeIndexes.Count);
            // Vcc was typed as the string "1800" and comes back as the uint 1800.
            Assert.Equal((uint)1800, again.Settings.Single(s => s.Name == "Vcc (mV)").InputValue);
            Assert.Equal("LOCK-5A", again.Regions[0].Settings.Single().InputValue);

            // The range's data comes out of the package: its CRC-32 equals the image file's.
            main.CalculateCrc();
            Assert.Equal(Crc32(File.ReadAllBytes(this.data.MainImage)), main.CrcValue);
            var boot = File.ReadAllBytes(this.data.BootImage);
            again.Regions[0].Ranges[0].CalculateCrc();
            // Boot's CRC covers only its pieces, 0x0000-0x0FFF then 0x3000-0x3FFF (0x2000 bytes),
            // and skips the blank 0x1000-0x2FFF.
            Assert.Equal(Crc32(boot.Take(0x1000).Concat(boot.Skip(0x3000)).ToArray()), again.Regions[0].Ranges[0].CrcValue);

            // Re-save as JobCreatorPresenter.SaveJobToDisk does: the driver and the data come from the old package,
            // also when the user's image files are gone.
            File.Delete(this.data.MainImage);
            // Runs after main.bin is deleted, so the reopened job's ranges must not need the
            // user's image file.
            again.ValidateJob();
            Assert.False(again.HasErrors);
            string resaved = Path.Combine(this.data.Folder, "Resaved.jobpkg");
            using (var fs = new FileStream(resaved, FileMode.OpenOrCreate, FileAccess.Write))
            using (var ms = new MemoryStream())
            {
                using (var extractor = this.data.Packager.ArchiveFactory.ExtractArchive(path))
                {
                    // The old job's driver package is copied from its locked/ folder into memory
                    // and given to SavePackage as the driver source.
                    extractor.ExtractFile("driver.algpkg", "locked", ms);
                }

                this.data.Packager.SavePackage((ProgrammingJob)again.GetSelectedJob(), ms, fs, PackageTestData.AlgoDirectory);
            }

            var reopened = this.data.Packager.LoadPackage(resaved);
            // Sub-range counts of {2, 1} show that boot's split survives the second save.
            Assert.Equal(new[] { 2, 1 }, reopened.Ranges.Select(r => r.SubRangeIndexes.Count));
            Assert.Equal((uint)1800, reopened.Driver.Inputs.Single(i => i.Name == "Vcc (mV)").Value);
        }

        [Fact]
        public void RangeOffsetsAreCheckedAgainstTheFileAndTheRegion()
        {
            var job = this.data.NewJob();
            var range = this.data.AddImage(job, 0, this.data.BootImage);

            // The view shows the indexer's answer after each edit.
            range.FileStartOffsetForDisplay = "4001";
            // The indexer returns the error for one property, or null when that property is valid;
            // 0x4001 lies past the end of the 0x4000-byte boot image.
            Assert.Equal("Error: file start offset is out of range", range["FileStartOffsetForDisplay"]);
            range.FileStartOffsetForDisplay = "1000";
            Assert.Null(range["FileStartOffsetForDisplay"]);
            range.FileLoadLengthForDisplay = "4000";
            // From file offset 0x1000, a length of 0x4000 would end at 0x5000, beyond the file;
            // 0x3000 ends exactly at 0x4000 and is accepted.
            Assert.Equal("Error: file load length is exceeding image file / 4k padding", range["FileLoadLengthForDisplay"]);
            range.FileLoadLengthForDisplay = "3000";
            range.RangeStartForDisplay = "10000";
            Assert.Equal("Error: range start offset is out of range", range["RangeStartForDisplay"]);
            range.RangeStartForDisplay = "800";
            Assert.False(range.Validate());
            // Even an offset inside the region fails Validate when it is not a multiple of the
            // 0x1000 page; 0x800 fails and 0x2000 passes.
            Assert.Equal("Error: device start offset 0x800 is not aligned to the page size of 0x1000", range.StatusText);

            range.RangeStartForDisplay = "2000";
            Assert.True(range.Validate());
            Assert.Equal(0x1000, range.FileStartOffset);
            Assert.Equal(0x3000, range.FileLoadLength);
            Assert.Equal(0x2000, range.RangeStartByteOffset);
        }

        [Fact]
        public void RangeWithoutAPieceListIsCheckedForItsImageFile()
        {
            var job = new ProgrammingJob(this.data.LoadSampleDriver());
            // The range has no piece list and its UserDataPath names a file that does not exist.
            job.Ranges.Add(new MemoryRange { UserDataPath = "gone.bin", ByteLength = 0x1000, SubRangeIndexes = null });
            var errors = new Collection<DriverValidationError>();

            // Validate still returns true; the missing file appears only as an entry in errors,
            // naming region Boot.
            Assert.True(job.Validate(errors));
            Assert.Contains(errors, e => e.Message == "Image file gone.bin of region Boot does not exist.");
        }

        [Fact]
        public void ImageIsSplitIntoItsNonBlankPieces()
        {
            var job = this.data.NewJob();
            var range = this.data.AddImage(job, 0, this.data.BootImage);

            // ApplyToModel builds the pieces: the blank blocks 1-2 are left out, block 0 with its
            // two runs becomes one piece, and block 3 becomes the other.
            range.ApplyToModel();

            var pieces = range.GetMemoryRange().SubRangeIndexes;
            Assert.Equal(new long[] { 0, 0x3000 }, pieces.Select(p => p.FileOffset));
            Assert.Equal(new long[] { 0x1000, 0x1000 }, pieces.Select(p => p.ByteLength));
            var image = File.ReadAllBytes(this.data.BootImage);
            // Each piece's DataFile holds exactly its part of the image.
            Assert.Equal(image.Skip(0x3000).ToArray(), File.ReadAllBytes(pieces[1].DataFile));
        }

        [Fact]
        public void WithoutOptimizationTheImagePartStillStartsAtTheRangeStart()
        {
            var range = this.data.AddImage(this.data.NewJob(), 1, this.data.MainImage);
            range.FileStartOffsetForDisplay = "1000";
            range.FileLoadLengthForDisplay = "F000";
            Assert.True(range.Validate());
            // Validate runs with optimization on; with it off, ApplyToModel yields a single piece
            // for the whole loaded part.
            range.OptimizationEnabled = false;

            range.ApplyToModel();

            // The runner places a piece at the range's StartByteOffset + FileOffset.
            var piece = range.GetMemoryRange().SubRangeIndexes.Single();
            // FileOffset counts from the start of the loaded part, so it is 0 even though loading
            // starts at file offset 0x1000; the piece holds image bytes 0x1000-0xFFFF.
            Assert.Equal(0, piece.FileOffset);
            Assert.Equal(File.ReadAllBytes(this.data.MainImage).Skip(0x1000), File.ReadAllBytes(piece.DataFile));
        }

        [Fact]
        public void BuiltInChecksumsAreComputedOverTheRange()
        {
            var job = this.data.NewJob();
            var range = this.data.AddImage(job, 1, this.data.MainImage);
            range.FileStartOffsetForDisplay = "1000";
            range.FileLoadLengthForDisplay = "2000";
            Assert.True(range.Validate());
            var bytes = File.ReadAllBytes(this.data.MainImage).Skip(0x1000).Take(0x2000).ToArray();

            // SelectedCrc indexes this list, so index 0 is the 8-bit checksum, 1 is CRC-32 and 2
            // is MD5.
            Assert.Equal(new[] { "Checksum 8-bit", "CRC-32", "MD5" }, range.CrcList.Select(c => c.Name));
            // The 8-bit value is the byte sum masked to 0xFF. It and CRC-32 use {0:X}, so they
            // have no leading zeros. MD5 is the full hex digest with its dashes removed.
            var expected = new[]
            {
                string.Format("{0:X}", bytes.Sum(b => b) & 0xFF),
                Crc32(bytes),
                BitConverter.ToString(MD5.Create().ComputeHash(bytes)).Replace("-", string.Empty)
            };
            // The image is also open in another program (for reading).
            using (File.OpenRead(this.data.MainImage))
            {
                // The image stays open for reading by another handle throughout, so CalculateCrc
                // has to open it in a way that allows another reader.
                for (int i = 0; i < expected.Length; i++)
                {
                    range.SelectedCrc = i;
                    range.CalculateCrc();
                    Assert.Equal(expected[i], range.CrcValue);
                }
            }
        }

        [Fact]
        public void OperatorNotesAreSavedIntoThePackage()
        {
            var job = this.data.NewJob();
            job.SelectedAdapterId = "1001";
            this.data.AddImage(job, 1, this.data.MainImage);
            // The job is saved once; the notes are then written into that same file and read back
            // through a fresh LoadPackage.
            string path = this.data.Save(job, "Notes");
            var selected = new SingleJobPresenter(this.data.Packager, new ConfigurationAccessLevel());
            selected.SetNewProgrammingJob(this.data.Packager.LoadPackage(path));

            selected.OperatorNotes = "Use the blue tray.";
            selected.SaveOperatorNotes();

            Assert.Equal("Use the blue tray.", this.data.Packager.LoadPackage(path).Notes);
        }

        [Fact]
        public void PluginOptionsLoadAndSaveWithoutPlugins()
        {
            var options = new PluginsOptionsPresenter();

            // Uses the empty Plugins folder that PackageTestData creates under the current
            // directory; saving with no options must not throw.
            options.SavePluginSettings();

            Assert.Empty(options.PluginOptions);
        }

        [Fact]
        public void RangesAndPluginOptionsOpenWithoutAPluginFolderOrBesideABrokenPlugin()
        {
            var job = this.data.NewJob();
            string working = Environment.CurrentDirectory;
            // The current directory becomes the test's temp folder, which has no Plugins folder,
            // until the next lines create one. The finally block restores the directory even when
            // an assertion fails.
            Environment.CurrentDirectory = this.data.Folder;
            try
            {
                // With no Plugins folder, the range still offers its three built-in checksums.
                Assert.Equal(3, this.data.AddImage(job, 1, this.data.MainImage).CrcList.Count);
                Directory.CreateDirectory("Plugins");
                // The test assembly itself is copied in as a plug-in. Its BrokenPluginOptions
                // export throws when constructed, and the presenter must still come up, with an
                // empty option list.
                File.Copy(typeof(BrokenPluginOptions).Assembly.Location, Path.Combine("Plugins", "Broken.dll"));
                Assert.Empty(new PluginsOptionsPresenter().PluginOptions);
            }
            finally
            {
                Environment.CurrentDirectory = working;
            }
        }

        [Fact]
        public void AlgorithmPackageWithABrokenSignatureIsRefused()
        {
            string tampered = Path.Combine(this.data.Folder, "tampered.algpkg");
            File.Copy(PackageTestData.SamplePackage, tampered);
            var zip = new DotNetZipArchiveFactory();
            string xml;
            using (var archive = zip.ExtractArchive(tampered))
            using (var stream = new MemoryStream())
            {
                archive.ExtractFile("driver.xml", stream);
                xml = new StreamReader(stream).ReadToEnd();
            }

            using (var archive = zip.CreateArchive())
            {
                // One value inside driver.xml is replaced and the entry is rewritten in the
                // package, so GetDriverFromPackage must reject it with an InvalidDataException
                // mentioning the signature.
                archive.AddFileToExistingArchive(tampered, "driver.xml", new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml.Replace("65536", "131072"))));
            }

            using (var package = File.OpenRead(tampered))
            {
                var fault = Assert.Throws<InvalidDataException>(() => this.data.Packager.DriverExtractor.GetDriverFromPackage(package));
                Assert.Contains("signature", fault.Message);
            }
        }

        [Fact]
        public void ZipArchivesOfBothFactoriesReadEachOther()
        {
            string sevenZip = Path.Combine(this.data.Folder, "a.zip");
            using (var archive = new SevenZipArchiveFactory().CreateArchive())
            {
                archive.AddEntry("locked/driver.algpkg", PackageTestData.SamplePackage, false);
                using (var stream = new MemoryStream())
                {
                    archive.ExtractFile("driver.algpkg", "locked", stream);
                    Assert.Equal(File.ReadAllBytes(PackageTestData.SamplePackage), stream.ToArray());
                }

                using (var output = File.Create(sevenZip))
                {
                    archive.Save(output);
                }

                // The settings entry is added to the zip already saved on disk, after the archive
                // object has written it.
                archive.AddFileToExistingArchive(sevenZip, Path.Combine("PSV-SN-1", "AHSettings.xml"), new MemoryStream(new byte[] { 1, 2, 3 }));
            }

            using (var archive = new DotNetZipArchiveFactory().ExtractArchive(sevenZip))
            using (var stream = new MemoryStream())
            {
                // Ordinal sorting puts 'P' before 'l', so the expected order does not depend on
                // culture; names are listed with '/'.
                Assert.Equal(new[] { "PSV-SN-1/AHSettings.xml", "locked/driver.algpkg" }, archive.FileEntries.Select(e => e.Filename).OrderBy(n => n, StringComparer.Ordinal));
                archive.ExtractFile("driver.algpkg", "locked", stream);
                Assert.Equal(File.ReadAllBytes(PackageTestData.SamplePackage), stream.ToArray());
                // DotNetZip replaces the entry, addressed with a backslash path, with the single
                // byte 4. 7-Zip must then find it by the backslash name and read it by the slash
                // name.
                archive.AddFileToExistingArchive(sevenZip, "PSV-SN-1\\AHSettings.xml", new MemoryStream(new byte[] { 4 }));
            }

            using (var archive = new SevenZipArchiveFactory().ExtractArchive(sevenZip))
            using (var stream = new MemoryStream())
            {
                Assert.True(archive.ContainsEntry("PSV-SN-1\\AHSettings.xml"));
                archive.ExtractFile("PSV-SN-1/AHSettings.xml", stream);
                Assert.Equal(new byte[] { 4 }, stream.ToArray());
            }
        }

        /// <summary>A plug-in that cannot be made: its settings file is unreadable.</summary>
        [Export(typeof(IPluginOptions))]
        public class BrokenPluginOptions : IPluginOptions
        {
            /// <summary>
            /// Throwing here makes MEF fail when it creates this export, so an instance never
            /// exists.
            /// </summary>
            public BrokenPluginOptions()
            {
                throw new IOException("settings file unreadable");
            }

            public string Name { get; private set; }

            public bool Load() { return true; }

            public bool Save() { return true; }
        }

        private static string Crc32(byte[] bytes)
        {
            // The result is cast to uint and printed as upper-case hex without leading zeros, the
            // form that CrcValue is compared in.
            var crc = new Ionic.Crc.CRC32();
            crc.SlurpBlock(bytes, 0, bytes.Length);
            return string.Format("{0:X}", (uint)crc.Crc32Result);
        }
    }
}
