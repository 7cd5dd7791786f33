/*
 * Turns a list of axis and speed-percent bindings into validated SpeedOverrideTarget entries for
 * speed-override nodes. ResolvePerAxisSpeeds looks up each binding's axis handle, then resolves
 * and validates its percent with ResolveSpeedPercentValue and ValidateSpeedPercent, and stops at
 * the first error. After every entry resolves, the list is rejected if any axis appears twice.
 * Each method returns a (value, error) tuple in which a null error means success.
 */
using System.Globalization;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Values;
using SDM.Motion.Abstractions;
using SDM.Variable.Models;

namespace Plugin.FlowNodes.Motion.Nodes;

internal static class SpeedOverrideNodeSupport
{
    /// <summary>
    /// prefix appears in each per-item axis label, such as the label for the 2nd item, and in the
    /// duplicate-axis message.
    /// </summary>
    public static (List<SpeedOverrideTarget> Targets, string? Error) ResolvePerAxisSpeeds(
        IFlowContext context,
        IReadOnlyList<SpeedOverrideTargetParameter> bindings,
        string prefix,
        IHardwareHandleTable? hardwareHandles)
    {
        // An empty binding list succeeds with no targets, so callers get no error for an empty
        // list.
        if (bindings.Count == 0)
        {
            return (new List<SpeedOverrideTarget>(), null);
        }

        var targets = new List<SpeedOverrideTarget>();
        for (var i = 0; i < bindings.Count; i++)
        {
            var parameter = bindings[i];
            var (axis, axisError) = HardwareAxisBinding.ResolveAxisHandle(parameter.Axis, hardwareHandles, $"第{i + 1}个{prefix}轴");
            // Each failure returns a new empty list, so a partly built target list is never handed
            // back with an error.
            if (axisError != null) return (new List<SpeedOverrideTarget>(), axisError);
            if (parameter.SpeedPercent == null) return (new List<SpeedOverrideTarget>(), "速度百分比未设置");

            var (speedPercent, speedError) = ResolveSpeedPercentValue(context, parameter.SpeedPercent);
            if (speedError != null) return (new List<SpeedOverrideTarget>(), speedError);

            // The null-forgiving axis! relies on ResolveAxisHandle having returned no error.
            targets.Add(new SpeedOverrideTarget(axis!, speedPercent));
        }

        // Duplicates are found by Axis.Key but reported by the Name of the first axis in each
        // group. Example: bindings X=50, Y=80, X=30 fail with a message that names only X.
        var duplicateAxisNames = targets
            .GroupBy(item => item.Axis.Key)
            .Where(group => group.Count() > 1)
            .Select(group => group.First().Axis.Name)
            .ToArray();
        if (duplicateAxisNames.Length > 0)
        {
            return (new List<SpeedOverrideTarget>(), prefix + "轴列表包含重复轴: " + string.Join(",", duplicateAxisNames));
        }

        return (targets, null);
    }

    /// <summary>
    /// 解析速度百分比：按双精度数值解析后，校验为 1-100 之间的整数。
    /// </summary>
    public static (int SpeedPercent, string? Error) ResolveSpeedPercentValue(IFlowContext context, ParamValue value)
    {
        // The value is resolved as a double so that fractional input such as 50.5 reaches the
        // integer check and is reported there.
        var resolved = value.Resolve(context, VarType.Double);
        if (resolved == null) return (0, "速度百分比未设置");

        double rawPercent;
        try
        {
            rawPercent = Convert.ToDouble(resolved, CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            return (0, $"速度百分比无法转换为整数: {resolved}");
        }

        return ValidateSpeedPercent(rawPercent);
    }

    public static (int SpeedPercent, string? Error) ValidateSpeedPercent(double speedPercent)
    {
        // The tolerance is 1e-9: 50.0000000001 counts as 50, while 50.5 fails as a non-integer.
        if (Math.Abs(speedPercent - Math.Round(speedPercent)) > 1E-9)
        {
            return (0, "速度百分比必须为整数: " + speedPercent.ToString(CultureInfo.InvariantCulture));
        }

        // Rounding happens before the range check. Out-of-range results still carry the rounded
        // value along with the error, for example 0 or 101.
        var roundedPercent = Convert.ToInt32(Math.Round(speedPercent), CultureInfo.InvariantCulture);
        if (roundedPercent < 1 || roundedPercent > 100)
        {
            return (roundedPercent, $"速度百分比超出范围: {roundedPercent}%，有效范围为 1-100%");
        }

        return (roundedPercent, null);
    }

    /// <summary>
    /// Immutable pairing of a resolved axis handle with its validated 1–100 percent.
    /// </summary>
    internal sealed class SpeedOverrideTarget
    {
        public SpeedOverrideTarget(IMotionAxis axis, int speedPercent)
        {
            Axis = axis;
            SpeedPercent = speedPercent;
        }

        public IMotionAxis Axis { get; }
        public int SpeedPercent { get; }
    }
}
