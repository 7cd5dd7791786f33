/*
 * Waits until every configured axis reports idle, or until a timeout passes. First the timeout
 * parameter and the axis list are checked: a negative timeout, an empty list, an axis that fails
 * to resolve, or axes sharing the same Key each cause a failure before polling begins. The polling
 * loop then refreshes each axis about every 10 ms. It succeeds on the Done port when all axes are
 * idle. On timeout, it fails with a message naming the axes that are still moving.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.FlowNodes.Motion.Base;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK.Registration;
using System.Collections.Generic;

namespace Plugin.FlowNodes.Motion.Nodes;

/// <summary>
/// 等待到位（Tag="WaitMoveDone"）— 多轴共享节点。
/// 业务：轮询所有等待轴，直到全部到位或超时。
/// </summary>
[Transient]
[FlowNode("WaitMoveDone", FlowNodeGroup.Motion, "等待到位",
    Icon = "Check",
    IconAsset = "ImgWait.png")]
public class WaitMoveDoneNode : FlowNodeBase
{
    private readonly IHardwareHandleTable _hardwareHandles;

    [Param(Label = "超时", Kind = ParamKind.Int, TargetType = typeof(int), Group = "时间", Order = 1)]
    [ParamRange(0, 3600000, Step = 100, Unit = "ms")]
    public ParamValue TimeoutMs { get; set; } = LiteralValue.OfInt(5000);

    [Param(Label = "等待轴", Group = "目标", Order = 0, Required = true)]
    public List<WaitMoveDoneTargetParameter> Targets { get; set; } = new();

    public WaitMoveDoneNode(ILogService? logger = null, IHardwareHandleTable? hardwareHandles = null) : base(logger)
    {
        Name = "等待到位";
        _hardwareHandles = hardwareHandles!;
    }

    protected override void InitializePorts()
    {
        _inputPorts.Add(new FlowPort("In", typeof(object), IsInput: true));
        // Success is reported with the port name Done, so it must match the name declared here.
        _outputPorts.Add(new FlowPort("Done", typeof(object), IsInput: false));
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var (waitAxes, timeoutMs, error) = ResolveWaitTargets(context);
        if (error != null) return Failure(error);

        Logger?.Debug($"等待到位: 轴[{string.Join(",", waitAxes.Select(axis => axis.Name))}], 超时{timeoutMs}ms");
        if (waitAxes.Count == 0) return Failure("等待轴列表不能为空");

        try
        {
            // Timing starts before the first poll, so the timeout covers the whole wait.
            var startTime = System.DateTime.Now;
            while (!ct.IsCancellationRequested)
            {
                foreach (var axis in waitAxes)
                    axis.Refresh();

                // Idle is checked before timeout, so with a timeout of 0, axes that are already
                // idle still succeed; otherwise the node fails on the first pass.
                if (waitAxes.All(axis => axis.IsIdle))
                {
                    Logger?.Debug($"轴[{string.Join(",", waitAxes.Select(axis => axis.Name))}]运动完成");
                    return Success(true, "Done");
                }

                if ((System.DateTime.Now - startTime).TotalMilliseconds >= timeoutMs)
                {
                    // Uses the IsIdle values from this pass's refresh, so the list matches the
                    // idle test that just failed.
                    var movingAxes = waitAxes.Where(axis => !axis.IsIdle).Select(axis => axis.Name).ToArray();
                    var message = $"等待到位超时，未完成轴: [{string.Join(",", movingAxes)}]";
                    Logger?.Warn(message);
                    return Failure(message);
                }

                // A cancellation during this delay throws and is caught below, returning the
                // exception message rather than the loop-exit text.
                await Task.Delay(10, ct);
            }

            return Failure("操作被取消");
        }
        catch (System.Exception ex)
        {
            Logger?.Error($"等待运动异常: {ex.Message}");
            return Failure(ex.Message);
        }
    }

    private (IReadOnlyList<IMotionAxis> Axes, int Timeout, string? Error) ResolveWaitTargets(IFlowContext context)
    {
        var (timeoutMs, timeoutError) = ResolveTimeout(context);
        // Every error path returns an empty axis array, so callers never receive a partially
        // resolved list.
        if (timeoutError != null) return (System.Array.Empty<IMotionAxis>(), timeoutMs, timeoutError);
        if (timeoutMs < 0) return (System.Array.Empty<IMotionAxis>(), timeoutMs, "超时不能小于0");
        if (Targets.Count == 0) return (System.Array.Empty<IMotionAxis>(), timeoutMs, "等待轴列表不能为空");

        var axes = new List<IMotionAxis>();
        for (var i = 0; i < Targets.Count; i++)
        {
            var (axisHandle, error) = HardwareAxisBinding.ResolveAxisHandle(Targets[i].Axis, _hardwareHandles,
                $"第{i + 1}个等待轴");
            if (error != null) return (System.Array.Empty<IMotionAxis>(), timeoutMs, error);
            axes.Add(axisHandle);
        }

        // Duplicates are found by Key, not Name: two entries that resolve to the same axis are
        // reported once, by the first one's name.
        var duplicates = axes.GroupBy(axis => axis.Key)
            .Where(group => group.Count() > 1)
            .Select(group => group.First().Name)
            .ToArray();
        if (duplicates.Length > 0)
            return (System.Array.Empty<IMotionAxis>(), timeoutMs, "等待轴列表包含重复轴: " + string.Join(",", duplicates));

        return (axes, timeoutMs, null);
    }

    private (int Timeout, string? Error) ResolveTimeout(IFlowContext context)
    {
        // The value 5000 passed here matches the property's default literal.
        return MotionTargetBindingResolver.ResolveIntValue(context, TimeoutMs, 5000, "超时");
    }
}
