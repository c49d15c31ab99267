/*
 * Appends timestamped, level-tagged lines to one log file, serialising writers with a lock. Before
 * each write, a file over 1,000,000 bytes is moved to the same path plus ".1", replacing any older
 * copy. An IOException is swallowed so logging cannot stop an upload.
 */
namespace Syrinor.Uploader.Core.Service;

/// <summary>
/// 파일 하나에 쌓고 너무 커지면 한 세대만 남긴다.
/// </summary>
internal sealed class Logger : IDisposable
{
    private readonly Lock _gate = new();
    private readonly string _path;

    public Logger(string path)
    {
        _path = path;
    }

    public void Info(string m) => Write("INFO", m);
    public void Warn(string m) => Write("WARN", m);
    public void Error(string m) => Write("ERROR", m);

    private void Write(string level, string message)
    {
        using (_gate.EnterScope())
        {
            try
            {
                // Rotation is checked on every write, so the log can pass the limit by at most one
                // line before it is rotated.
                if (File.Exists(_path) && new FileInfo(_path).Length > 1_000_000)
                    File.Move(_path, _path + ".1", overwrite: true);

                File.AppendAllText(_path,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}");
            }
            catch (IOException) { /* 로그가 업로드를 막으면 안 된다. */ }
        }
    }

    public void Dispose() { }
}
