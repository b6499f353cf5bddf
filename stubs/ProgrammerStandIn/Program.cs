// Stand-in for a networked programmer (a device) on a loopback address given on the command line:
// the programmer service over WCF at http://<ip>:8080/Programmer, the command port of Utils.ViperExecutor,
// the log push to the host (RetrieveLogFiles), the job data channel of the real job runner (TcpDataReceiver)
// and the firmware update port 50021 (UpdatePortServer).
// Several instances run at once on 127.0.0.1, 127.0.0.2, ... Each keeps its state for its run only.
using System;
using System.Net.Sockets;
using System.Threading;

namespace ProgrammerStandIn
{
    /// <summary>
    /// Starts one programmer: ProgrammerStandIn &lt;ip&gt; [options] (see <see cref="StandInOptions"/>).
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Serves the programmer until the process is stopped.
        /// </summary>
        public static int Main(string[] args)
        {
            StandInOptions options;
            try
            {
                options = StandInOptions.Parse(args);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine("Usage: ProgrammerStandIn <loopback ip> [--root DIR] [--firmware V] [--system V] [--fpga ID] [--boot V] [--serial S] [--adapter ID] [--empty 2,3] [--device-image FILE]");
                return 2;
            }

            var programmer = new StandInProgrammer(options);
            programmer.Start();
            new TcpDataReceiver(options.IpAddress, programmer.Service.ReceiveJobData).Start();
            new UpdatePortServer(options.IpAddress, options.RootFolder).Start();
            Console.WriteLine("Programmer {0} ready (serial {1}, files in {2})", options.IpAddress, programmer.Serial, options.RootFolder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// Starts the listener and serves each connection on its own background thread until the listener stops.
        /// </summary>
        internal static void AcceptConnections(TcpListener listener, string name, Action<TcpClient> serve)
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true, Name = name }.Start();
        }
    }
}
