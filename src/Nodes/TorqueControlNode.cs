/*
 * Flow node that runs one axis in torque mode with a raw torque value. Optionally it waits for an
 * end condition and then stops the axis. ExecuteAsync resolves the axis, the torque and the wait
 * condition before sending any command, and it refuses to start if the axis is already outside its
 * enabled soft limits. While waiting it hands the MotionWaitConditionExecutor a callback that
 * re-runs the soft-limit check. Every error or cancellation after the start goes through
 * StopTorqueAxisSafelyAsync, which stops the axis with an uncancellable token and only logs stop
 * failures.
 */
using System.Text.Json.Serialization;
using Plugin.FlowNodes.Motion.Support;
using SDM.Core.Abstractions;
using SDM.Equipment.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.HardwarePackages.Contracts.Endpoints;
using SDM.Motion.Abstractions;
using SDM.Variable.Models;

namespace Plugin.FlowNodes.Motion.Nodes;

[FlowNode("TorqueControl", FlowNodeGroup.Action, "扭矩控制", Icon = "Torque", IconAsset = "NodeAction.png")]
public class TorqueControlNode : FlowNodeBase
{
    /// <summary>
    /// May be null. It is passed to ResolveAxisHandle as is, and that call decides what a missing
    /// table means.
    /// </summary>
    private readonly IHardwareHandleTable? _hardwareHandles;
    /// <summary>
    /// Built once in the constructor from the optional endpoint directory, and shared by every
    /// execution of this node instance.
    /// </summary>
    private readonly MotionWaitConditionExecutor _waitConditionExecutor;

    [Param(Label = "轴", Kind = ParamKind.Text, OptionsProvider = "Axis", Group = "目标", Order = 0, Required = true)]
    public string Axis { get; set; } = string.Empty;

    [Param(
        Label = "扭矩值",
        Kind = ParamKind.Range,
        TargetType = typeof(int),
        Group = "参数",
        Order = 1,
        Description = "原始扭矩值")]
    public ParamValue TorqueRaw { get; set; } = LiteralValue.OfInt(0);

    [Param(
        Label = "等待完成",
        Group = "模式",
        Order = 4,
        Description = "是否等待条件满足并停止当前轴")]
    public bool WaitForCompletion { get; set; } = true;

    [Param(Label = "结束条件", Group = "模式", Order = 3)]
    public MotionWaitConditionParameter WaitCondition { get; set; } = new();

    public TorqueControlNode(
        ILogService? logger = null,
        IHardwareHandleTable? hardwareHandles = null,
        IEndpointDirectory? endpoints = null) : base(logger)
    {
        Name = "扭矩控制";
        _hardwareHandles = hardwareHandles;
        _waitConditionExecutor = new MotionWaitConditionExecutor(endpoints);
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        // All parameters are resolved before any hardware command, so bad input never starts
        // torque mode.
        var (axis, torqueRaw, targetError) = ResolveTarget(context);
        if (targetError != null) return Failure(targetError);

        var (resolvedWaitCondition, waitConditionError) = ResolveWaitCondition(context);
        if (waitConditionError != null) return Failure(waitConditionError);

        // axis! is non-null here because target resolution returned no error.
        Logger?.Info($"[动作开始] 扭矩控制：轴={axis!.Name}；扭矩={torqueRaw}；等待条件={MotionWaitConditionExecutor.GetWaitConditionSummary(resolvedWaitCondition!)}；等待完成={(WaitForCompletion ? "是" : "否")}");

        // Startup check. If soft limits are enabled and the current position is outside them,
        // torque mode is never started.
        var startupProtectionError = CheckSoftLimitProtection(axis!, runtimeTriggered: false);
        if (startupProtectionError != null) return Failure(startupProtectionError);

        try
        {
            var started = await axis!.StartTorqueControlAsync(torqueRaw, ct);
            if (!started)
            {
                return Failure(axis.Name + "扭矩控制启动失败");
            }

            // In fire-and-forget mode the node returns without stopping the axis, so the axis
            // stays in torque mode after the node finishes.
            if (!WaitForCompletion)
            {
                context.ReportProgress(100, statusMessage: "扭矩控制已启动");
                Logger?.Info($"[动作完成] 扭矩控制命令已启动：轴={axis.Name}；扭矩={torqueRaw}");
                return Success(torqueRaw, "Out");
            }

            // The protection callback is synchronous and wrapped in a completed task. It yields
            // Continue=false with the soft-limit message once the axis leaves its limits.
            var (waitSuccess, waitError) = await _waitConditionExecutor
                .WaitAsync(
                    context,
                    resolvedWaitCondition!,
                    ct,
                    protectionCheck: () => Task.FromResult(CheckRuntimeProtection(axis)),
                    statusPrefix: "扭矩控制中...",
                    stopStatus: "扭矩控制停止中...")
                .ConfigureAwait(false);
            // Any wait error stops the axis first. If the token was cancelled, the reported reason
            // becomes the cancellation message and the executor's error text is dropped.
            if (waitError != null)
            {
                await StopTorqueAxisSafelyAsync(axis, "扭矩控制等待结束后停止异常");
                return Failure(ct.IsCancellationRequested ? "扭矩控制被取消" : waitError);
            }

            // This normal stop uses ct. If it throws, the catch blocks below issue a second,
            // uncancellable stop.
            await axis.StopAsync(ct);
            Logger?.Info($"[动作完成] 扭矩控制并停止：轴={axis.Name}；扭矩={torqueRaw}");
            return Success(torqueRaw, "Out");
        }
        catch (OperationCanceledException)
        {
            await StopTorqueAxisSafelyAsync(axis!, "扭矩控制取消后停止异常");
            return Failure("扭矩控制被取消");
        }
        catch (Exception ex)
        {
            // The axis is stopped before the failure is logged, and a stop failure is logged
            // separately under its own prefix.
            await StopTorqueAxisSafelyAsync(axis!, "扭矩控制异常后停止异常");
            Logger?.Error(axis!.Name + "扭矩控制异常: " + ex.Message);
            return Failure(ex.Message);
        }
    }

    /// <summary>
    /// On an axis error the tuple may still carry a null axis, with torque 0.
    /// </summary>
    private (IMotionAxis? Axis, int TorqueRaw, string? Error) ResolveTarget(IFlowContext context)
    {
        var (axis, axisError) = HardwareAxisBinding.ResolveAxisHandle(Axis, _hardwareHandles, "轴");
        if (axisError != null) return (axis, 0, axisError);

        // A torque that is missing or fails to resolve falls back to or fails against the default
        // 0, depending on ResolveIntValue, under the label 扭矩值.
        var (torqueRaw, torqueError) = MotionTargetBindingResolver.ResolveIntValue(context, TorqueRaw, 0, "扭矩值");
        if (torqueError != null) return (axis, 0, torqueError);
        return (axis, torqueRaw, null);
    }

    private (MotionTargetBindingResolver.ContinuousMoveWaitCondition? Condition, string? Error) ResolveWaitCondition(IFlowContext context)
    {
        return MotionTargetBindingResolver.ResolveContinuousMoveWaitCondition(WaitCondition, context);
    }

    private (bool Continue, string? Reason) CheckRuntimeProtection(IMotionAxis axis)
    {
        var softLimitError = CheckSoftLimitProtection(axis, runtimeTriggered: true);
        return softLimitError == null ? (true, null) : (false, softLimitError);
    }

    /// <summary>
    /// Static and free of side effects, so it is safe to call both before the start and repeatedly
    /// while waiting. When soft limits are disabled it returns null at once. The bounds are
    /// inclusive: with limits -10 and 200, a position of 200 passes and 200.1 fails. The wording of
    /// the message depends on runtimeTriggered.
    /// </summary>
    private static string? CheckSoftLimitProtection(IMotionAxis axis, bool runtimeTriggered)
    {
        var parameters = axis.Parameters;
        if (!parameters.EnableSoftLimit)
        {
            return null;
        }

        var currentPosition = axis.PositionMm;
        if (currentPosition < parameters.SoftLimitNegativeMm || currentPosition > parameters.SoftLimitPositiveMm)
        {
            return runtimeTriggered
                ? "扭矩控制触发位置保护，已停止当前轴"
                : $"{axis.Name}当前位置超出软限位范围";
        }

        return null;
    }

    /// <summary>
    /// Uses CancellationToken.None so the cleanup stop is not skipped by the token that caused it.
    /// Exceptions are logged and swallowed, so the caller's original failure reason is kept.
    /// </summary>
    private async Task StopTorqueAxisSafelyAsync(IMotionAxis axis, string errorPrefix)
    {
        if (axis == null) return;
        try
        {
            await axis.StopAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            Logger?.Error(axis.Name + errorPrefix + ": " + ex.Message);
        }
    }
}
