using System;
using System.Collections.Generic;
using AlbeRo.Viper.ProgrammerInterface.Data;

namespace AlbeRo.Viper.HostTools
{
    /// <summary>
    /// Reads a device's contents from a programmer into image files.
    /// </summary>
    public static class ReadDevice
    {
        /// <summary>
        /// Gets the file currently being written by a read, or null when none is.
        /// </summary>
        public static string CurrentFile { get; private set; }

        /// <summary>
        /// Reads a region of the device with the given algorithm package.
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
            throw new NotImplementedException("Issue #7: ReadDevice.ReadDeviceUsingAlgoFile");
        }

        /// <summary>
        /// Splits a file into pieces of at most the given size.
        /// </summary>
        /// <param name="file">The file to split.</param>
        /// <param name="chunkBytes">The largest piece, in bytes.</param>
        /// <param name="outputDir">The folder for the pieces.</param>
        /// <param name="n">The number of the first piece.</param>
        /// <returns>The pieces written.</returns>
        public static List<string> SplitFile(string file, int chunkBytes, string outputDir, int n)
        {
            throw new NotImplementedException("Issue #7: ReadDevice.SplitFile");
        }

        /// <summary>
        /// Reads the images of a job's device from one programmer.
        /// </summary>
        /// <param name="job">The job whose device is read.</param>
        /// <param name="ip">The programmer's address.</param>
        /// <param name="savePathHint">Where to save the images.</param>
        /// <param name="saveName">The base name of the image files.</param>
        /// <param name="n">The number of the first image file.</param>
        /// <returns>The image files written.</returns>
        public static List<string> ReadImageDataFromDeviceHelper(IProgrammingJob job, string ip, string savePathHint, string saveName, int n)
        {
            throw new NotImplementedException("Issue #7: ReadDevice.ReadImageDataFromDeviceHelper");
        }
    }
}
