namespace CallaFen.Business
{
    /// <summary>
    /// Define the type of log message.
    /// </summary>
    public enum LogSeverity
    {
        /// <summary>
        /// Indicate that log message is just info
        /// </summary>
        Info,
        /// <summary>
        /// Indicate that log message is just a warning
        /// </summary>
        Warning,
        /// <summary>
        /// Indicate that log message is an error
        /// </summary>
        Error
    }
}
