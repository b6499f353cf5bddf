using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.ProgrammerInterface.Data;
using Utils;

namespace AlbeRo.Viper.HostTools
{
    /// <summary>
    /// Reads a device's contents from a programmer into image files, in pieces over the programmer's command
    /// port (command READDEVICE: adapter id, region, start, length, algorithm name).
    /// </summary>
    public static class ReadDevice
    {
        /// <summary>
        /// The largest piece read with one command.
        /// </summary>
        private const int PieceBytes = 1024 * 1024;

        /// <summary>
        /// Gets the file currently being written by a read, or null when none is.
        /// </summary>
        public static string CurrentFile { get; private set; }

        /// <summary>
        /// Reads a region of the device with the given algorithm package into one image file in the output folder.
        /// </summary>
        /// <param name="algoPath">The algorithm package.</param>
        /// <param name="ip">The programmer's address.</param>
        /// <param name="outputDir">The folder for the image files.</param>
        /// <param name="regionIndex">The memory region to read.</param>
        /// <param name="startAddress">The first byte to read.</param>
        /// <param name="byteLength">The number of bytes to read.</param>
        /// <param name="adapterId">The adapter the device sits in.</param>
        /// <returns>The image files written.</returns>
        public static List<string> ReadDeviceUsingAlgoFile(string algoPath, string ip, string outputDir, int regionIndex, long startAddress, long byteLength, uint adapterId)
        {
            // Example: algoPath "Flash.alg", region 2, start 0x10000 gives
            // "Flash_Region2_00010000.bin". X8 pads to at least 8 uppercase hex digits. A null
            // algoPath gives the prefix "Device" and an empty algorithm name.
            var name = string.Format(CultureInfo.InvariantCulture, "{0}_Region{1}_{2:X8}.bin", Path.GetFileNameWithoutExtension(algoPath ?? "Device"), regionIndex, startAddress);
            var file = Path.Combine(outputDir, name);
            ReadRegion(ip, Path.GetFileName(algoPath ?? string.Empty), adapterId, regionIndex, startAddress, byteLength, file);
            return new List<string> { file };
        }

        /// <summary>
        /// Splits a file into pieces of at most the given size, named after the file with a running number.
        /// </summary>
        /// <param name="file">The file to split.</param>
        /// <param name="chunkBytes">The largest piece, in bytes.</param>
        /// <param name="outputDir">The folder for the pieces.</param>
        /// <param name="n">The number of the first piece.</param>
        /// <returns>The pieces written.</returns>
        public static List<string> SplitFile(string file, int chunkBytes, string outputDir, int n)
        {
            var pieces = new List<string>();
            // chunkBytes must be positive. The buffer never exceeds PieceBytes, so a larger piece
            // is filled by several reads.
            var buffer = new byte[Math.Min(chunkBytes, PieceBytes)];
            using (var input = File.OpenRead(file))
            {
                while (input.Position < input.Length)
                {
                    // Example: "img.bin" with n = 3 gives img_3.bin, img_4.bin and so on. The last
                    // piece may be shorter, and an empty file gives no pieces.
                    var piece = Path.Combine(outputDir, string.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}", Path.GetFileNameWithoutExtension(file), n++, Path.GetExtension(file)));
                    using (var output = File.Create(piece))
                    {
                        long left = chunkBytes;
                        int read;
                        while (left > 0 && (read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
                        {
                            output.Write(buffer, 0, read);
                            left -= read;
                        }
                    }

                    pieces.Add(piece);
                }
            }

            return pieces;
        }

        /// <summary>
        /// Reads the job's memory ranges (the driver's whole regions when the job has none) from the device on
        /// one programmer, one image file per range: "&lt;saveName&gt;_&lt;n&gt;.bin", n counting up.
        /// </summary>
        /// <param name="job">The job whose device is read.</param>
        /// <param name="ip">The programmer's address.</param>
        /// <param name="savePathHint">Where to save the images: a folder, or a file in the folder.</param>
        /// <param name="saveName">The base name of the image files.</param>
        /// <param name="n">The number of the first image file.</param>
        /// <returns>The image files written.</returns>
        public static List<string> ReadImageDataFromDeviceHelper(IProgrammingJob job, string ip, string savePathHint, string saveName, int n)
        {
            // A hint naming an existing folder is used as it is. Otherwise its directory part is
            // used, and an empty result falls back to the current directory.
            var folder = string.IsNullOrEmpty(savePathHint) || Directory.Exists(savePathHint) ? savePathHint : Path.GetDirectoryName(savePathHint);
            folder = string.IsNullOrEmpty(folder) ? Directory.GetCurrentDirectory() : folder;
            Directory.CreateDirectory(folder);

            var regions = job.Driver.MemoryRegions;
            // Job ranges keep their own start and length. Without them, each region is read whole
            // from 0, and its index is its position in MemoryRegions.
            var ranges = job.Ranges != null && job.Ranges.Count > 0
                ? job.Ranges.Select(r => new { r.MemoryRegionIndex, Start = r.StartByteOffset, Length = r.ByteLength }).ToList()
                : regions.Select((r, i) => new { MemoryRegionIndex = i, Start = 0L, Length = r.ByteLength }).ToList();

            var files = new List<string>();
            foreach (var range in ranges)
            {
                var file = Path.Combine(folder, string.Format(CultureInfo.InvariantCulture, "{0}_{1}.bin", saveName, n++));
                // The job's name is sent as the algorithm name.
                ReadRegion(ip, job.Name, job.Driver.AdapterId, range.MemoryRegionIndex, range.Start, range.Length, file);
                files.Add(file);
            }

            return files;
        }

        /// <summary>
        /// Reads one region piece by piece into the file, which is <see cref="CurrentFile"/> meanwhile.
        /// </summary>
        private static void ReadRegion(string ip, string algorithm, uint adapterId, int regionIndex, long startAddress, long byteLength, string file)
        {
            CurrentFile = file;
            using (var output = File.Create(file))
            {
                for (long done = 0; done < byteLength; )
                {
                    // Each command asks for at most PieceBytes. Example: 2.5 MiB is read as 1 MiB,
                    // 1 MiB and 0.5 MiB.
                    var length = Math.Min(PieceBytes, byteLength - done);
                    var data = ViperExecutor.Execute(
                        ip,
                        "READDEVICE",
                        adapterId.ToString(CultureInfo.InvariantCulture),
                        regionIndex.ToString(CultureInfo.InvariantCulture),
                        (startAddress + done).ToString(CultureInfo.InvariantCulture),
                        length.ToString(CultureInfo.InvariantCulture),
                        algorithm ?? string.Empty);
                    output.Write(data, 0, data.Length);
                    // Each piece is flushed so the file on disk grows while the read proceeds.
                    output.Flush();
                    // The position advances by the bytes actually returned, so a short reply makes
                    // the next request start where it ended.
                    done += data.Length;
                }
            }
        }
    }
}
