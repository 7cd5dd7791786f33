/*
 * Stops one configured motion axis. The axis name is resolved through the hardware handle table.
 * Depending on StopMode, the node then awaits either an immediate stop or a decelerating stop. If
 * resolution fails, the node returns a failure before logging or touching the axis. Cancellation
 * and other exceptions are turned into failure results instead of being rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.FlowNodes.Motion.Base;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using SDM.Motion.Abstractions;

namespace Plugin.FlowNodes.Motion.Nodes;

/// <summary>
/// 扭矩停止（Tag="TorqueStop"）— 多轴共享节点。
/// 运行单次执行 IMotionAxis.StopAsync（减速）或 ImmediateStopAsync（急停）。
/// </summary>
[FlowNode("TorqueStop", FlowNodeGroup.Motion, "扭矩停止",
    Icon = "Torque",
    IconAsset = "NodeAction.png")]
public class TorqueStopNode : FlowNodeBase
{
    /// <summary>
    /// StopMode defaults to Decelerate, and GetModeText labels any value other than Decelerate as
    /// immediate.
    /// </summary>
    public enum TorqueStopMode
    {
        Immediate,
        Decelerate
    }

    private readonly IHardwareHandleTable _hardwareHandles;

    [Param(Label = "轴", Kind = ParamKind.Select, OptionsProvider = "Axis", Group = "目标", Order = 0, Required = true)]
    public string Axis { get; set; } = string.Empty;

    [Param(Label = "停止模式", Kind = ParamKind.Select, Group = "模式", Order = 1)]
    [ParamOption("Immediate", "立即停止")]
    [ParamOption("Decelerate", "减速停止")]
    public TorqueStopMode StopMode { get; set; } = TorqueStopMode.Decelerate;

    public TorqueStopNode(ILogService? logger = null, IHardwareHandleTable? hardwareHandles = null)
        : base(logger)
    {
        Name = "扭矩停止";
        // Stored without a null check; the shared resolver receives it as-is.
        _hardwareHandles = hardwareHandles!;
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var (axisHandle, error) = ResolveAxis();
        if (error != null) return Failure(error);

        try
        {
            Logger?.Info($"[动作开始] 扭矩停止：轴={axisHandle.Name}；模式={GetModeText(StopMode)}");
            // Only Immediate takes the emergency path; every other value uses the decelerating
            // stop.
            if (StopMode == TorqueStopMode.Immediate)
                await axisHandle.ImmediateStopAsync(ct);
            else
                await axisHandle.StopAsync(ct);

            Logger?.Info($"[动作完成] 扭矩停止：轴={axisHandle.Name}；模式={GetModeText(StopMode)}");
            // Carries no output value and names the port Out.
            return Success(null, "Out");
        }
        catch (OperationCanceledException)
        {
            // This handler is listed before the general one, so cancellation gets its own message
            // and skips the error log.
            return Failure("扭矩停止被取消");
        }
        catch (Exception ex)
        {
            Logger?.Error($"{axisHandle.Name}扭矩停止异常: {ex.Message}");
            return Failure(ex.Message);
        }
    }

    private (IMotionAxis Axis, string? Error) ResolveAxis()
    {
        return HardwareAxisBinding.ResolveAxisHandle(Axis, _hardwareHandles, "轴");
    }

    private static string GetModeText(TorqueStopMode mode)
    {
        return mode == TorqueStopMode.Decelerate ? "减速停止" : "立即停止";
    }
}
