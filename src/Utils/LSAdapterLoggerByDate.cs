using System;
using System.IO;

namespace Utils
{
  /*
    Writes each message to the console in its colour and appends it to the log file of its day (logs/yyyy-MM-dd.log).
  */
  public class LSAdapterLoggerByDate
  {
    public static readonly LSAdapterLoggerByDate Instance = new LSAdapterLoggerByDate();

    private readonly object _lock = new object();

    public void log(string message, ConsoleColor color)
    {
      // One timestamp chooses both the printed time and the day file. So a line written at
      // midnight lands in the file of the day its stamp shows.
      DateTime now = DateTime.Now;
      string line = now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message;
      // Keeps concurrent callers from mixing colours or interleaving their lines in the file.
      lock (_lock)
      {
        ConsoleColor previous = Console.ForegroundColor;
        Console.ForegroundColor = color;
        Console.WriteLine(line);
        Console.ForegroundColor = previous;
        Directory.CreateDirectory("logs");
        File.AppendAllText(Path.Combine("logs", now.ToString("yyyy-MM-dd") + ".log"), line + Environment.NewLine);
      }
    }
  }
}
