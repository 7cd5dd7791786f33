/*
 * Polls a ContinuousMoveWaitCondition every 10 ms until it holds, reporting progress to the flow
 * context on each round. WaitAsync runs every round in a fixed order: cancellation check, optional
 * protection callback, condition check, and then either the final 100 percent report or a progress
 * report followed by a delay. Check dispatches on the normalized Mode. Variable sides are resolved
 * again each round through ResolveRaw, so changes made to variables during the wait are seen. DI
 * and DO points are read from the endpoint directory given at construction, which may be null.
 */
using System.Diagnostics;
using System.Globalization;
using SDM.Equipment.Abstractions;
using SDM.Flow.Abstractions;
using SDM.HardwarePackages.Contracts.Endpoints;
using SDM.Variable.Models;
using static Plugin.FlowNodes.Motion.Support.MotionTargetBindingResolver;

namespace Plugin.FlowNodes.Motion.Support;

/// <summary>
/// 轮询结束条件直到满足：时间到、DI/DO 达到期望逻辑值，或变量比较成立。
/// </summary>
internal sealed class MotionWaitConditionExecutor
{
    private const int PollIntervalMs = 10;

    private readonly IEndpointDirectory? _endpoints;

    public MotionWaitConditionExecutor(IEndpointDirectory? endpoints)
    {
        _endpoints = endpoints;
    }

    /// <summary>启动日志中的条件摘要。</summary>
    public static string GetWaitConditionSummary(ContinuousMoveWaitCondition condition) => condition.Mode switch
    {
        "Time" => $"时间{condition.TimeMs}ms",
        "Variable" => $"变量 {condition.Left} {condition.Operator} {condition.Right}",
        _ => $"{condition.Mode}[{condition.Key}]={(condition.ExpectedValue ? "有效" : "无效")}"
    };

    /// <summary>
    /// 等待条件满足。每次检查前先执行 protectionCheck，Continue 为 false 时以其原因结束等待；
    /// 取消时抛出 OperationCanceledException。
    /// </summary>
    public async Task<(bool Success, string? Error)> WaitAsync(
        IFlowContext context,
        ContinuousMoveWaitCondition condition,
        CancellationToken ct,
        Func<Task<(bool Continue, string? Reason)>>? protectionCheck,
        string statusPrefix,
        string stopStatus)
    {
        // The stopwatch starts on entering WaitAsync, so a Time condition counts from this call.
        var sw = Stopwatch.StartNew();
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (protectionCheck != null)
            {
                var (proceed, reason) = await protectionCheck().ConfigureAwait(false);
                if (!proceed)
                    return (false, reason ?? "等待被保护条件中止");
            }

            // An error from the check ends the wait at once with that message instead of polling
            // again.
            var (met, error) = Check(context, condition, sw.ElapsedMilliseconds);
            if (error != null)
                return (false, error);
            if (met)
            {
                context.ReportProgress(100, sw.ElapsedMilliseconds, sw.ElapsedMilliseconds, stopStatus);
                return (true, null);
            }

            // 时间条件按已用时间占比汇报，上限 99；其他条件无法估计，汇报 0。
            double percent = condition.Mode == "Time" ? Math.Min(99, sw.ElapsedMilliseconds * 100.0 / condition.TimeMs) : 0;
            // The estimate is TimeMs for a Time condition and 0 for all others.
            context.ReportProgress(percent, sw.ElapsedMilliseconds, condition.Mode == "Time" ? condition.TimeMs : 0, statusPrefix);
            // Each round takes at least 10 ms plus the check, so a Time condition can end up to
            // about one poll interval late.
            await Task.Delay(PollIntervalMs, ct).ConfigureAwait(false);
        }
    }

    private (bool Met, string? Error) Check(IFlowContext context, ContinuousMoveWaitCondition condition, long elapsedMs)
    {
        if (condition.Mode == "Time")
            return (elapsedMs >= condition.TimeMs, null);

        if (condition.Mode == "Variable")
        {
            var (left, leftError) = ResolveRaw(context, condition.Left, VarType.Double, "左值");
            if (leftError != null)
                return (false, leftError);
            var (right, rightError) = ResolveRaw(context, condition.Right, VarType.Double, "右值");
            return rightError != null ? (false, rightError) : (Compare(left!, condition.Operator, right!), null);
        }

        // Without a directory, an IO wait fails immediately rather than waiting.
        if (_endpoints == null)
            return (false, "IO 点位服务未就绪，无法等待" + condition.Mode);

        var endpoint = _endpoints.Find(condition.Key);
        // The point's kind must match the mode, so a DO key used in DI mode is reported as not
        // found.
        if (endpoint == null || endpoint.Kind.ToString() != condition.Mode)
            return (false, $"{condition.Mode}点位不存在: {condition.Key}");

        return (endpoint.Value == condition.ExpectedValue, null);
    }

    /// <summary>两侧都能转换为数值时按数值比较，否则按字符串比较。</summary>
    private static bool Compare(object left, string op, object right)
    {
        // Example: 10 against "9.5" compares as numbers, and 10 is greater. "10" against "9" also
        // compares numerically. "abc" against "abd" compares ordinally as text.
        int order = TryToDouble(left, out double leftNumber) && TryToDouble(right, out double rightNumber)
            ? leftNumber.CompareTo(rightNumber)
            : string.CompareOrdinal(Convert.ToString(left, CultureInfo.InvariantCulture), Convert.ToString(right, CultureInfo.InvariantCulture));
        return op switch
        {
            "=" => order == 0,
            "!=" => order != 0,
            ">" => order > 0,
            ">=" => order >= 0,
            "<" => order < 0,
            _ => order <= 0
        };
    }

    /// <summary>
    /// Any conversion failure yields false with 0, which sends Compare to the text comparison.
    /// </summary>
    private static bool TryToDouble(object value, out double number)
    {
        try
        {
            number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception)
        {
            number = 0;
            return false;
        }
    }
}
