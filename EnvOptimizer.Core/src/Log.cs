namespace EnvOptimizer.Core;

public static class Log
{
    /// <summary>
    /// Warnings go to standard error, so they never mix with a program's own output.
    /// </summary>
    public static void Warn(string message) => Console.Error.WriteLine("warning: " + message);
}
