// Stands in for the AH700 handler program (the PSV7000 automated handler) that the Job Runner starts
// in PSV mode through AH700Launcher: "AH700.exe viper /supervisor /<job INI> /<sockets per programmer>".
// It reads the job INI and the network and machine INI files beside it (ViperNetwork.ini or
// LumenXNetwork.ini, WinAH400.ini), handles the amount of devices asked on the programmer sites named
// there (it records the lot; it does not drive the programmers), and writes what the launcher reads
// back: lot\<JOB>.Lot and TimeData.ini beside it, SystemAborted in WinAH400.ini, and the statistics
// (stat\<job>.STX) and report (report\<job>.txt) files beside the job folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AH700StandIn
{
    /// <summary>
    /// The handler program.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs one lot: 0 when it ran, 1 for a wrong command line or job, 2 when no site can program.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 4 || !args[0].Equals("viper", StringComparison.OrdinalIgnoreCase)
                || !args[1].Equals("/supervisor", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("Usage: AH700 viper /supervisor /<job ini> /<sockets>");
                return 1;
            }

            var jobIni = args[2].TrimStart('/');
            int sockets;
            if (!File.Exists(jobIni) || !int.TryParse(args[3].TrimStart('/'), out sockets))
            {
                Console.Error.WriteLine("Job file '{0}' not found or socket count '{1}' wrong", jobIni, args[3]);
                return 1;
            }

            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var machineIni = Path.Combine(folder, "WinAH400.ini");
            var job = Ini.Read(jobIni)["Job"];
            var machine = Ini.Read(machineIni);
            var networkFile = Path.Combine(folder, "ViperNetwork.ini");
            var network = Ini.Read(File.Exists(networkFile) ? networkFile : Path.Combine(folder, "LumenXNetwork.ini"));
            var processStart = DateTime.Now;

            // Programmer sites: the InitializedSites of the machine that have a programmer in the network file
            var sites = Ini.Get(machine, "AH400", "InitializedSites").Split(',')
                .Select(s => s.Trim()).Where(s => s.Length > 0)
                .Select(s => new KeyValuePair<string, string>(s, Ini.Get(network, "Network", "Prog" + s)))
                .Where(s => s.Value.Length > 0).ToList();
            bool useProgrammer = Ini.Get(job, "UseProgrammer") == "1";
            if (useProgrammer && (sites.Count == 0 || sockets <= 0))
            {
                Console.Error.WriteLine("No programmer site ready");
                Ini.Set(machineIni, "AH400", "SystemAborted", "True");
                return 2;
            }

            // A continued lot starts from the counts of the lot file left by the interrupted run
            var name = Ini.Get(job, "TaskName");
            var lotFile = Path.Combine(folder, "lot", name.ToUpperInvariant() + ".Lot");
            long amount = long.Parse(Ini.Get(job, "Amount"));
            long passed = 0;
            if (Ini.Get(machine, "TLWin", "Continue").Equals("TRUE", StringComparison.OrdinalIgnoreCase) && File.Exists(lotFile))
            {
                var previous = Ini.Read(lotFile);
                passed = long.Parse(Ini.Get(previous, "LotInfo", "LastDone")) + long.Parse(Ini.Get(previous, "LotInfo", "LastFail"));
            }

            // Each device is placed in the next socket of the next site and comes out passed
            var perSite = new long[Math.Max(sites.Count, 1)];
            for (int i = 0; i < perSite.Length; i++)
            {
                perSite[i] = (amount - passed) / perSite.Length + (i < (amount - passed) % perSite.Length ? 1 : 0);
            }

            passed = amount;
            var processEnd = DateTime.Now;
            var hours = Math.Max((processEnd - processStart).TotalHours, 1.0 / 3600);
            var version = typeof(Program).Assembly.GetName().Version.ToString();

            Directory.CreateDirectory(Path.GetDirectoryName(lotFile));
            File.WriteAllText(lotFile, new StringBuilder()
                .AppendLine("[LotInfo]")
                .AppendLine("ChipsToDo=" + amount)
                .AppendLine("LastDone=" + passed)
                .AppendLine("LastFail=0")
                .AppendLine("NominalThroughput=" + (sites.Count * sockets * 300) + " UPH")
                .AppendLine("JobThroughput=" + (long)(perSite.Sum() / hours) + " UPH")
                .AppendLine("LastPickedFromInput=" + passed)
                .AppendLine("LastVisionRejected=0")
                .AppendLine("Last REST Errors=0")
                .AppendLine("LastProgrammerErrors=0")
                .AppendLine("LastLaserErrors=0")
                .AppendLine("Last3DErrors=0")
                .AppendLine("LastOtherErrors=0")
                .AppendLine("InputMedia=Tray")
                .AppendLine("OutputMedia=Tray")
                .AppendLine("Reject 1=Reject bin 1")
                .AppendLine("Reject 2=Reject bin 2")
                .AppendLine("[Settings]")
                .AppendLine("AH700Version=" + version).ToString());

            File.WriteAllText(Path.Combine(folder, "TimeData.ini"), new StringBuilder()
                .AppendLine("[AH400]")
                .AppendLine("ProcessStart=" + processStart)
                .AppendLine("ProcessEnd=" + processEnd)
                .AppendLine("AssistTime=0").ToString());
            Ini.Set(machineIni, "AH400", "SystemAborted", "False");

            // The job folder is <machine>\Job; the statistics and report folders are beside it
            var jobFolder = Path.GetDirectoryName(jobIni);
            var machineFolder = jobFolder.Substring(0, jobFolder.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            var stat = new StringBuilder()
                .AppendLine("[Lot]")
                .AppendLine("Job=" + name)
                .AppendLine("Action=" + Ini.Get(job, "Action"))
                .AppendLine("Package=" + Ini.Get(job, "Package"))
                .AppendLine("Amount=" + amount)
                .AppendLine("Passed=" + passed)
                .AppendLine("Failed=0");
            for (int i = 0; i < sites.Count; i++)
            {
                stat.AppendLine("[Site " + sites[i].Key + "]")
                    .AppendLine("Programmer=" + sites[i].Value + ":" + Ini.Get(network, "Network", "PGPort"))
                    .AppendLine("Sockets=" + sockets)
                    .AppendLine("Passed=" + perSite[i])
                    .AppendLine("Failed=0");
            }

            Directory.CreateDirectory(machineFolder + "stat");
            File.WriteAllText(Path.Combine(machineFolder + "stat", name + ".STX"), stat.ToString());
            Directory.CreateDirectory(machineFolder + "report");
            File.WriteAllText(Path.Combine(machineFolder + "report", name + ".txt"), string.Format(
                "AH700 {0} lot report\r\nJob: {1}\r\nStart: {2}\r\nEnd: {3}\r\nDevices: {4}, passed: {5}, failed: 0\r\n",
                version, name, processStart, processEnd, amount, passed));
            return 0;
        }

        /// <summary>
        /// INI files: [section] headers and key=value lines, names case-insensitive.
        /// </summary>
        private static class Ini
        {
            public static Dictionary<string, Dictionary<string, string>> Read(string path)
            {
                var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
                {
                    var text = line.Trim();
                    if (text.StartsWith("[") && text.EndsWith("]"))
                    {
                        current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        sections[text.Substring(1, text.Length - 2)] = current;
                    }
                    else if (text.IndexOf('=') > 0)
                    {
                        current[text.Substring(0, text.IndexOf('=')).Trim()] = text.Substring(text.IndexOf('=') + 1).Trim();
                    }
                }

                return sections;
            }

            public static string Get(Dictionary<string, Dictionary<string, string>> ini, string section, string key)
            {
                Dictionary<string, string> values;
                return ini.TryGetValue(section, out values) ? Get(values, key) : string.Empty;
            }

            public static string Get(Dictionary<string, string> values, string key)
            {
                string value;
                return values.TryGetValue(key, out value) ? value : string.Empty;
            }

            /// <summary>
            /// Sets a key of a section in the file, keeping the other lines as they are.
            /// </summary>
            public static void Set(string path, string section, string key, string value)
            {
                var lines = File.ReadAllLines(path).ToList();
                int start = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
                if (start < 0)
                {
                    lines.Add("[" + section + "]");
                    start = lines.Count - 1;
                }

                int end = lines.FindIndex(start + 1, l => l.Trim().StartsWith("["));
                end = end < 0 ? lines.Count : end;
                int at = lines.FindIndex(start + 1, end - start - 1, l => l.Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
                if (at < 0)
                {
                    lines.Insert(end, key + "=" + value);
                }
                else
                {
                    lines[at] = key + "=" + value;
                }

                File.WriteAllLines(path, lines);
            }
        }
    }
}
