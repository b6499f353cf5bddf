using System.Threading;
using Xunit;

namespace AlbeRo.Viper.WpfPresenter.Tests
{
    /// <summary>
    /// The tests that start programmers, or change the working folder that relative paths rest on, run one at a time.
    /// Each job runner that a test creates polls the programmers on a pool thread until the test process ends, so the
    /// pool starts enough threads at once for the later runs.
    /// </summary>
    [CollectionDefinition("Programmers")]
    public class ProgrammersCollection : ICollectionFixture<ProgrammersCollection.ThreadPoolSize>
    {
        /// <summary>
        /// Raises the number of pool threads started without delay.
        /// </summary>
        public class ThreadPoolSize
        {
            public ThreadPoolSize()
            {
                // The pool otherwise adds threads slowly once busy, and each job runner keeps one
                // busy; 100 worker and 100 I/O threads start at once.
                ThreadPool.SetMinThreads(100, 100);
            }
        }
    }
}
