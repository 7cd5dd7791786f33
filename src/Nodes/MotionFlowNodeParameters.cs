/*
 * Declares parameter classes whose properties carry Param and ParamRange metadata: label, kind,
 * display order, required flag and numeric bounds. Each class pairs an axis, picked from the
 * "Axis" options provider and stored as a string key, with the values one kind of motion step
 * needs. Expression-kind values are held as ParamValue and start from typed literal defaults. Axis
 * starts as an empty string even though it is marked Required.
 */
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;

namespace Plugin.FlowNodes.Motion.Nodes
{
    public sealed class AxisMoveTargetParameter
    {
        [Param(Label = "轴", Kind = ParamKind.Enum, OptionsProvider = "Axis", Order = 0, Required = true, Description = "绑定轴稳定 Key，界面显示轴名称")]
        public string Axis { get; set; } = string.Empty;

        /// <summary>
        /// Target is typed as double and defaults to the literal 0. Unlike the motion settings, it
        /// has no ParamRange, so no bounds are declared for it.
        /// </summary>
        [Param(Label = "目标值", Kind = ParamKind.Expression, TargetType = typeof(double), Order = 1, Required = true)]
        public ParamValue Target { get; set; } = LiteralValue.OfDouble(0);
    }

    public sealed class MotionParametersParameter
    {
        /// <summary>
        /// The defaults 10, 1000 and 1000 fall inside their declared ranges, and the lower bound of
        /// 0.001 excludes zero for speed and both ramps.
        /// </summary>
        [Param(Label = "速度", Kind = ParamKind.Expression, TargetType = typeof(double), Order = 0)]
        [ParamRange(0.001, 10000, Step = 1, Unit = "mm/s")]
        public ParamValue Velocity { get; set; } = LiteralValue.OfDouble(10);

        [Param(Label = "加速度", Kind = ParamKind.Expression, TargetType = typeof(double), Order = 1)]
        [ParamRange(0.001, 100000, Step = 1, Unit = "mm/s²")]
        public ParamValue Acceleration { get; set; } = LiteralValue.OfDouble(1000);

        [Param(Label = "减速度", Kind = ParamKind.Expression, TargetType = typeof(double), Order = 2)]
        [ParamRange(0.001, 100000, Step = 1, Unit = "mm/s²")]
        public ParamValue Deceleration { get; set; } = LiteralValue.OfDouble(1000);

        /// <summary>
        /// Declared as a bool-typed expression rather than a plain bool, with a literal true
        /// default.
        /// </summary>
        [Param(Label = "等待完成", Kind = ParamKind.Expression, TargetType = typeof(bool), Order = 3)]
        public ParamValue WaitForCompletion { get; set; } = LiteralValue.OfBool(true);
    }

    public sealed class SpeedOverrideTargetParameter
    {
        [Param(Label = "轴", Kind = ParamKind.Enum, OptionsProvider = "Axis", Order = 0, Required = true, Description = "绑定轴稳定 Key，界面显示轴名称")]
        public string Axis { get; set; } = string.Empty;

        /// <summary>
        /// The range runs from 1 to 100 in steps of 1, so 0% is outside it; the default of 100 sits
        /// at the upper bound.
        /// </summary>
        [Param(Label = "速度百分比", Kind = ParamKind.Expression, TargetType = typeof(int), Order = 1, Required = true)]
        [ParamRange(1, 100, Step = 1, Unit = "%")]
        public ParamValue SpeedPercent { get; set; } = LiteralValue.OfInt(100);
    }

    public sealed class AxisStopTargetParameter
    {
        [Param(Label = "轴", Kind = ParamKind.Enum, OptionsProvider = "Axis", Order = 0, Required = true, Description = "绑定轴稳定 Key，界面显示轴名称")]
        public string Axis { get; set; } = string.Empty;

        /// <summary>
        /// StopMode is a free string expression defaulting to "Immediate"; nothing declared here
        /// limits it to a fixed set of modes.
        /// </summary>
        [Param(Label = "停止方式", Kind = ParamKind.Expression, TargetType = typeof(string), Order = 1)]
        public ParamValue StopMode { get; set; } = LiteralValue.OfString("Immediate");
    }

    public sealed class AxisOutputParameter
    {
        [Param(Label = "轴", Kind = ParamKind.Enum, OptionsProvider = "Axis", Order = 0, Required = true, Description = "绑定轴稳定 Key，界面显示轴名称")]
        public string Axis { get; set; } = string.Empty;

        /// <summary>
        /// ResultVariable refers to a FlowVariable resource and starts as ResourceValue.Empty
        /// although it is Required.
        /// </summary>
        [Param(Label = "结果变量", Kind = ParamKind.Resource, Resource = "FlowVariable", Order = 1, Required = true)]
        public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;
    }

    public sealed class WaitMoveDoneTargetParameter
    {
        [Param(Label = "轴", Kind = ParamKind.Enum, OptionsProvider = "Axis", Order = 0, Required = true, Description = "绑定轴稳定 Key，界面显示轴名称")]
        public string Axis { get; set; } = string.Empty;
    }
}
