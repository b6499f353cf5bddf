using System;
using System.IO;

namespace Utils
{
    /// <summary>
    /// Remote commands executed on a networked programmer.
    /// </summary>
    public static class ViperExecutor
    {
        /// <summary>
        /// Restarts the programmer.
        /// </summary>
        /// <param name="ip">The programmer's address.</param>
        public static void ResetProgrammer(string ip)
        {
            throw new NotImplementedException("Issue #7: ViperExecutor.ResetProgrammer");
        }

        /// <summary>
        /// Changes the programmer's IP address.
        /// </summary>
        /// <param name="oldIp">The current address.</param>
        /// <param name="newIp">The new address.</param>
        public static void ChangeProgrammerIp(string oldIp, string newIp)
        {
            throw new NotImplementedException("Issue #7: ViperExecutor.ChangeProgrammerIp");
        }

        /// <summary>
        /// Copies a file from the programmer into the stream.
        /// </summary>
        /// <param name="ip">The programmer's address.</param>
        /// <param name="remotePath">The file's path on the programmer.</param>
        /// <param name="destination">Receives the file's bytes.</param>
        public static void ReadFile(string ip, string remotePath, Stream destination)
        {
            throw new NotImplementedException("Issue #7: ViperExecutor.ReadFile");
        }

        /// <summary>
        /// Clears the programmer's job cache.
        /// </summary>
        /// <param name="ip">The programmer's address.</param>
        public static void ClearCache(string ip)
        {
            throw new NotImplementedException("Issue #7: ViperExecutor.ClearCache");
        }

        /// <summary>
        /// Sets the programmer's clock.
        /// </summary>
        /// <param name="time">The time to set.</param>
        /// <param name="ip">The programmer's address.</param>
        public static void SynchronizeClock(DateTime time, string ip)
        {
            throw new NotImplementedException("Issue #7: ViperExecutor.SynchronizeClock");
        }

        /// <summary>
        /// Computes the CRC of a file on the programmer and writes it as text into the stream.
        /// </summary>
        /// <param name="ip">The programmer's address.</param>
        /// <param name="remotePath">The file's path on the programmer.</param>
        /// <param name="output">Receives the CRC text.</param>
        public static void CheckCrc(string ip, string remotePath, Stream output)
        {
            throw new NotImplementedException("Issue #7: ViperExecutor.CheckCrc");
        }

        /// <summary>
        /// Backs up the programmer's boot files.
        /// </summary>
        /// <param name="ip">The programmer's address.</param>
        public static void BackupBootFiles(string ip)
        {
            throw new NotImplementedException("Issue #7: ViperExecutor.BackupBootFiles");
        }

        /// <summary>
        /// Switches the programmer to the boot files of the given FPGA.
        /// </summary>
        /// <param name="fpgaId">The FPGA id.</param>
        /// <param name="ip">The programmer's address.</param>
        public static void ChangeBoot(string fpgaId, string ip)
        {
            throw new NotImplementedException("Issue #7: ViperExecutor.ChangeBoot");
        }
    }
}
