namespace AlbeRo.Viper.DriverInterface.Programmer
{
    /// <summary>
    /// Marks the namespace of the programmer side of the driver interface (imported by the design data).
    /// </summary>
    internal static class NamespaceDoc
    {
    }
}
