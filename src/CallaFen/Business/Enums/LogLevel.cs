namespace CallaFen.Business.Enums
{
    /// <summary>
    /// Define the log level 
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// No log at all
        /// </summary>
        None,
        /// <summary>
        /// Full log with exploitation error detail
        /// </summary>
        Full,
        /// <summary>
        /// Simple log with exploitation error message
        /// </summary>
        Compact,
        /// <summary>
        /// Log only exception message.
        /// </summary>
        ExceptionMessageOnly
    }
}
