// Stand-in of the host platform's services: the slot-map registry, the IO endpoint directory, the
// flow context and a console log.
using SDM.Core.Abstractions;
using SDM.Equipment.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Values;
using SDM.HardwarePackages.Contracts.Endpoints;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK;

namespace SDM.Simulation;

/// <summary>层位图注册表，按名字查找。</summary>
public sealed class SlotMapRegistry : ISlotMapRegistry
{
    private IReadOnlyList<SlotMapDef> _maps = [];

    public void ReplaceAll(IEnumerable<SlotMapDef> maps) => _maps = maps.ToArray();

    public SlotMapDef? Find(string name) =>
        _maps.FirstOrDefault(map => string.Equals(map.Name, name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>由机台定义的 Io 区段建立的点位目录。</summary>
public sealed class EndpointDirectory(MachineDefinition definition) : IEndpointDirectory
{
    private readonly List<IoEndpoint> _endpoints = definition.GetSection<List<IoEndpoint>>("Io");

    public IoEndpoint? Find(string key) => _endpoints.FirstOrDefault(endpoint => endpoint.Key == key);
}

/// <summary>流程上下文：按名字保存变量，进度交给 progress（默认打印到控制台）。</summary>
public sealed class FlowContext(IDictionary<string, object?>? variables = null, Action<double, string?>? progress = null) : IFlowContext
{
    private string? _lastMessage;

    public Dictionary<string, object?> Variables { get; } = new(variables ?? new Dictionary<string, object?>());

    public object? GetVariable(string name) => Variables.GetValueOrDefault(name);

    public void SetVariable(ResourceValue variable, object? value) => Variables[variable.Path] = value;

    public void ReportProgress(double percent, long elapsedMs, long estimatedMs, string? message)
    {
        if (progress is not null)
        {
            progress(percent, message);
        }
        else if (message != _lastMessage || percent >= 100)
        {
            // 同一消息只打印一次，完成时总是打印。
            Console.WriteLine($"    进度 {percent:F0}% {message}");
            _lastMessage = message;
        }
    }
}

/// <summary>控制台日志。</summary>
public sealed class ConsoleLogService : ILogService
{
    public void Debug(string message) => Console.WriteLine("  [调试] " + message);

    public void Info(string message) => Console.WriteLine("  [信息] " + message);

    public void Warn(string message) => Console.WriteLine("  [警告] " + message);

    public void Error(string message, Exception? exception = null) => Console.WriteLine("  [错误] " + message);
}
