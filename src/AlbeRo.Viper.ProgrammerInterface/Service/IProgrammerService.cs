using System.ServiceModel;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Data.Metrics;
using AlbeRo.Viper.Versioning;

namespace AlbeRo.Viper.ProgrammerInterface.Service
{
    /// <summary>
    /// The programmer's WCF service (http://&lt;ip&gt;:8080/Programmer, BasicHttpBinding).
    /// </summary>
    /// <remarks>
    /// The contract derives from <see cref="ICommunicationObject"/> so that the channel a client gets
    /// (IProgrammerClient.Connect) can be closed or aborted through this interface (<c>service.Close()</c>);
    /// those members are the channel's, not operations. A WCF channel from
    /// ChannelFactory&lt;IProgrammerService&gt; implements them itself; any other implementation (a simulated
    /// programmer, a service object behind a ServiceHost) implements them as it sees fit, e.g. as no-ops.
    /// </remarks>
    [ServiceContract]
    public interface IProgrammerService : ICommunicationObject
    {
        #region Status

        /// <summary>
        /// The programmer's status and metrics.
        /// </summary>
        /// <param name="cacheStatus">True for the cache download's metrics, false for the run's.</param>
        /// <param name="includeDutStatus">True to include the status of each socket.</param>
        [OperationContract]
        ProgrammerStatusV1 GetProgrammerStatus(bool cacheStatus, bool includeDutStatus);

        /// <summary>
        /// Clears the metrics of the previous job.
        /// </summary>
        [OperationContract]
        void ResetProgrammerMetrics();

        /// <summary>
        /// Checks the given sockets for devices and refreshes their state (all sockets when empty).
        /// </summary>
        [OperationContract]
        void RunEmptySocketCheck(int[] sockets);

        /// <summary>
        /// True while the programmer executes a job.
        /// </summary>
        bool IsBusy { [OperationContract] get; }

        /// <summary>
        /// The versions of the programmer's software and hardware.
        /// </summary>
        ViperVersionProviderWrapper VersionWrapper { [OperationContract] get; }

        /// <summary>
        /// The programmer's identity: address, name, firmware version.
        /// </summary>
        [OperationContract]
        ProgrammerInfoV1 GetProgrammerInfo();

        /// <summary>
        /// Id of the job held in the programmer's cache; empty when none.
        /// </summary>
        [OperationContract]
        string LoadJobDescription();

        #endregion Status

        #region Hardware

        /// <summary>
        /// Opens the socket actuators.
        /// </summary>
        [OperationContract]
        void OpenSockets();

        /// <summary>
        /// Closes the socket actuators.
        /// </summary>
        [OperationContract]
        void CloseSockets();

        /// <summary>
        /// Blinks the programmer's LEDs so it can be found.
        /// </summary>
        [OperationContract]
        void BlinkLeds();

        /// <summary>
        /// Stops everything at once.
        /// </summary>
        [OperationContract]
        void SystemHalt();

        /// <summary>
        /// Whether the adapter in a socket is ready.
        /// </summary>
        /// <param name="dut">Socket number, 1-based.</param>
        [OperationContract]
        bool GetAdapterReady(int dut);

        #endregion Hardware

        #region Licences

        /// <summary>
        /// The programmer's licence as XML (ControllerInfo.Deserialize(text, true)); empty when it has none.
        /// </summary>
        [OperationContract]
        string GetLicense();

        /// <summary>
        /// The interposer's licence as XML (ControllerInfo.Deserialize(text, false)).
        /// </summary>
        [OperationContract]
        string GetInterposerLicense();

        /// <summary>
        /// The licence of the adapter in a socket as XML (ControllerInfo.Deserialize(text, false)).
        /// </summary>
        /// <param name="dut">Socket number, 1-based.</param>
        [OperationContract]
        string GetAdapterLicense(int dut);

        /// <summary>
        /// Installs a licence (XML text).
        /// </summary>
        [OperationContract]
        void UpdateLicense(string license);

        #endregion Licences

        #region Logs

        /// <summary>
        /// Sends the programmer's logs, as an archive, over TCP to the host (TcpReceiver).
        /// </summary>
        /// <param name="hostIp">Address of the host to send to.</param>
        /// <param name="fullSize">True for the whole logs, false for their recent part.</param>
        [OperationContract]
        void RetrieveLogFiles(string hostIp, bool fullSize);

        #endregion Logs

        #region Jobs

        /// <summary>
        /// Prepares the programmer to receive a job's data over the data channel (IViperDataSender): into its
        /// cache (RunType Cache or Start), or to program the sockets as soon as the data has come (RunType Run).
        /// </summary>
        /// <param name="request">The job: its id, ranges, operations and disabled sockets.</param>
        [OperationContract]
        void LoadJob(JobRequestV1 request);

        /// <summary>
        /// Runs a job on the enabled sockets: from the cache, which must hold the job (RunType Start), or
        /// reading the devices (RunType Read). Returns at once; the status reports the progress.
        /// </summary>
        /// <param name="request">The job: its id, ranges, operations and disabled sockets.</param>
        [OperationContract]
        void RunJob(JobRequestV1 request);

        #endregion Jobs
    }
}
