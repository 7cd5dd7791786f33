// Stand-in of the host platform's SDK (no registry serves it): flow context, flow node base and
// its attribute and result.
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;

namespace SDM.Flow.Abstractions;

/// <summary>流程运行上下文：变量与进度。</summary>
public interface IFlowContext
{
    void ReportProgress(double percent, long elapsedMs, long estimatedMs, string? message);

    void ReportProgress(double percent, string? statusMessage = null) => ReportProgress(percent, 0, 0, statusMessage);

    object? GetVariable(string name);

    void SetVariable(ResourceValue variable, object? value);
}

/// <summary>节点分组。</summary>
public enum FlowNodeGroup
{
    Control,
    Motion,
    Action
}

/// <summary>标记流程节点类，Tag 为节点在流程文件中的名字。</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class FlowNodeAttribute : Attribute
{
    public FlowNodeAttribute(string tag, FlowNodeGroup group, string displayName)
    {
        Tag = tag;
    }

    public string Tag { get; }

    public string? Icon { get; set; }

    public string? IconAsset { get; set; }
}

/// <summary>节点执行结果。</summary>
public sealed record FlowNodeResult(bool IsSuccess, object? Result, string? OutputKey, string? ErrorMessage);

/// <summary>流程节点基类。</summary>
public abstract class FlowNodeBase
{
    protected readonly List<FlowPort> _inputPorts = [];
    protected readonly List<FlowPort> _outputPorts = [];

    protected FlowNodeBase(ILogService? logger)
    {
        Logger = logger;
        InitializePorts();
    }

    public string Name { get; set; } = string.Empty;

    protected ILogService? Logger { get; }

    protected virtual void InitializePorts()
    {
        _inputPorts.Add(new FlowPort("In", typeof(object), IsInput: true));
        _outputPorts.Add(new FlowPort("Out", typeof(object), IsInput: false));
    }

    public abstract Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default);

    protected FlowNodeResult Success(object? result, string outputKey) => new(true, result, outputKey, null);

    protected FlowNodeResult Success(string next) => new(true, null, next, null);

    protected FlowNodeResult Failure(string message) => new(false, null, null, message);
}
