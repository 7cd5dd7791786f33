/*
 * Supplies the "Axis" option list for parameter pickers from the axes in the hardware handle
 * table. Axes with a blank key are dropped, and the rest are sorted by display name and then by
 * key. Each becomes an option whose value and description are the key. With no table, or a table
 * that throws InvalidOperationException, the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SDM.Flow.Abstractions.Metadata;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK.Registration;

namespace Plugin.FlowNodes.Motion.Services;

/// <summary>流程参数单选弹窗 — 轴。选项值为 <see cref="IHardwareHandle.Key"/>；展示 Name。</summary>
[Singleton<IParamOptionsProvider>]
public sealed class AxisOptionsProvider : IParamOptionsProvider
{
    private readonly IHardwareHandleTable? _hardware;

    public AxisOptionsProvider(IHardwareHandleTable? hardware = null)
    {
        _hardware = hardware;
    }

    /// <summary>
    /// Matches OptionsProvider = "Axis" on axis parameters such as ArcMoveNode.AxisX.
    /// </summary>
    public string Name => "Axis";

    public IReadOnlyList<ParamOptionInfo> Provide(ParamOptionsQuery query)
    {
        IReadOnlyList<IMotionAxis> axes;
        try
        {
            axes = _hardware?.Axes ?? Array.Empty<IMotionAxis>();
        }
        catch (InvalidOperationException)
        {
            // hardware 已释放（activeMachineDefinition 档案已替换）— 返回空列表让下拉显示空态。
            return Array.Empty<ParamOptionInfo>();
        }

        // For example, two axes both named "Z" are ordered by key, ignoring case.
        return axes
            .Where(axis => !string.IsNullOrWhiteSpace(axis.Key))
            .OrderBy(axis => DisplayName(axis), StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(axis => axis.Key, StringComparer.OrdinalIgnoreCase)
            .Select(axis => new ParamOptionInfo
            {
                Value = axis.Key,
                Label = DisplayName(axis),
                Description = axis.Key
            })
            .ToArray();
    }

    /// <summary>
    /// Falls back to the key when the trimmed name is null or blank.
    /// </summary>
    private static string DisplayName(IMotionAxis axis)
    {
        string name = axis.Name?.Trim() ?? string.Empty;
        return string.IsNullOrWhiteSpace(name) ? axis.Key : name;
    }
}
