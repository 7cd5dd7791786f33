/*
 * Turns a motion node's parameter values into typed settings by resolving each ParamValue against
 * the flow context. Every method returns a tuple whose error text takes the place of an exception.
 * A failed lookup or conversion yields the fallback together with that text, and a wait condition
 * that fails to build is null. The int, bool and motion-parameter results are built on
 * ResolveDoubleValue or ResolveBoolValue, which share ResolveRaw for the lookup and its
 * missing-value message. A Variable condition keeps both sides unresolved, and ResolveRaw is
 * internal so that the wait executor can resolve them again at each poll.
 */
using System.Globalization;
using Plugin.FlowNodes.Motion.Nodes;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Values;
using SDM.Variable.Models;

namespace Plugin.FlowNodes.Motion.Support;

/// <summary>
/// 运动节点参数解析：数值、运动参数与结束条件。错误以中文文本返回，不抛出。
/// </summary>
internal static class MotionTargetBindingResolver
{
    /// <summary>
    /// 与 MotionParametersParameter 的默认值一致。
    /// </summary>
    private const double DefaultVelocity = 10;
    private const double DefaultAcceleration = 1000;
    private const double DefaultDeceleration = 1000;
    private const int DefaultTimeMs = 1000;

    /// <summary>
    /// Variable mode accepts only these exact spellings after trimming, so "==" is rejected. The
    /// wait executor's Compare relies on this check, because its last arm handles "&lt;=" and
    /// anything else.
    /// </summary>
    private static readonly string[] Operators = ["=", "!=", ">", ">=", "<", "<="];

    /// <summary>
    /// 连续运动/扭矩控制的结束条件。Left 与 Right 保留为参数值，每次轮询重新解析。
    /// </summary>
    internal sealed class ContinuousMoveWaitCondition
    {
        /// <summary>
        /// Mode always holds one of "Time", "DI", "DO" or "Variable", whatever case the input used,
        /// and the executor compares these exact strings. Fields that belong to other modes keep
        /// their defaults.
        /// </summary>
        public string Mode { get; init; } = "Time";
        public int TimeMs { get; init; }
        public string Key { get; init; } = string.Empty;
        public bool ExpectedValue { get; init; }
        public ParamValue Left { get; init; } = ParamValue.None;
        public string Operator { get; init; } = "=";
        public ParamValue Right { get; init; } = ParamValue.None;
    }

    /// <summary>解析数值参数；空值返回 fallback。</summary>
    public static (double Value, string? Error) ResolveDoubleValue(IFlowContext context, ParamValue value, double fallback, string label)
    {
        // An unset parameter yields the fallback with no error, so it simply takes its default.
        if (value == null || value.IsEmpty)
            return (fallback, null);

        var (raw, error) = ResolveRaw(context, value, VarType.Double, label);
        if (error != null)
            return (fallback, error);

        try
        {
            // Invariant conversion reads "1.5" as 1.5 on any locale and true as 1. Text such as
            // "abc" throws and becomes the error message.
            return (Convert.ToDouble(raw, CultureInfo.InvariantCulture), null);
        }
        catch (Exception)
        {
            return (fallback, $"{label}无法转换为数值: {raw}");
        }
    }

    /// <summary>解析整数参数；与整数相差 1e-9 以内的值按整数接受。</summary>
    public static (int Value, string? Error) ResolveIntValue(IFlowContext context, ParamValue value, int fallback, string label)
    {
        var (number, error) = ResolveDoubleValue(context, value, fallback, label);
        if (error != null)
            return (fallback, error);

        double rounded = Math.Round(number);
        // The tolerance absorbs float noise: 2.9999999999 resolves to 3, while 2.5 fails with the
        // number shown in the message.
        if (Math.Abs(number - rounded) > 0.000000001)
            return (fallback, label + "必须为整数: " + number.ToString(CultureInfo.InvariantCulture));

        return ((int)rounded, null);
    }

    /// <summary>解析运动参数；速度、加速度、减速度必须大于 0。</summary>
    public static (double Velocity, double Acceleration, double Deceleration, bool WaitForCompletion, string? Error) ResolveMotionParameters(
        MotionParametersParameter parameters,
        IFlowContext context)
    {
        // A null parameter group falls back to a fresh default instance instead of failing.
        parameters ??= new MotionParametersParameter();
        var (velocity, velocityError) = ResolveDoubleValue(context, parameters.Velocity, DefaultVelocity, "速度");
        var (acceleration, accelerationError) = ResolveDoubleValue(context, parameters.Acceleration, DefaultAcceleration, "加速度");
        var (deceleration, decelerationError) = ResolveDoubleValue(context, parameters.Deceleration, DefaultDeceleration, "减速度");
        var (wait, waitError) = ResolveBoolValue(context, parameters.WaitForCompletion, true, "等待完成");
        // Only the first error is reported, in the order velocity, acceleration, deceleration,
        // wait flag, then the range checks in that same order. So velocity 0 with acceleration -1
        // gives only the velocity message. The values are returned even when there is an error.
        string? error = velocityError ?? accelerationError ?? decelerationError ?? waitError
            ?? (velocity <= 0 ? "速度必须大于0"
                : acceleration <= 0 ? "加速度必须大于0"
                : deceleration <= 0 ? "减速度必须大于0"
                : null);
        return (velocity, acceleration, deceleration, wait, error);
    }

    /// <summary>解析结束条件：Time、DI、DO 或 Variable。</summary>
    public static (ContinuousMoveWaitCondition? WaitCondition, string? Error) ResolveContinuousMoveWaitCondition(
        MotionWaitConditionParameter parameter,
        IFlowContext context)
    {
        parameter ??= new MotionWaitConditionParameter();
        // Mode is trimmed and matched case-insensitively, so " time " selects Time. A null mode
        // becomes empty and falls through to the invalid-mode error.
        string mode = parameter.Mode?.Trim() ?? string.Empty;
        switch (mode.ToUpperInvariant())
        {
            case "TIME":
            {
                var (timeMs, error) = ResolveIntValue(context, parameter.TimeMs, DefaultTimeMs, "运行时长");
                if (error != null)
                    return (null, error);
                // The duration must be at least 1 ms; an unset duration takes the 1000 ms default.
                return timeMs < 1
                    ? (null, "运行时长必须大于0: " + timeMs)
                    : (new ContinuousMoveWaitCondition { Mode = "Time", TimeMs = timeMs }, null);
            }
            case "DI":
                return ResolveIoCondition(context, "DI", parameter.DiKey, parameter.DiExpectedValue);
            case "DO":
                return ResolveIoCondition(context, "DO", parameter.DoKey, parameter.DoExpectedValue);
            case "VARIABLE":
            {
                // Both sides are only checked for being set here. A missing variable is reported
                // by the executor during the wait, not at this point.
                if (parameter.Left == null || parameter.Left.IsEmpty)
                    return (null, "左值未设置");
                string op = parameter.Operator?.Trim() ?? string.Empty;
                if (!Operators.Contains(op))
                    return (null, "比较符无效: " + op);
                if (parameter.Right == null || parameter.Right.IsEmpty)
                    return (null, "右值未设置");
                return (new ContinuousMoveWaitCondition
                {
                    Mode = "Variable",
                    Left = parameter.Left,
                    Operator = op,
                    Right = parameter.Right
                }, null);
            }
            default:
                return (null, "等待方式无效: " + mode);
        }
    }

    /// <summary>解析变量比较的一侧；每次轮询调用。</summary>
    internal static (object? Raw, string? Error) ResolveRaw(IFlowContext context, ParamValue value, VarType type, string label)
    {
        var raw = value.Resolve(context, type);
        if (raw != null)
            return (raw, null);

        // The message names the variable when a ResourceValue finds nothing, and otherwise says
        // the value is unset.
        return (null, value is ResourceValue resource
            ? $"{label}变量未找到: {resource.ResolveNameOrDisplay(context)}"
            : label + "未设置");
    }

    private static (ContinuousMoveWaitCondition? WaitCondition, string? Error) ResolveIoCondition(
        IFlowContext context,
        string mode,
        string key,
        ParamValue expectedValue)
    {
        if (string.IsNullOrWhiteSpace(key))
            return (null, mode + " 点位未设置");

        // An unset expected value means the point must read true.
        var (expected, error) = ResolveBoolValue(context, expectedValue, true, mode + "期望值");
        return error != null
            ? (null, error)
            : (new ContinuousMoveWaitCondition { Mode = mode, Key = key.Trim(), ExpectedValue = expected }, null);
    }

    private static (bool Value, string? Error) ResolveBoolValue(IFlowContext context, ParamValue value, bool fallback, string label)
    {
        if (value == null || value.IsEmpty)
            return (fallback, null);

        var (raw, error) = ResolveRaw(context, value, VarType.Bool, label);
        if (error != null)
            return (fallback, error);

        try
        {
            // Invariant boolean conversion accepts "true" or "False" and treats any nonzero number
            // as true. The string "1", however, throws and becomes the error message.
            return (Convert.ToBoolean(raw, CultureInfo.InvariantCulture), null);
        }
        catch (Exception)
        {
            return (fallback, $"{label}无法转换为布尔值: {raw}");
        }
    }
}
