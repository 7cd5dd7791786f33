/*
 * Turns a list of axis-and-position bindings into resolved motion targets, then drives them one
 * axis at a time or all at once. ResolveTargets stops at the first bad binding and returns an
 * empty list with a message, so callers check Error before using Targets. ExecuteAsync receives
 * that list along with a caller-supplied delegate that performs each move and reports success as a
 * bool.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Values;
using SDM.Motion.Abstractions;
using SDM.Variable.Models;
using Plugin.FlowNodes.Motion.Base;

namespace Plugin.FlowNodes.Motion.Nodes;

/// <summary>轴节点内部批量解析/执行工具（不作为流程节点注册），同时支持硬件资源句柄与变量解析</summary>
internal static class AxisMoveBatch
{
    /// <summary>单轴定位目标（硬件句柄+目标位置）</summary>
    internal sealed record AxisMoveTarget(IMotionAxis Axis, double Value);

    /// <summary>将多个「轴+目标位置变量」绑定解析为 (hwHandle, positionDouble) 列表，并校验无重复轴</summary>
    public static (IReadOnlyList<AxisMoveTarget> Targets, string? Error) ResolveTargets(
        IReadOnlyList<AxisMoveTargetParameter> bindings,
        IFlowContext context,
        IHardwareHandleTable? hardwareHandles,
        string operationName,
        string targetLabel)
    {
        if (bindings.Count == 0)
            return (System.Array.Empty<AxisMoveTarget>(), operationName + "轴目标列表不能为空");
        var targets = new List<AxisMoveTarget>(bindings.Count);
        for (var i = 0; i < bindings.Count; i++)
        {
            var binding = bindings[i];
            // Each axis is resolved through the shared handle table; the 1-based label, such as
            // 第2个 for the second entry, lets the message point at the offending row.
            var (axis, axisError) = HardwareAxisBinding.ResolveAxisHandle(
                binding.Axis,
                hardwareHandles,
                $"第{i + 1}个{operationName}轴");
            if (axisError is not null)
                return (System.Array.Empty<AxisMoveTarget>(), axisError);
            if (binding.Target is null || binding.Target.IsEmpty)
                return (System.Array.Empty<AxisMoveTarget>(), axis.Name + targetLabel + "未设置");

            // The position is resolved as a double variable; a null result means the value could
            // not be found, and for a ResourceValue the message names that resource.
            var rawTarget = binding.Target.Resolve(context, VarType.Double);
            if (rawTarget is null)
            {
                var displayName = binding.Target is ResourceValue rv
                    ? ": " + rv.ResolveNameOrDisplay(context)
                    : string.Empty;
                return (System.Array.Empty<AxisMoveTarget>(), axis.Name + targetLabel + "未找到" + displayName);
            }

            try
            {
                // Invariant culture makes text like "12.5" parse the same on any locale; a
                // conversion exception becomes a readable error instead of escaping.
                targets.Add(new AxisMoveTarget(axis, System.Convert.ToDouble(rawTarget, CultureInfo.InvariantCulture)));
            }
            catch (System.Exception)
            {
                return (System.Array.Empty<AxisMoveTarget>(), $"{axis.Name}{targetLabel}无法转换为数值: {rawTarget}");
            }
        }

        // Duplicates are checked only after every binding resolves, so a missing or unconvertible
        // target is reported first; axes are grouped by Key and one name per repeated group is
        // listed.
        var duplicateAxes = targets.GroupBy(target => target.Axis.Key)
            .Where(group => group.Count() > 1)
            .Select(group => group.First().Axis.Name)
            .ToArray();
        return duplicateAxes.Length > 0
            ? (System.Array.Empty<AxisMoveTarget>(), operationName + "轴列表包含重复轴: " + string.Join(",", duplicateAxes))
            : (targets, null);
    }

    /// <summary>执行批量轴移动（执行方式决定逐轴顺序执行或多轴同时执行），聚合失败轴集合；取消异常向上传递</summary>
    public static async Task<string?> ExecuteAsync(
        IFlowContext context,
        IReadOnlyList<AxisMoveTarget> targets,
        AxisMoveExecutionMode executionMode,
        bool waitForCompletion,
        string operationName,
        System.Func<AxisMoveTarget, bool, CancellationToken, Task<bool>> moveAsync,
        CancellationToken ct)
    {
        // Sequential mode always waits for each axis, ignoring waitForCompletion, and returns at
        // the first move that reports false, leaving later axes unmoved.
        if (executionMode == AxisMoveExecutionMode.Sequential)
        {
            for (var i = 0; i < targets.Count; i++)
            {
                var target = targets[i];
                var moveTask = moveAsync(target, true, ct);
                await MotionProgressReporter.TrackIndeterminateAsync(
                    context,
                    moveTask,
                    ct,
                    $"轴{target.Axis.Name}{operationName}中...({i + 1}/{targets.Count})");
                // Awaiting the move task yields its bool result; exceptions, including
                // cancellation, propagate to the caller.
                if (!await moveTask)
                    return "轴" + target.Axis.Name + operationName + "失败";
            }

            return null;
        }

        // Any other mode starts every move at once; progress is shown only when waiting, but the
        // combined task is always awaited.
        var tasks = targets.Select(target => moveAsync(target, waitForCompletion, ct)).ToArray();
        var allTask = Task.WhenAll(tasks);
        if (waitForCompletion)
        {
            await MotionProgressReporter.TrackIndeterminateAsync(
                context,
                allTask,
                ct,
                "多轴" + operationName + "中...");
        }

        var results = await allTask;
        // Task.WhenAll keeps results in target order, so index i matches targets[i]; for X, Y, Z
        // with results true, false, false the message lists [Y,Z].
        var failedAxes = targets.Where((_, index) => !results[index])
            .Select(target => target.Axis.Name)
            .ToArray();
        return failedAxes.Length == 0 ? null : $"轴[{string.Join(",", failedAxes)}]{operationName}失败";
    }

    public static string FormatAxes(IEnumerable<AxisMoveTarget> targets) =>
        string.Join(",", targets.Select(target => target.Axis.Name));
}
