/*
 * Holds the process's single log file path, which Init points to a file beside the assembly once a
 * trial append shows it can be written, or sets to null on failure.
 */
using System;
using System.IO;

namespace keymanagerScep
{
  /// <summary>
  /// ログファイルの管理(1プロセスに1つ)
  /// </summary>
  internal class LogWork
  {
    public static LogWork Instance { get; } = new LogWork();

    /// <summary>
    /// ログファイル(初期化に失敗した場合はnull)
    /// </summary>
    public string LogPath { get; private set; }

    private LogWork()
    {
    }

    /// <summary>
    /// ログファイルをDLLと同じフォルダに設定し、書き込めるか確認する
    /// </summary>
    /// <returns>処理結果</returns>
    public Error Init()
    {
      var logPath = Path.Combine(Path.GetDirectoryName(typeof(LogWork).Assembly.Location), Log.DefaultFileName);
      try
      {
        // Appending an empty string creates a missing file and leaves an existing one's content
        // unchanged.
        File.AppendAllText(logPath, "");
      }
      catch (Exception)
      {
        LogPath = null;
        return Error.LogInitFailed;
      }
      LogPath = logPath;
      return Error.Success;
    }
  }
}
