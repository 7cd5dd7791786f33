// Stand-in of the host platform's SDK (no registry serves it): the log service.
namespace SDM.Core.Abstractions;

/// <summary>日志服务。</summary>
public interface ILogService
{
    void Debug(string message);

    void Info(string message);

    void Warn(string message);

    void Error(string message, Exception? exception = null);
}
