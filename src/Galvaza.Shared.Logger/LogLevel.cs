namespace Galvaza.Shared.Logger;

/// <summary>
/// Specifies the severity level of a log entry.
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// Represents diagnostic messages intended for debugging purposes.
    /// </summary>
    Debug,

    /// <summary>
    /// Represents general informational messages that highlight the progress of the application.
    /// </summary>
    Information,

    /// <summary>
    /// Represents warning messages, typically for non-fatal issues or situations that might require attention.
    /// </summary>
    Warning,

    /// <summary>
    /// Represents error messages indicating failures in processing that may require intervention.
    /// </summary>
    Error
}
