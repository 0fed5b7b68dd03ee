namespace Dravonix.Reports.Engine;

/// <summary>Error presentable del motor (fuente ausente, fórmula defectuosa, inconsistencia del esquema).</summary>
public sealed class ReportException : Exception
{
    /// <summary>
    /// Keeps the inner exception, for example a FormulaException, as the cause.
    /// </summary>
    public ReportException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
