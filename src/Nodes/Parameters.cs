/*
 * Declares two settings classes with no logic. Param attributes on their properties describe the
 * editor fields for motion flow nodes: label, kind, options, range and display order. Wave-kind
 * properties are ParamValue, and Enum-kind ones are strings picked from ParamOption entries or an
 * options provider.
 */
using System.ComponentModel;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;

namespace Plugin.FlowNodes.Motion.Nodes;

/// <summary>
/// Holds the inputs for every wait mode at once. The Mode string ("Time", "DI", "DO" or "Variable")
/// decides which of the other fields apply, and Order lays them out from 0 to 8.
/// </summary>
public sealed class MotionWaitConditionParameter
{
    [Param(Label = "等待方式", Kind = ParamKind.Enum, Order = 0)]
    [ParamOption("Time", "时间")]
    [ParamOption("DI", "DI")]
    [ParamOption("DO", "DO")]
    [ParamOption("Variable", "变量")]
    public string Mode { get; set; } = "Time";

    /// <summary>
    /// The range starts at 1, so zero and negative waits are outside it. The default is 1000 ms,
    /// and Step 100 moves the value in 100 ms increments.
    /// </summary>
    [Param(Label = "运行时长", Kind = ParamKind.Wave, TargetType = typeof(int), Order = 1)]
    [ParamRange(1, int.MaxValue, Step = 100, Unit = "ms")]
    public ParamValue TimeMs { get; set; } = LiteralValue.OfInt(1000);

    [Param(Label = "DI 点位", Kind = ParamKind.Enum, OptionsProvider = "Io", Order = 2,
           Description = "绑定 DI 稳定 Key，界面显示点位名称")]
    public string DiKey { get; set; } = string.Empty;

    /// <summary>
    /// Per its description, this value is in the logical domain with polarity already applied, so
    /// true means the input is active, not a raw electrical level.
    /// </summary>
    [Param(Label = "DI期望值", Kind = ParamKind.Wave, TargetType = typeof(bool), Order = 3,
           Description = "逻辑域期望值：已触发=有信号/有效（已含极性换算）")]
    public ParamValue DiExpectedValue { get; set; } = LiteralValue.OfBool(true);

    [Param(Label = "DO 点位", Kind = ParamKind.Enum, OptionsProvider = "Io", Order = 4,
           Description = "绑定 DO 稳定 Key，界面显示点位名称")]
    public string DoKey { get; set; } = string.Empty;

    [Param(Label = "DO期望值", Kind = ParamKind.Wave, TargetType = typeof(bool), Order = 5,
           Description = "逻辑域期望值：有效=已置位/接通（已含极性换算），无效=未置位/断开")]
    public ParamValue DoExpectedValue { get; set; } = LiteralValue.OfBool(true);

    /// <summary>
    /// Left and Right default to ParamValue.None and, unlike the other Wave fields, declare no
    /// TargetType.
    /// </summary>
    [Param(Label = "左值", Kind = ParamKind.Wave, Order = 6)]
    public ParamValue Left { get; set; } = ParamValue.None;

    /// <summary>
    /// The stored values are the operator symbols themselves, so anything matching on Operator
    /// compares against strings such as "&gt;=".
    /// </summary>
    [Param(Label = "比较符", Kind = ParamKind.Enum, Order = 7)]
    [ParamOption("=", "=")]
    [ParamOption("!=", "!=")]
    [ParamOption(">", ">")]
    [ParamOption(">=", ">=")]
    [ParamOption("<", "<")]
    [ParamOption("<=", "<=")]
    public string Operator { get; set; } = "=";

    [Param(Label = "右值", Kind = ParamKind.Wave, Order = 8)]
    public ParamValue Right { get; set; } = ParamValue.None;
}

/// <summary>
/// Groups the homing overrides under one editor group; six of its seven fields default to
/// ParamValue.None.
/// </summary>
public sealed class HomeParametersParameter
{
    /// <summary>
    /// EmptyLabel and Description mark an empty value as using the axis's own homing setting, so
    /// None is a deliberate choice, not a missing input.
    /// </summary>
    [Param(Label = "回零模式", Kind = ParamKind.Wave, TargetType = typeof(int), Group = "回零参数", Order = 0,
           EmptyLabel = "NodeProp.PerAxisConfig", Description = "空值使用当前轴的回零模式")]
    public ParamValue Mode { get; set; } = ParamValue.None;

    [Param(Label = "回零方向", Kind = ParamKind.Wave, TargetType = typeof(int), Group = "回零参数", Order = 1,
           EmptyLabel = "NodeProp.PerAxisConfig", Description = "空值使用当前轴的回零方向")]
    public ParamValue Direction { get; set; } = ParamValue.None;

    [Param(Label = "回零速度", Kind = ParamKind.Wave, TargetType = typeof(double), Group = "回零参数", Order = 2,
           EmptyLabel = "NodeProp.PerAxisConfig", Description = "空值使用当前轴的回零速度")]
    public ParamValue Velocity { get; set; } = ParamValue.None;

    [Param(Label = "回零加速度", Kind = ParamKind.Wave, TargetType = typeof(double), Group = "回零参数", Order = 3,
           EmptyLabel = "NodeProp.PerAxisConfig", Description = "空值使用当前轴的回零加速度")]
    public ParamValue Acceleration { get; set; } = ParamValue.None;

    [Param(Label = "回零减速度", Kind = ParamKind.Wave, TargetType = typeof(double), Group = "回零参数", Order = 4,
           EmptyLabel = "NodeProp.PerAxisConfig", Description = "空值使用当前轴的回零减速度")]
    public ParamValue Deceleration { get; set; } = ParamValue.None;

    [Param(Label = "回零偏移", Kind = ParamKind.Wave, TargetType = typeof(double), Group = "回零参数", Order = 5,
           EmptyLabel = "NodeProp.PerAxisConfig", Description = "空值使用当前轴的回零偏移")]
    public ParamValue Offset { get; set; } = ParamValue.None;

    /// <summary>
    /// This is the only field here with a literal default (true) and no per-axis empty label.
    /// </summary>
    [Param(Label = "等待完成", Kind = ParamKind.Wave, TargetType = typeof(bool), Group = "回零参数", Order = 6)]
    public ParamValue WaitForCompletion { get; set; } = LiteralValue.OfBool(true);
}
