/*
 * Runs a two-axis circular arc move as a flow node. ExecuteAsync first resolves both axes and the
 * end and centre coordinates through ResolveTarget, then the motion parameters, and stops at the
 * first error it finds. It then needs a motion coordinator, rejects two identical axes and hands
 * the move to the coordinator's ArcMoveAsync. A true result routes to "Out". A false result, a
 * cancellation or an exception each become a failure. The handle table and the coordinator are
 * optional constructor dependencies, so a missing coordinator only shows up when the node
 * executes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Motion.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Plugin.SDK.Registration;
using SDM.Flow.Models;

namespace Plugin.FlowNodes.Motion.Nodes;

/// <summary>两轴圆弧插补运动节点 — 硬件整机直驱。</summary>
[FlowNode("ArcMove", FlowNodeGroup.Control, "圆弧插补", Icon = "Trajectory", IconAsset = "ImgArcMove.png")]
[Transient]
public class ArcMoveNode : FlowNodeBase
{
    #region 轴映射

    /// <summary>X轴名称（必须与 XY 层 AxisName 一致；Range 粒度下与终点 Y 共享 Range）</summary>
    [Param(Label = "X轴", Kind = ParamKind.Text, OptionsProvider = "Axis",
        Group = "轴映射", Order = 0, Required = true)]
    public string AxisX { get; set; } = string.Empty;

    /// <summary>Y轴名称</summary>
    [Param(Label = "Y轴", Kind = ParamKind.Text, OptionsProvider = "Axis",
        Group = "轴映射", Order = 1, Required = true)]
    public string AxisY { get; set; } = string.Empty;

    #endregion

    #region 几何

    /// <summary>目标终点X坐标 (mm)</summary>
    [Param(Label = "终点X", Kind = ParamKind.Double, TargetType = typeof(double),
        Group = "几何", Order = 10)]
    [ParamRange(-1000000, 1000000, Step = 0.001, Unit = "mm")]
    public ParamValue EndX { get; set; } = LiteralValue.OfDouble(10);

    /// <summary>目标终点Y坐标 (mm)</summary>
    [Param(Label = "终点Y", Kind = ParamKind.Double, TargetType = typeof(double),
        Group = "几何", Order = 11)]
    [ParamRange(-1000000, 1000000, Step = 0.001, Unit = "mm")]
    public ParamValue EndY { get; set; } = LiteralValue.OfDouble(10);

    /// <summary>圆心X坐标 (mm)</summary>
    [Param(Label = "圆心X", Kind = ParamKind.Double, TargetType = typeof(double),
        Group = "几何", Order = 12)]
    [ParamRange(-1000000, 1000000, Step = 0.001, Unit = "mm")]
    public ParamValue CenterX { get; set; } = LiteralValue.OfDouble(0);

    /// <summary>圆心Y坐标 (mm)</summary>
    [Param(Label = "圆心Y", Kind = ParamKind.Double, TargetType = typeof(double),
        Group = "几何", Order = 13)]
    [ParamRange(-1000000, 1000000, Step = 0.001, Unit = "mm")]
    public ParamValue CenterY { get; set; } = LiteralValue.OfDouble(10);

    #endregion

    #region 模式

    /// <summary>插补方向 CW=顺时针 / CCW=逆时针</summary>
    [Param(Label = "方向", Kind = ParamKind.Text, Group = "模式", Order = 20)]
    [ParamOption("CW", "顺时针 CW")]
    [ParamOption("CCW", "逆时针 CCW")]
    public string Direction { get; set; } = "CW";

    /// <summary>运动参数</summary>
    [Param(Label = "运动参数", Group = "参数", Order = 30)]
    public MotionParametersParameter MotionParameters { get; set; } = new()
    {
        Velocity = LiteralValue.OfDouble(30),
        Acceleration = LiteralValue.OfDouble(1000),
        Deceleration = LiteralValue.OfDouble(1000)
    };

    /// <summary>
    /// May be null; ResolveAxis passes it through to HardwareAxisBinding.ResolveAxisHandle, which
    /// does the lookup.
    /// </summary>
    private readonly IHardwareHandleTable? _hardwareHandles;
    /// <summary>
    /// May be null; ExecuteAsync returns HardwareAxisBinding.InterpolationNotReady instead of
    /// moving when it is.
    /// </summary>
    private readonly IMotionAxisCoordinator? _motionCoordinator;

    /// <summary>
    /// Every dependency defaults to null, so the node can be built with no services at all.
    /// </summary>
    public ArcMoveNode(ILogService? logger = null, IHardwareHandleTable? hardwareHandles = null, IMotionAxisCoordinator? motionCoordinator = null)
        : base(logger)
    {
        Name = "圆弧插补";
        _hardwareHandles = hardwareHandles;
        _motionCoordinator = motionCoordinator;
    }

    #endregion

    /// <summary>
    /// The checks run in a fixed order: target errors come before parameter errors, and both come
    /// before the coordinator check. Only the first failure is reported.
    /// </summary>
    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        (IMotionAxis? xAxis, IMotionAxis? yAxis, double endXMm, double endYMm, double centerXMm, double centerYMm, string? targetError) = ResolveTarget(context);
        if (targetError != null)
        {
            return Failure(targetError);
        }

        (double velocity, double acceleration, double deceleration, bool waitForCompletion, string? motionParametersError) = ResolveMotionParameters(context, "圆弧插补运动参数格式无效");
        if (motionParametersError != null)
        {
            return Failure(motionParametersError);
        }

        if (_motionCoordinator == null)
        {
            return Failure(HardwareAxisBinding.InterpolationNotReady);
        }

        // The null-forgiving operators rely on ResolveTarget having returned no error. This start
        // log is written before the duplicate-axis check, so it also appears for a move that is
        // then rejected.
        Logger?.Info($"[动作开始] 圆弧插补：终点=({endXMm}, {endYMm})；圆心=({centerXMm}, {centerYMm})；轴=({xAxis!.Name}, {yAxis!.Name})；方向={Direction}；速度={velocity}mm/s；等待完成={(waitForCompletion ? "是" : "否")}");

        // Axes are compared by Key, not by reference, so two handles that share a key count as the
        // same axis.
        if (xAxis!.Key == yAxis!.Key)
        {
            return Failure("圆弧插补轴不能重复: " + xAxis.Name);
        }

        try
        {
            // Any Direction other than the exact string "CW" is passed as counter-clockwise,
            // including "CCW" and also "cw".
            var result = await _motionCoordinator.ArcMoveAsync(
                xAxis, yAxis,
                endXMm, endYMm,
                centerXMm, centerYMm,
                Direction == "CW",
                velocity,
                acceleration, deceleration,
                waitForCompletion,
                ct);

            if (result)
            {
                Logger?.Info("[动作完成] 圆弧插补");
                return Success(next: "Out");
            }

            Logger?.Warn("[动作失败] 圆弧插补");
            return Failure("圆弧插补失败");
        }
        catch (OperationCanceledException)
        {
            return Failure("圆弧插补被取消");
        }
        catch (Exception ex)
        {
            Logger?.Error("圆弧插补异常: " + ex.Message);
            return Failure(ex.Message);
        }
    }

    /// <summary>
    /// Both axes are resolved before either error is checked. The coordinates are then resolved in
    /// order, and the first failure returns at once, with the fields not yet resolved left at 0.
    /// The fallbacks 10, 10, 0 and 10 match the property defaults.
    /// </summary>
    private (IMotionAxis? xAxis, IMotionAxis? yAxis, double endXMm, double endYMm, double centerXMm, double centerYMm, string? error) ResolveTarget(IFlowContext context)
    {
        (IMotionAxis? xAxis, string? axisXError) = ResolveAxis(AxisX, "X轴");
        (IMotionAxis? yAxis, string? axisYError) = ResolveAxis(AxisY, "Y轴");
        if (axisXError != null)
            return (null, null, 0, 0, 0, 0, axisXError);

        if (axisYError != null)
            return (xAxis, null, 0, 0, 0, 0, axisYError);

        (double endXMm, string? endXError) = MotionTargetBindingResolver.ResolveDoubleValue(context, EndX, 10, "终点X");
        if (endXError != null)
            return (xAxis, yAxis, 0, 0, 0, 0, endXError);

        (double endYMm, string? endYError) = MotionTargetBindingResolver.ResolveDoubleValue(context, EndY, 10, "终点Y");
        if (endYError != null)
            return (xAxis, yAxis, endXMm, 0, 0, 0, endYError);

        (double centerXMm, string? centerXError) = MotionTargetBindingResolver.ResolveDoubleValue(context, CenterX, 0, "圆心X");
        if (centerXError != null)
            return (xAxis, yAxis, endXMm, endYMm, 0, 0, centerXError);

        (double centerYMm, string? centerYError) = MotionTargetBindingResolver.ResolveDoubleValue(context, CenterY, 10, "圆心Y");
        if (centerYError != null)
            return (xAxis, yAxis, endXMm, endYMm, centerXMm, 0, centerYError);

        return (xAxis, yAxis, endXMm, endYMm, centerXMm, centerYMm, null);
    }

    private (IMotionAxis? axis, string? error) ResolveAxis(string axis, string label)
    {
        return HardwareAxisBinding.ResolveAxisHandle(axis, _hardwareHandles, label);
    }

    /// <summary>
    /// Delegates wholly to the shared resolver, which yields velocity, acceleration, deceleration,
    /// the wait-for-completion flag and an error.
    /// </summary>
    private (double velocity, double acceleration, double deceleration, bool wait, string? error) ResolveMotionParameters(IFlowContext context, string invalidFormatMessage)
    {
        return MotionTargetBindingResolver.ResolveMotionParameters(MotionParameters, context);
    }
}
