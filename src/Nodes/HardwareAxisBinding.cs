/*
 * Turns an axis key from a node parameter into a motion axis handle, returning either the handle
 * or a user-facing error text instead of throwing.
 */
using System;
using System.Collections.Generic;
using SDM.Motion.Abstractions;

namespace Plugin.FlowNodes.Motion.Nodes;

/// <summary>
/// 解析轴参数到运动抽象实例。
/// </summary>
internal static class HardwareAxisBinding
{
    public const string MotionControlNotReady = "轴未运动：运动控制未就绪，命令未下发到驱动器。";
    public const string InterpolationNotReady = "轴未运动：运动控制未就绪，插补/联动命令未下发。";

    public static (IMotionAxis? AxisHandle, string? Error) ResolveAxisHandle(
        string? axisKey,
        IHardwareHandleTable? hardwareHandles,
        string label)
    {
        // The key is trimmed, so a null, empty or whitespace-only key gives the not-set error for
        // the given label.
        var key = axisKey?.Trim() ?? string.Empty;
        if (key.Length == 0)
        {
            return (null, label + "未设置");
        }

        // A missing handle table means motion control is not up, and the shared not-ready text is
        // returned.
        if (hardwareHandles is null)
        {
            return (null, MotionControlNotReady);
        }

        try
        {
            return (hardwareHandles.GetAxis(key), null);
        }
        catch (Exception ex)
        {
            return (null, FormatGetAxisFailure(ex, label, key));
        }
    }

    /// <summary>
    /// 区分运动控制未就绪与硬件未绑定的诊断文案。
    /// </summary>
    public static string FormatGetAxisFailure(Exception ex, string label, string identity)
    {
        if (IsUnboundOrTypeMismatch(ex))
        {
            return label + "未绑定到实际轴（" + identity + "），命令未下发。";
        }

        return label + "无法使用（" + identity + "），轴未运动。";
    }

    private static bool IsUnboundOrTypeMismatch(Exception ex)
    {
        // A missing key or a wrong handle type counts as unbound. Other exceptions are classified
        // by fixed phrases in their message, and any that match none get the generic unusable
        // text.
        if (ex is KeyNotFoundException or InvalidCastException)
        {
            return true;
        }

        var message = ex.Message ?? string.Empty;
        return message.Contains("类型不匹配", StringComparison.Ordinal)
               || message.Contains("未绑定", StringComparison.Ordinal)
               || message.Contains("不存在", StringComparison.Ordinal)
               || message.Contains("IMotionAxis", StringComparison.Ordinal);
    }
}
