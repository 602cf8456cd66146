/*
 * Appends each entry, followed by a blank line, to a crash log file in the app data directory. A
 * write failure prints its message to the console instead of throwing.
 */
namespace MatrixOnGo.Services;

public static class CrashLogger
{
    private static readonly string LogFilePath =
        System.IO.Path.Combine(FileSystem.AppDataDirectory, "crash_log.txt");

    public static void WriteToLogFile(string content)
    {
        try
        {
            File.AppendAllText(LogFilePath, content + "\n\n");
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
        }
    }
}
