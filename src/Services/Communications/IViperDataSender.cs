namespace AlbeRo.Viper.ProgrammerCommunications
{
    /// <summary>
    /// A channel that carries job data from the host to programmers.
    /// </summary>
    public interface IViperDataSender
    {
    }
}
