namespace AlbeRo.Viper.ProgrammerCommunications
{
    /// <summary>
    /// The in-process data channel between the host and simulated programmers; it is both the
    /// sending and the receiving end.
    /// </summary>
    public class ViperLocalData : IViperDataSender
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ViperLocalData"/> class.
        /// </summary>
        public ViperLocalData()
        {
        }
    }
}
