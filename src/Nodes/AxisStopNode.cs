/*
 * Flow node that stops one or more hardware axes, each with its own stop mode or the node-wide
 * StopMode as fallback. ExecuteAsync first resolves and validates every target through
 * ResolveStopTargets, which relies on ResolveStopMode and ParseStopMode, and only then issues stop
 * calls, so an invalid entry anywhere means no axis is stopped. A stop failure is rethrown after
 * the loop and, like any other exception, becomes a failed result carrying its message instead of
 * escaping the node.
 */
using System;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.DependencyInjection;
using Plugin.FlowNodes.Motion.Base;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Motion.Abstractions;
using SDM.Variable.Models;

namespace Plugin.FlowNodes.Motion.Nodes;

/// <summary>轴停止节点</summary>
[Transient]
[FlowNode("AxisStop", FlowNodeGroup.Motion, "轴停止", Icon = "Stop", IconAsset = "ImgStop.png")]
public class AxisStopNode : FlowNodeBase
{
    /// <summary>
    /// Optional and may be null; it is passed straight to axis resolution for every target.
    /// </summary>
    private readonly IHardwareHandleTable? _hardwareHandles;

    /// <summary>
    /// Node-wide default, used for any target whose own mode is null or empty, and also returned
    /// alongside parse errors.
    /// </summary>
    [Param(Label = "停止模式", Kind = ParamKind.Int, Group = "模式", Order = 1)]
    [ParamOption("Immediate", "立即停止")]
    [ParamOption("Decelerate", "减速停止")]
    public AxisStopMode StopMode { get; set; } = AxisStopMode.Immediate;

    [Param(Label = "停止轴", Group = "目标", Order = 0, Required = true)]
    public List<AxisStopTargetParameter> Targets { get; set; } = [];

    public AxisStopNode(ILogService? logger = null, IHardwareHandleTable? hardwareHandles = null) : base(logger)
    {
        Name = "轴停止";
        _hardwareHandles = hardwareHandles;
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        try
        {
            var (stopTargets, error) = ResolveStopTargets(context);
            if (error is not null)
                return Failure(error);
            // Built once and reused in the start and completion log lines, for example
            // "X:减速停止，Y:立即停止".
            var targetText = string.Join("，", stopTargets.Select(target =>
                target.Axis.Name + ":" + GetModeText(target.StopMode)));
            Logger?.Info($"[动作开始] 轴停止：{targetText}");

            // Axes are stopped one after another, each without the flow token; a failed stop does
            // not keep the remaining axes from being stopped, and the first failure is rethrown.
            Exception? stopError = null;
            foreach (var target in stopTargets)
            {
                try
                {
                    if (target.StopMode == AxisStopMode.Decelerate)
                        await target.Axis.StopAsync(CancellationToken.None);
                    else
                        await target.Axis.ImmediateStopAsync(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    stopError ??= ex;
                }
            }

            // ExceptionDispatchInfo.Throw keeps the original stack trace; the exception lands in
            // the catch blocks below, so the completion log is skipped.
            if (stopError is not null)
                ExceptionDispatchInfo.Throw(stopError);

            Logger?.Info($"[动作完成] 轴停止：{targetText}");
            return Success(null, "Out");
        }
        catch (OperationCanceledException)
        {
            // A cancellation thrown by a stop call, including a rethrown first failure, is
            // reported as a cancelled stop rather than a generic error.
            return Failure("轴停止被取消");
        }
        catch (Exception ex)
        {
            Logger?.Error("轴停止异常: " + ex.Message);
            return Failure(ex.Message);
        }
    }

    private (IReadOnlyList<(IMotionAxis Axis, AxisStopMode StopMode)> Targets, string? Error) ResolveStopTargets(IFlowContext context)
    {
        if (Targets.Count == 0)
            return (Array.Empty<(IMotionAxis, AxisStopMode)>(), "请选择停止轴");
        var resolved = new List<(IMotionAxis Axis, AxisStopMode StopMode)>();
        for (var i = 0; i < Targets.Count; i++)
        {
            var target = Targets[i];
            var (axis, axisError) = HardwareAxisBinding.ResolveAxisHandle(
                target.Axis,
                _hardwareHandles,
                $"第{i + 1}个停止轴");
            if (axisError is not null)
                return (Array.Empty<(IMotionAxis, AxisStopMode)>(), axisError);
            // A bound variable left empty is an error here, whereas an empty non-variable value
            // falls through to ResolveStopMode and takes the node default.
            if (target.StopMode is ResourceValue stopModeResource && stopModeResource.IsEmpty)
                return (Array.Empty<(IMotionAxis, AxisStopMode)>(), "轴" + axis.Name + "停止模式变量未设置");
            var (stopMode, error) = ResolveStopMode(target.StopMode, axis.Name, context);
            if (error is not null)
                return (Array.Empty<(IMotionAxis, AxisStopMode)>(), error);
            resolved.Add((axis, stopMode));
        }

        // Duplicates are checked after all targets resolve, grouping by Key or, when Key is blank,
        // by Name.
        var duplicateAxes = resolved.GroupBy(target => GetAxisIdentity(target.Axis))
            .Where(group => group.Count() > 1)
            .Select(group => group.First().Axis.Name)
            .ToArray();
        return duplicateAxes.Length > 0
            ? (Array.Empty<(IMotionAxis, AxisStopMode)>(), "停止轴列表包含重复轴: " + string.Join(",", duplicateAxes))
            : (resolved, null);
    }

    private (AxisStopMode Mode, string? Error) ResolveStopMode(
        ParamValue? stopMode,
        string axisName,
        IFlowContext context)
    {
        if (stopMode is null || stopMode.IsEmpty)
            return (StopMode, null);

        // The mode is resolved as an int variable and then turned into invariant text, so a number
        // such as 1 and a name both reach ParseStopMode the same way.
        var rawMode = stopMode.Resolve(context, VarType.Int);
        if (rawMode is null)
        {
            return stopMode is ResourceValue rv
                ? (StopMode, "轴" + axisName + "停止模式变量未找到: " + rv.ResolveNameOrDisplay(context))
                : (StopMode, "轴" + axisName + "停止模式未设置");
        }

        return ParseStopMode(Convert.ToString(rawMode, CultureInfo.InvariantCulture), axisName);
    }

    private (AxisStopMode Mode, string? Error) ParseStopMode(string? value, string axisName)
    {
        var normalized = value?.Trim() ?? string.Empty;
        // Enum.TryParse ignores case here, so "decelerate" and "Decelerate" both parse; the
        // Chinese labels are tried only when this fails.
        if (Enum.TryParse<AxisStopMode>(normalized, true, out var parsedMode))
            return (parsedMode, null);

        // Unrecognised text returns the node default together with an error; callers check the
        // error and discard the mode.
        return normalized switch
        {
            "立即停止" => (AxisStopMode.Immediate, null),
            "减速停止" => (AxisStopMode.Decelerate, null),
            "0" => (AxisStopMode.Immediate, null),
            "1" => (AxisStopMode.Decelerate, null),
            _ => (StopMode, "轴" + axisName + "停止模式无效: " + normalized)
        };
    }

    private static string GetModeText(AxisStopMode mode)
    {
        // Every mode other than Decelerate is shown as an immediate stop.
        return mode == AxisStopMode.Decelerate ? "减速停止" : "立即停止";
    }

    /// <summary>
    /// Two axes with blank keys and the same name count as duplicates.
    /// </summary>
    private static string GetAxisIdentity(IMotionAxis axis) =>
        string.IsNullOrWhiteSpace(axis.Key) ? axis.Name : axis.Key;

    /// <summary>
    /// The numeric values match the "0" and "1" text accepted by ParseStopMode.
    /// </summary>
    public enum AxisStopMode
    {
        Immediate = 0,
        Decelerate = 1
    }
}
