using System;

namespace Plugin.FlowNodes.Motion.ViewModels;

/// <summary>
/// 槽位图点位下拉选项。
/// </summary>
/// <param name="Id">点位 ID。</param>
/// <param name="DisplayName">显示名称。</param>
/// <param name="Position">目标位置。</param>
public sealed record SlotMapPointOption(Guid Id, string DisplayName, double Position);
