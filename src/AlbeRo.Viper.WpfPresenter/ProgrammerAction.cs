namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// A context action on one programmer of the programmer list.
    /// </summary>
    public enum ProgrammerAction
    {
        /// <summary>Open the sockets (actuator down).</summary>
        ActuateDown,

        /// <summary>Close the sockets (actuator up).</summary>
        ActuateUp,

        /// <summary>Blink the programmer's LEDs.</summary>
        BlinkLEDs,

        /// <summary>Reset the programmer.</summary>
        Reset,

        /// <summary>Edit the programmer's name or address.</summary>
        UpdateProperty,

        /// <summary>Show the programmer's log.</summary>
        ShowLog
    }
}
