/*
 * Writes timestamped lines to a file stream opened by the path constructor. When built without a
 * path, or after Close, each message is appended on its own to the path LogWork.Instance.LogPath
 * gives, and without such a path messages are dropped.
 */
using System;
using System.IO;

namespace keymanagerScep
{
  internal class Log : ILog
  {
    public bool DebugEnabled { private get; set; }
    public static string DefaultFileName = "KeyManagerScep.LOG";

    private StreamWriter swLog;
    // ストリームを持たず、LogWorkのログファイルへ都度出力する
    public Log()
    {
    }
    public Log(string filePath)
    {
      var logDir = Path.GetDirectoryName(filePath);
      // A bare file name gives an empty directory, meaning the current one, which needs no
      // creating.
      if (logDir != "" && !Directory.Exists(logDir))
      {
        Directory.CreateDirectory(logDir);
      }
      swLog = File.AppendText(filePath);
    }
    public void Close()
    {
      swLog.Close();
      swLog = null;
    }
    static string FormatMessage(string message)
    {
      var now = DateTime.Now;
      // Produces "yyyy/MM/dd HH:mm:ss.fff message" in local time, with each field zero-padded.
      return $"{now.Year:0000}/{now.Month:00}/{now.Day:00} {now.Hour:00}:{now.Minute:00}:{now.Second:00}.{now.Millisecond:000} {message}";
    }
    public void Output(string message)
    {
      if (swLog == null)
      {
        if (LogWork.Instance.LogPath != null)
        {
          OutputToDefaultLog(LogWork.Instance.LogPath, message);
        }
        return;
      }
      swLog.WriteLine(FormatMessage(message));
    }
    public void Debug(string message)
    {
      if (DebugEnabled)
      {
        swLog.WriteLine(FormatMessage("[d] " + message));
      }
    }
    
    public static void OutputToDefaultLog(string logPath, string message)
    {
      File.AppendAllText(logPath, FormatMessage(message) + Environment.NewLine);
    }
  }
}
