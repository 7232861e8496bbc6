namespace BrinoRia.Enums
{
    /// <summary>
    /// Enum for constructing Logger
    /// </summary>
    public enum LogLevels
    {
        /// <summary>
        /// Lowest setting of logging verbosity level.
        /// E.g. LogLevels.Fatal,
        /// </summary>
        Fatal,
        /// <summary>
        /// E.g. LogLevels.Error,
        /// </summary>
        Error,
        /// <summary>
        /// E.g. LogLevels.Exceptions,
        /// </summary>
        Exceptions,
        /// <summary>
        /// E.g. LogLevels.Warning,
        /// </summary>
        Warning,
        /// <summary>
        /// E.g. LogLevels.Information,
        /// </summary>
        Information,
        /// <summary>
        /// Highest setting of logging verbosity level. Reserved for debugging.
        /// </summary>
        Debug
    }
}
