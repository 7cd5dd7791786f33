/*
 * Defines three motion flow nodes that resolve their configured axes through HardwareAxisBinding
 * before touching hardware. ContinuousMoveNode resolves the motion parameters, then the end
 * condition, then the axis, and starts a jog with a velocity signed by direction. It then either
 * waits for the end condition and stops the axis, or returns while the axis keeps moving.
 * GetPositionNode and GetTorqueNode resolve their whole list of axis outputs up front and read one
 * value per axis. Each reading can be written to a flow variable, and the node returns a single
 * value or a map keyed by axis name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SDM.Equipment.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Motion.Abstractions;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;

namespace Plugin.FlowNodes.Motion.Nodes;

/// <summary>
/// 轴连续运动节点（点动）。
/// </summary>
[Transient]
[FlowNode("ContinuousMove", FlowNodeGroup.Motion, "连续运动", Icon = "Motion", IconAsset = "NodeAction.png")]
public class ContinuousMoveNode : FlowNodeBase
{
    /// <summary>
    /// Optional; when it is null, axis resolution returns the not-ready error, so the node fails
    /// before any motion command is sent.
    /// </summary>
    private readonly IHardwareHandleTable? _hardwareHandles;
    /// <summary>
    /// Built once per node from the endpoint directory and used only when the node is set to wait
    /// for the end condition.
    /// </summary>
    private readonly MotionWaitConditionExecutor _waitConditionExecutor;

    public enum ContinuousMoveDirection
    {
        Positive,
        Negative
    }

    [Param(Label = "轴", Kind = ParamKind.Enum, OptionsProvider = "Axis", Group = "目标", Order = 0, Required = true)]
    public string Axis { get; set; } = string.Empty;

    [Param(Label = "方向", Kind = ParamKind.Enum, Group = "目标", Order = 1)]
    [ParamOption("Positive", "正向")]
    [ParamOption("Negative", "负向")]
    public ContinuousMoveDirection Direction { get; set; } = ContinuousMoveDirection.Positive;

    [Param(Label = "运动参数", Group = "参数", Order = 2)]
    public MotionParametersParameter MotionParameters { get; set; } = new();

    [Param(Label = "结束条件", Group = "模式", Order = 3)]
    public MotionWaitConditionParameter WaitCondition { get; set; } = new();

    /// <summary>
    /// Both dependencies are optional, so the node can be created without hardware; a missing
    /// handle table surfaces as a failure at execution, not here.
    /// </summary>
    public ContinuousMoveNode(ILogService? logger = null, IHardwareHandleTable? hardwareHandles = null, IEndpointDirectory? endpoints = null) : base(logger)
    {
        Name = "连续运动";
        _hardwareHandles = hardwareHandles;
        _waitConditionExecutor = new MotionWaitConditionExecutor(endpoints);
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        // Inputs are resolved in a fixed order: motion parameters, then end condition, then axis.
        // The first error returns before the jog is issued, so a bad configuration does not start
        // motion.
        var (velocity, acceleration, deceleration, waitCompleted, motionError) = ResolveMotionParameters(context);
        if (motionError is not null)
        {
            return Failure(motionError);
        }

        var (waitCondition, waitConditionError) = ResolveWaitCondition(context);
        if (waitConditionError is not null)
        {
            return Failure(waitConditionError);
        }

        var (axisHandle, axisError) = HardwareAxisBinding.ResolveAxisHandle(Axis, _hardwareHandles, "轴");
        if (axisError is not null)
        {
            return Failure(axisError);
        }

        // Direction is applied only by flipping the sign of the cruise velocity; acceleration and
        // deceleration are passed through unchanged. For example, 20 mm/s with Negative sends -20.
        var signedVelocity = Direction == ContinuousMoveDirection.Negative
            ? -velocity
            : velocity;
        Logger?.Info($"[动作开始] 连续运动：轴={axisHandle!.Name}；方向={GetDirectionText(Direction)}；速度={signedVelocity}mm/s；等待条件={MotionWaitConditionExecutor.GetWaitConditionSummary(waitCondition)}；等待完成={(waitCompleted ? "是" : "否")}");

        try
        {
            // A false return counts as a start failure and returns at once without sending a stop.
            var started = await axisHandle.JogAsync(signedVelocity, acceleration, deceleration, ct);
            if (!started)
            {
                return Failure(axisHandle.Name + "连续运动启动失败");
            }

            // When waiting is requested, the node holds until the end condition is met and then
            // stops the axis itself; otherwise it succeeds at once and leaves the axis jogging.
            if (waitCompleted)
            {
                // The jog is still running at this point, so a wait error stops the axis through
                // the token-free path before the node fails.
                var (_, waitError) = await _waitConditionExecutor.WaitAsync(context, waitCondition, ct, null, "连续运动中...", "连续运动停止中...").ConfigureAwait(false);
                if (waitError is not null)
                {
                    await StopAxisSafelyAsync(axisHandle);
                    return Failure(waitError);
                }

                // This stop uses the flow token; if it throws, the catch blocks below send a
                // second stop without the token.
                await axisHandle.StopAsync(ct);
                Logger?.Info($"[动作完成] 连续运动并停止：轴={axisHandle.Name}");
            }
            else
            {
                // Progress is reported as complete because in this mode the node's work ends once
                // the jog has started.
                context.ReportProgress(100, 0, 0, "连续运动已启动");
                Logger?.Info($"[动作完成] 连续运动命令已启动：轴={axisHandle.Name}");
            }

            // Both branches leave through the same Out port, and the result carries no value.
            return Success(result: null, outputKey: "Out");
        }
        catch (OperationCanceledException)
        {
            await StopAxisSafelyAsync(axisHandle);
            return Failure("连续运动被取消");
        }
        catch (Exception ex)
        {
            // A failed wait or stop may leave the jog running, so the axis is stopped here too.
            await StopAxisSafelyAsync(axisHandle);
            Logger?.Error($"{axisHandle.Name}连续运动异常: {ex.Message}");
            return Failure(ex.Message);
        }
    }

    private (double Velocity, double Acceleration, double Deceleration, bool WaitCompleted, string? Error) ResolveMotionParameters(IFlowContext context) =>
        MotionTargetBindingResolver.ResolveMotionParameters(
            MotionParameters,
            context);

    private (MotionTargetBindingResolver.ContinuousMoveWaitCondition WaitCondition, string? Error) ResolveWaitCondition(IFlowContext context) =>
        MotionTargetBindingResolver.ResolveContinuousMoveWaitCondition(
            WaitCondition,
            context);

    /// <summary>
    /// Sends the stop without a token, so a cancelled flow cannot block it. Stop errors are logged
    /// and not thrown, which keeps the cancel or error failure as the node's result.
    /// </summary>
    private async Task StopAxisSafelyAsync(IMotionAxis? axis)
    {
        if (axis is null)
        {
            return;
        }

        try
        {
            await axis.StopAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            Logger?.Error($"{axis.Name}连续运动取消后停止异常: {ex.Message}");
        }
    }

    /// <summary>
    /// Used only for the start log text.
    /// </summary>
    private static string GetDirectionText(ContinuousMoveDirection direction) =>
        direction == ContinuousMoveDirection.Negative ? "负向" : "正向";
}

/// <summary>
/// 获取轴位置节点。
/// </summary>
[Transient]
[FlowNode("GetPosition", FlowNodeGroup.Motion, "获取位置", Icon = "Target", IconAsset = "ImgInput.png")]
public class GetPositionNode : FlowNodeBase
{
    private readonly IHardwareHandleTable? _hardwareHandles;

    /// <summary>
    /// Each entry names one axis and an optional result variable; an empty list fails the node.
    /// </summary>
    [Param(Label = "位置输出", Group = "输出", Order = 0, Required = true)]
    public List<AxisOutputParameter> Outputs { get; set; } = [];

    /// <summary>
    /// Pairs a resolved axis with the variable its reading is written to, so every axis is resolved
    /// before any reading is taken.
    /// </summary>
    private sealed class PositionOutputBinding
    {
        public IMotionAxis? AxisHandle { get; set; }
        public ResourceValue? ResultVariable { get; set; }
    }

    public GetPositionNode(ILogService? logger = null, IHardwareHandleTable? hardwareHandles = null) : base(logger)
    {
        Name = "获取位置";
        _hardwareHandles = hardwareHandles;
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        try
        {
            // All entries are resolved before any position is read, so one bad entry fails the
            // node with no variables written.
            var (outputs, outputsError) = ResolvePositionOutputs(context);
            if (outputsError is not null)
            {
                return Task.FromResult(Failure(outputsError));
            }

            // Keyed by axis name, ignoring case. An axis listed twice overwrites its earlier map
            // entry, but its variable is still written each time.
            var positions = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var output in outputs!)
            {
                var axis = output.AxisHandle!;
                var position = axis.PositionMm;
                positions[axis.Name] = position;
                Logger?.Debug($"{axis.Name}位置: {position}mm");

                // A null or empty variable is skipped; the reading still goes into the result map.
                if (output.ResultVariable is { IsEmpty: false })
                {
                    context.SetVariable(output.ResultVariable, position);
                }
            }

            // A single distinct key yields a bare double instead of a map. For example, outputs on
            // axes named X and x collapse to one key and return one number, while X and Y return a
            // map with two entries.
            if (positions.Count == 1)
            {
                return Task.FromResult(Success(result: positions.Values.First(), outputKey: "Out"));
            }

            return Task.FromResult(Success(result: positions, outputKey: "Out"));
        }
        catch (Exception ex)
        {
            Logger?.Error("获取位置异常: " + ex.Message);
            return Task.FromResult(Failure(ex.Message));
        }
    }

    private (List<PositionOutputBinding>? Outputs, string? Error) ResolvePositionOutputs(IFlowContext context)
    {
        if (Outputs.Count == 0)
        {
            return ([], "获取位置输出列表不能为空");
        }

        var output = new List<PositionOutputBinding>(Outputs.Count);
        for (var i = 0; i < Outputs.Count; i++)
        {
            var parameter = Outputs[i];
            // Stops at the first entry that fails to resolve. The error label holds the entry's
            // 1-based position, so the message points at the row to fix.
            var (axisHandle, axisError) = HardwareAxisBinding.ResolveAxisHandle(parameter.Axis, _hardwareHandles, $"第{i + 1}个获取位置轴");
            if (axisError is not null)
            {
                return ([], axisError);
            }

            output.Add(new PositionOutputBinding
            {
                AxisHandle = axisHandle,
                ResultVariable = parameter.ResultVariable
            });
        }

        return (output, null);
    }
}

/// <summary>
/// 获取轴扭矩节点。
/// </summary>
[FlowNode("GetTorque", FlowNodeGroup.Motion, "扭矩获取", Icon = "Torque", IconAsset = "NodeAction.png")]
public class GetTorqueNode : FlowNodeBase
{
    private readonly IHardwareHandleTable? _hardwareHandles;

    [Param(Label = "扭矩输出", Group = "输出", Order = 0, Required = true)]
    public List<AxisOutputParameter> Outputs { get; set; } = [];

    private sealed class TorqueOutputBinding
    {
        public IMotionAxis? AxisHandle { get; set; }
        public ResourceValue? ResultVariable { get; set; }
    }

    public GetTorqueNode(ILogService? logger = null, IHardwareHandleTable? hardwareHandles = null) : base(logger)
    {
        Name = "扭矩获取";
        _hardwareHandles = hardwareHandles;
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        try
        {
            var (outputs, outputsError) = ResolveTorqueOutputs(context);
            if (outputsError is not null)
            {
                return Task.FromResult(Failure(outputsError));
            }

            // Torque is read as an integer. Map keys follow the same case-insensitive rule as the
            // position node.
            var torques = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var output in outputs!)
            {
                var axis = output.AxisHandle!;
                var torque = axis.GetTorque();
                // An axis that gives no torque fails the whole node at that point; variables
                // already written for earlier axes keep their values.
                if (torque is null)
                {
                    return Task.FromResult(Failure(axis.Name + "当前驱动不支持扭矩获取或扭矩值不可用"));
                }

                torques[axis.Name] = torque.Value;
                Logger?.Debug($"{axis.Name}扭矩: {torque.Value}");

                if (output.ResultVariable is { IsEmpty: false })
                {
                    context.SetVariable(output.ResultVariable, torque.Value);
                }
            }

            // Same shape rule as the position node: one distinct axis name gives a bare int, and
            // more than one gives the map.
            if (torques.Count == 1)
            {
                return Task.FromResult(Success(result: torques.Values.First(), outputKey: "Out"));
            }

            return Task.FromResult(Success(result: torques, outputKey: "Out"));
        }
        catch (Exception ex)
        {
            Logger?.Error("扭矩获取异常: " + ex.Message);
            return Task.FromResult(Failure(ex.Message));
        }
    }

    private (List<TorqueOutputBinding>? Outputs, string? Error) ResolveTorqueOutputs(IFlowContext context)
    {
        if (Outputs.Count == 0)
        {
            return ([], "扭矩获取输出列表不能为空");
        }

        var output = new List<TorqueOutputBinding>(Outputs.Count);
        for (var i = 0; i < Outputs.Count; i++)
        {
            var parameter = Outputs[i];
            // Same all-or-nothing resolution as the position node, with each entry labelled by its
            // 1-based position.
            var (axisHandle, axisError) = HardwareAxisBinding.ResolveAxisHandle(parameter.Axis, _hardwareHandles, $"第{i + 1}个扭矩获取轴");
            if (axisError is not null)
            {
                return ([], axisError);
            }

            output.Add(new TorqueOutputBinding
            {
                AxisHandle = axisHandle,
                ResultVariable = parameter.ResultVariable
            });
        }

        return (output, null);
    }
}
