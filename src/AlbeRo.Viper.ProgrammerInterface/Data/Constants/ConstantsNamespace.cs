namespace AlbeRo.Viper.ProgrammerInterface.Data.Constants
{
    /// <summary>
    /// Holds the namespace AlbeRo.Viper.ProgrammerInterface.Data.Constants, which the presenters import.
    /// </summary>
    internal static class ConstantsNamespace
    {
    }
}
