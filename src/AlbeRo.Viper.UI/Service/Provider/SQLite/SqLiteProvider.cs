/*
 * Keeps the job, algorithm and programmer indexes in SQLite tables, one private Database per
 * index. Each Database opens its connection on its first statement, creates its table from its
 * schema, and runs one statement or query at a time under its own lock. Writers replace a row by
 * its key (the package path or IP address). Readers copy every row into a list, so nothing stays
 * open after a call returns. GetIndexedJobFiles and GetIndexedDriverFiles give the
 * path-to-file-time map that the job and algorithm services compare with the disk to decide which
 * packages to re-read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Service.DataProvider;
using Mono.Data.Sqlite;

namespace AlbeRo.Viper.UI.Service.Provider.SQLite
{
    /// <summary>
    /// The SQLite indexes of jobs, algorithms and programmers, one database per folder
    /// (<c>Jobs.db</c>, <c>Algorithms.db</c>, <c>Programmers.db</c>). An empty folder keeps that index in memory.
    /// </summary>
    public class SqLiteProvider : IProgrammingJobProvider, IDriverListProvider, IProgrammerProvider, IDisposable
    {
        #region Constants

        /// <summary>
        /// File name of the job index.
        /// </summary>
        public const string JobIndexFileName = "Jobs.db";

        /// <summary>
        /// File name of the algorithm index.
        /// </summary>
        public const string AlgoIndexFileName = "Algorithms.db";

        /// <summary>
        /// File name of the programmer list.
        /// </summary>
        public const string ProgrammerIndexFileName = "Programmers.db";

        /// <summary>
        /// JobLocation is the primary key, so a package path holds at most one job row and INSERT
        /// OR REPLACE in IndexJob overwrites it. FileTime holds UTC ticks of the package's last
        /// write, or 0 when the file was missing.
        /// </summary>
        private const string JobSchema =
            "CREATE TABLE IF NOT EXISTS Jobs (" +
            "JobLocation TEXT PRIMARY KEY, JobId TEXT, JobName TEXT, ArchiveMode INTEGER, Description TEXT, " +
            "Notes TEXT, Keywords TEXT, Modified INTEGER, Manufacturer TEXT, DeviceMenuName TEXT, " +
            "DevicePackage TEXT, DriverId INTEGER, AdapterId INTEGER, FileTime INTEGER)";

        /// <summary>
        /// Drivers has no primary key, so IndexDriver deletes the earlier row itself before
        /// inserting. PartNames holds the list joined by newlines.
        /// </summary>
        private const string DriverSchema =
            "CREATE TABLE IF NOT EXISTS Drivers (" +
            "DriverLocation TEXT, DriverId INTEGER, Name TEXT, DriverFeature TEXT, Manufacturer TEXT, " +
            "DeviceMenuName TEXT, DevicePackage TEXT, PartNames TEXT, AdapterId INTEGER, ReleaseStatus INTEGER, " +
            "FileTime INTEGER)";

        /// <summary>
        /// IpAddress is the primary key; the rowid keeps the order in which programmers were added,
        /// and GetAllProgrammers sorts by it.
        /// </summary>
        private const string ProgrammerSchema =
            "CREATE TABLE IF NOT EXISTS Programmers (" +
            "IpAddress TEXT PRIMARY KEY, Name TEXT, State TEXT, FirmwareVersion TEXT, SerialNumber TEXT, " +
            "IsSimulator INTEGER)";

        /// <summary>
        /// The columns one search word is matched against; a row matches a word when any of these
        /// contains it.
        /// </summary>
        private static readonly string[] JobSearchColumns =
            { "JobName", "Description", "Notes", "Keywords", "Manufacturer", "DeviceMenuName", "DevicePackage" };

        private static readonly string[] DriverSearchColumns =
            { "Name", "DriverFeature", "Manufacturer", "DeviceMenuName", "DevicePackage", "PartNames" };

        #endregion Constants

        #region Fields

        /// <summary>
        /// Shared by every instance; it logs each index that is opened.
        /// </summary>
        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// One Database per index, each with its own connection and lock, so work on one index does
        /// not wait for another.
        /// </summary>
        private readonly Database jobDatabase;
        private readonly Database algoDatabase;
        private readonly Database programmerDatabase;

        #endregion Fields

        /// <summary>
        /// Initializes a new instance of the <see cref="SqLiteProvider"/> class. The job and algorithm indexes are opened
        /// (created if new) when their folders exist, the others on first use.
        /// </summary>
        /// <param name="jobIndexDirectory">The folder of the job index; empty keeps it in memory.</param>
        /// <param name="algoIndexDirectory">The folder of the algorithm index; empty keeps it in memory.</param>
        /// <param name="programmerIndexDirectory">The folder of the programmer list; empty keeps it in memory.</param>
        public SqLiteProvider(string jobIndexDirectory, string algoIndexDirectory, string programmerIndexDirectory)
        {
            this.JobIndexDirectory = jobIndexDirectory;
            this.AlgoIndexDirectory = algoIndexDirectory;
            this.ProgrammerIndexDirectory = programmerIndexDirectory;

            // Creating a Database touches no file; the connection is made by OpenIfFolderExists or
            // by the first Execute or Query.
            this.jobDatabase = new Database(jobIndexDirectory, JobIndexFileName, JobSchema);
            this.algoDatabase = new Database(algoIndexDirectory, AlgoIndexFileName, DriverSchema);
            this.programmerDatabase = new Database(programmerIndexDirectory, ProgrammerIndexFileName, ProgrammerSchema);

            // The job and algorithm indexes live beside the packages: create their files now, before the
            // presenters start watching those folders, so the new file is not taken for a new package.
            this.jobDatabase.OpenIfFolderExists();
            // The programmer list is not opened here, so its folder and file appear only when it
            // is first used.
            this.algoDatabase.OpenIfFolderExists();
        }

        /// <summary>
        /// Gets the folder of the job index.
        /// </summary>
        public string JobIndexDirectory { get; private set; }

        /// <summary>
        /// Gets the folder of the algorithm index.
        /// </summary>
        public string AlgoIndexDirectory { get; private set; }

        /// <summary>
        /// Gets the folder of the programmer list.
        /// </summary>
        public string ProgrammerIndexDirectory { get; private set; }

        #region Jobs

        /// <inheritdoc />
        public void IndexJob(JobInfo job)
        {
            // Null text values are written as empty strings by CreateCommand. DriverId is cast
            // unchecked, so 18446744073709551615 is stored as -1, and ReadJob casts it back to the
            // same ulong.
            this.jobDatabase.Execute(
                "INSERT OR REPLACE INTO Jobs VALUES (@loc, @id, @name, @archive, @desc, @notes, @keys, @modified, " +
                "@maker, @part, @package, @driver, @adapter, @filetime)",
                "@loc", job.JobLocation ?? string.Empty,
                "@id", job.JobId,
                "@name", job.JobName,
                "@archive", (int)job.ArchiveMode,
                "@desc", job.Description,
                "@notes", job.Notes,
                "@keys", job.Keywords,
                "@modified", job.Modified.Ticks,
                "@maker", job.Manufacturer,
                "@part", job.DeviceMenuName,
                "@package", job.DevicePackage,
                "@driver", unchecked((long)job.DriverId),
                "@adapter", (long)job.AdapterId,
                "@filetime", FileTime(job.JobLocation));
        }

        /// <inheritdoc />
        public void RemoveJob(string jobLocation)
        {
            // Deleting a path that has no row changes nothing and throws nothing.
            this.jobDatabase.Execute("DELETE FROM Jobs WHERE JobLocation = @loc", "@loc", jobLocation);
        }

        /// <inheritdoc />
        public IEnumerable<JobInfo> GetAllJobs()
        {
            // NOCASE makes "abc" and "ABC" sort together instead of all capitals first.
            return this.jobDatabase.Query("SELECT * FROM Jobs ORDER BY JobName COLLATE NOCASE", ReadJob);
        }

        /// <inheritdoc />
        public IEnumerable<JobInfo> SearchJobIndex(string query)
        {
            var parameters = new List<object>();
            // Fills parameters with the @w0, @w1... pairs that the returned WHERE text refers to;
            // both must be used together.
            var where = SearchCondition(query, JobSearchColumns, parameters);
            return this.jobDatabase.Query("SELECT * FROM Jobs WHERE " + where + " ORDER BY JobName COLLATE NOCASE", ReadJob, parameters.ToArray());
        }

        /// <inheritdoc />
        public IDictionary<string, DateTime> GetIndexedJobFiles()
        {
            // If a path appears more than once, the first row's time is kept, so ToDictionary
            // never sees a duplicate key.
            return this.jobDatabase.Query("SELECT JobLocation, FileTime FROM Jobs", ReadFileTime)
                .GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.First().Value);
        }

        private static JobInfo ReadJob(IDataRecord row)
        {
            // Mirrors the column order of IndexJob. ArchiveMode and the ids are cast back from the
            // integers written there, and Modified is rebuilt from its ticks.
            return new JobInfo
            {
                JobLocation = Text(row, "JobLocation"),
                JobId = Text(row, "JobId"),
                JobName = Text(row, "JobName"),
                ArchiveMode = (AlbeRo.Viper.WpfPresenter.ArchiveMode)Convert.ToInt32(row["ArchiveMode"]),
                Description = Text(row, "Description"),
                Notes = Text(row, "Notes"),
                Keywords = Text(row, "Keywords"),
                Modified = new DateTime(Convert.ToInt64(row["Modified"])),
                Manufacturer = Text(row, "Manufacturer"),
                DeviceMenuName = Text(row, "DeviceMenuName"),
                DevicePackage = Text(row, "DevicePackage"),
                DriverId = unchecked((ulong)Convert.ToInt64(row["DriverId"])),
                AdapterId = (uint)Convert.ToInt64(row["AdapterId"]),
            };
        }

        #endregion

        #region Algorithms

        /// <inheritdoc />
        public void IndexDriver(DriverInfo driver)
        {
            // An algorithm without a package path is stored with an empty DriverLocation, and
            // FileTime then gives 0.
            var location = driver.DriverLocation ?? string.Empty;
            // Both statements run in one Execute, under the Database's lock, so no other call on
            // this index falls between the delete and the insert. With a path, the old row for
            // that path is replaced. Without one, a row with an empty path and the same DriverId
            // is replaced, so driver 7 added twice without a path still leaves one row.
            this.algoDatabase.Execute(
                "DELETE FROM Drivers WHERE (@loc <> '' AND DriverLocation = @loc) OR (@loc = '' AND DriverLocation = '' AND DriverId = @driver);" +
                "INSERT INTO Drivers VALUES (@loc, @driver, @name, @feature, @maker, @part, @package, @parts, @adapter, @release, @filetime)",
                "@loc", location,
                "@driver", unchecked((long)driver.DriverId),
                "@name", driver.Name,
                "@feature", driver.DriverFeature,
                "@maker", driver.Manufacturer,
                "@part", driver.DeviceMenuName,
                "@package", driver.DevicePackage,
                "@parts", string.Join("\n", driver.PartNames ?? new List<string>()),
                "@adapter", (long)driver.AdapterId,
                "@release", (int)driver.ReleaseStatus,
                "@filetime", FileTime(location));
        }

        /// <inheritdoc />
        public void RemoveDriver(string driverLocation)
        {
            this.algoDatabase.Execute("DELETE FROM Drivers WHERE DriverLocation = @loc", "@loc", driverLocation);
        }

        /// <summary>
        /// Empties the algorithm index.
        /// </summary>
        public void RemoveAllDrivers()
        {
            // Clears every row but keeps the table, so later IndexDriver calls work without
            // reopening.
            this.algoDatabase.Execute("DELETE FROM Drivers");
        }

        /// <inheritdoc />
        public IEnumerable<DriverInfo> GetAllDrivers()
        {
            // DriverId comes last to give a fixed order among algorithms whose names compare equal
            // regardless of case.
            return this.algoDatabase.Query("SELECT * FROM Drivers ORDER BY Manufacturer COLLATE NOCASE, DeviceMenuName COLLATE NOCASE, Name COLLATE NOCASE, DriverId", ReadDriver);
        }

        /// <inheritdoc />
        public IEnumerable<DriverInfo> SearchDriverIndex(string query)
        {
            var parameters = new List<object>();
            var where = SearchCondition(query, DriverSearchColumns, parameters);
            return this.algoDatabase.Query(
                "SELECT * FROM Drivers WHERE " + where + " ORDER BY Manufacturer COLLATE NOCASE, DeviceMenuName COLLATE NOCASE, Name COLLATE NOCASE, DriverId",
                ReadDriver,
                parameters.ToArray());
        }

        /// <inheritdoc />
        public IDictionary<string, DateTime> GetIndexedDriverFiles()
        {
            // Rows with an empty path are left out, so algorithms indexed without a package are
            // never reported as gone or removed by a folder sync.
            return this.algoDatabase.Query("SELECT DriverLocation, FileTime FROM Drivers WHERE DriverLocation <> ''", ReadFileTime)
                .GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.First().Value);
        }

        private static DriverInfo ReadDriver(IDataRecord row)
        {
            // Text returns an empty string for NULL, so Length is safe to test; an empty value
            // becomes an empty list rather than a list holding one empty name.
            var partNames = Text(row, "PartNames");
            return new DriverInfo
            {
                DriverLocation = Text(row, "DriverLocation"),
                DriverId = unchecked((ulong)Convert.ToInt64(row["DriverId"])),
                Name = Text(row, "Name"),
                DriverFeature = Text(row, "DriverFeature"),
                Manufacturer = Text(row, "Manufacturer"),
                DeviceMenuName = Text(row, "DeviceMenuName"),
                DevicePackage = Text(row, "DevicePackage"),
                PartNames = partNames.Length == 0 ? new List<string>() : partNames.Split('\n').ToList(),
                AdapterId = (uint)Convert.ToInt64(row["AdapterId"]),
                ReleaseStatus = (ReleaseStatus)Convert.ToInt32(row["ReleaseStatus"]),
            };
        }

        #endregion

        #region Programmers

        /// <inheritdoc />
        public IEnumerable<ProgrammerInfoV1> GetAllProgrammers()
        {
            // Reads the rows in the order they were added, because UpdateProgrammer changes a row
            // in place and keeps its rowid.
            return this.programmerDatabase.Query(
                "SELECT * FROM Programmers ORDER BY rowid",
                row => new ProgrammerInfoV1
                {
                    IpAddress = Text(row, "IpAddress"),
                    Name = Text(row, "Name"),
                    State = Text(row, "State"),
                    FirmwareVersion = Text(row, "FirmwareVersion"),
                    SerialNumber = Text(row, "SerialNumber"),
                });
        }

        /// <inheritdoc />
        public void AddProgrammer(ProgrammerInfoV1 programmer)
        {
            // When the IP address is already listed, the existing row is kept unchanged and the
            // new values are dropped.
            this.programmerDatabase.Execute(
                "INSERT OR IGNORE INTO Programmers VALUES (@ip, @name, @state, @firmware, @serial, @sim)",
                ProgrammerParameters(programmer));
        }

        /// <inheritdoc />
        public void RemoveProgrammer(ProgrammerInfoV1 programmer)
        {
            // Only IpAddress identifies the row; the other fields of the argument are not
            // compared.
            this.programmerDatabase.Execute("DELETE FROM Programmers WHERE IpAddress = @ip", "@ip", programmer.IpAddress);
        }

        /// <inheritdoc />
        public void UpdateProgrammer(ProgrammerInfoV1 programmer)
        {
            // Keeps the row's place in the list; adds it when it is not there yet.
            this.programmerDatabase.Execute(
                "UPDATE Programmers SET Name = @name, State = @state, FirmwareVersion = @firmware, SerialNumber = @serial, IsSimulator = @sim WHERE IpAddress = @ip;" +
                "INSERT OR IGNORE INTO Programmers VALUES (@ip, @name, @state, @firmware, @serial, @sim)",
                ProgrammerParameters(programmer));
        }

        /// <summary>
        /// Builds the name/value pairs that Execute expects; IsSimulator is stored as 1 or 0.
        /// </summary>
        private static object[] ProgrammerParameters(ProgrammerInfoV1 programmer)
        {
            return new object[]
            {
                "@ip", programmer.IpAddress,
                "@name", programmer.Name,
                "@state", programmer.State,
                "@firmware", programmer.FirmwareVersion,
                "@serial", programmer.SerialNumber,
                "@sim", programmer.IsSimulator ? 1 : 0,
            };
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Builds the condition that every word of the query appears, in any case, in one of the columns.
        /// </summary>
        private static string SearchCondition(string query, string[] columns, List<object> parameters)
        {
            // A null separator array splits on whitespace, and the empty entries made by repeated
            // spaces are dropped.
            var words = (query ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                // A query with no words gives the condition 1, which is true for every row, so the
                // search lists everything.
                return "1";
            }

            var condition = new StringBuilder();
            for (int i = 0; i < words.Length; i++)
            {
                var name = "@w" + i;
                parameters.Add(name);
                // Backslash, % and _ are escaped so the user's text is matched literally, then
                // wrapped in % to match anywhere in the column. For example, "25_Q" becomes
                // "%25\_Q%".
                parameters.Add("%" + words[i].Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");

                condition.Append(i == 0 ? "(" : " AND (");
                // The word goes in as a parameter, never into the SQL text. For "flash 25Q" the
                // result is "(JobName LIKE @w0 ESCAPE '\' OR ...) AND (JobName LIKE @w1 ESCAPE '\'
                // OR ...)": every word must be found, each in any column.
                condition.Append(string.Join(" OR ", columns.Select(c => c + " LIKE " + name + " ESCAPE '\\'")));
                condition.Append(")");
            }

            return condition.ToString();
        }

        private static KeyValuePair<string, DateTime> ReadFileTime(IDataRecord row)
        {
            // Reads by position, so the query must select the path first and the ticks second. The
            // time is marked UTC to match File.GetLastWriteTimeUtc in the services.
            return new KeyValuePair<string, DateTime>(Text(row, 0), new DateTime(Convert.ToInt64(row[1]), DateTimeKind.Utc));
        }

        private static long FileTime(string path)
        {
            // A missing file gives 0 ticks, so its row does not match the file's real time on a
            // later sync and the package is read again.
            return !string.IsNullOrEmpty(path) && File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0L;
        }

        private static string Text(IDataRecord row, string column)
        {
            return Text(row, row.GetOrdinal(column));
        }

        private static string Text(IDataRecord row, int column)
        {
            // NULL and DBNull come back as an empty string, so callers never get null text from a
            // row.
            return row.IsDBNull(column) ? string.Empty : Convert.ToString(row[column]);
        }

        #endregion

        /// <summary>
        /// Closes the open databases.
        /// </summary>
        public void Dispose()
        {
            // Each index closes on its own. An index used after this opens a new connection, and
            // an in-memory index then starts empty.
            this.jobDatabase.Dispose();
            this.algoDatabase.Dispose();
            this.programmerDatabase.Dispose();
        }

        /// <summary>
        /// One index database: a connection opened on first use and used by one thread at a time.
        /// </summary>
        private sealed class Database : IDisposable
        {
            /// <summary>
            /// Guards the connection and every command on it; SqliteConnection is not used from two
            /// threads at once.
            /// </summary>
            private readonly object sync = new object();
            private readonly string directory;
            private readonly string fileName;
            private readonly string schema;
            /// <summary>
            /// Null until first opened and again after Dispose.
            /// </summary>
            private SqliteConnection connection;

            public Database(string directory, string fileName, string schema)
            {
                this.directory = directory;
                this.fileName = fileName;
                this.schema = schema;
            }

            /// <summary>
            /// Runs a statement; parameters are given as name, value, name, value...
            /// </summary>
            public void Execute(string sql, params object[] parameters)
            {
                lock (this.sync)
                {
                    // CreateCommand opens the connection if needed, so this is where the file or
                    // folder is first created.
                    using (var command = this.CreateCommand(sql, parameters))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }

            /// <summary>
            /// Runs a query and reads every row into a list.
            /// </summary>
            public List<T> Query<T>(string sql, Func<IDataRecord, T> read, params object[] parameters)
            {
                lock (this.sync)
                {
                    // Every row is read before the reader closes, so callers can enumerate the
                    // result after the lock is released.
                    var result = new List<T>();
                    using (var command = this.CreateCommand(sql, parameters))
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Add(read(reader));
                        }
                    }

                    return result;
                }
            }

            /// <summary>
            /// Opens the database now when its folder exists.
            /// </summary>
            public void OpenIfFolderExists()
            {
                // Checks the folder before taking the lock. A missing or empty folder leaves the
                // connection to be made on first use, which creates the folder for a file index.
                if (!string.IsNullOrEmpty(this.directory) && Directory.Exists(this.directory))
                {
                    lock (this.sync)
                    {
                        this.Open();
                    }
                }
            }

            public void Dispose()
            {
                lock (this.sync)
                {
                    // Disposing twice, or before any use, does nothing.
                    if (this.connection != null)
                    {
                        this.connection.Dispose();
                        this.connection = null;
                    }
                }
            }

            private SqliteCommand CreateCommand(string sql, object[] parameters)
            {
                var command = this.Open().CreateCommand();
                command.CommandText = sql;
                // Goes through the parameters in pairs. A trailing name without a value is
                // skipped, and a call without parameters adds none.
                for (int i = 0; i + 1 < parameters.Length; i += 2)
                {
                    // Null values are stored as empty strings, never as NULL.
                    command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] ?? string.Empty);
                }

                return command;
            }

            private SqliteConnection Open()
            {
                if (this.connection != null)
                {
                    return this.connection;
                }

                string dataSource;
                // With no folder, the index lives only in this connection's memory and is lost
                // when it is disposed.
                if (string.IsNullOrEmpty(this.directory))
                {
                    dataSource = ":memory:";
                }
                else
                {
                    // Creates the folder, and any missing parent folders, before SQLite creates
                    // the file inside it.
                    Directory.CreateDirectory(this.directory);
                    dataSource = Path.Combine(this.directory, this.fileName);
                }

                // Enlist=N: an index never joins the caller's transaction.
                var opened = new SqliteConnection(string.Format("Data Source={0};Version=3;Enlist=N;Default Timeout=30", dataSource));
                opened.Open();
                try
                {
                    // The journal stays in memory: no journal files come and go beside the packages,
                    // where the folder's file watcher would take them for new or deleted packages.
                    using (var command = opened.CreateCommand())
                    {
                        // CREATE TABLE IF NOT EXISTS leaves an existing table and its rows as they
                        // are.
                        command.CommandText = "PRAGMA journal_mode=MEMORY; " + this.schema;
                        command.ExecuteNonQuery();
                    }
                }
                catch
                {
                    opened.Dispose();
                    throw;
                }

                Logger.Debug("Opened index {0}", dataSource);
                // Stored only after the schema succeeded, so a connection kept here always has its
                // table.
                this.connection = opened;
                return opened;
            }
        }
    }
}
