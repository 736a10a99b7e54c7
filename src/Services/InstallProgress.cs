/*
 * Holds one progress report: a completion percent, a short status line and a log line. The
 * constructor sets all three, and they can still be changed afterwards.
 */
namespace DXApplication1.Services;

public class InstallProgress
{
    public InstallProgress(int percentComplete, string statusMessage, string logMessage)
    {
        PercentComplete = percentComplete;
        StatusMessage = statusMessage;
        LogMessage = logMessage;
    }

    public int PercentComplete { get; set; }

    public string StatusMessage { get; set; } = string.Empty;

    public string LogMessage { get; set; } = string.Empty;
}
