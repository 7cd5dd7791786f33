/*
 * Homes one or more motion axes as a flow step and reports the outcome as a success or failure
 * result instead of throwing. The node first turns the configured targets into axis handles
 * through the hardware handle table and rejects an empty list, unset entries or duplicate axes.
 * For each axis it then builds home options: the axis's own configured homing values are the
 * defaults, and any non-empty flow parameter overrides them. Homing runs axis by axis or all at
 * once, and it either waits for completion or only issues the start commands. Bad parameter values
 * throw inside the execution paths, and ExecuteAsync catches them and turns them into failures.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Plugin.FlowNodes.Motion.Base;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using SDM.Motion.Abstractions;
using SDM.Motion.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Variable.Models;
using System.Collections.Generic;
using SDM.Flow.Abstractions.Values;
using System;

namespace Plugin.FlowNodes.Motion.Nodes
{
    /// <summary>
    /// 流程节点-回零
    /// 执行轴的回零操作
    /// </summary>
    [Transient]
    [FlowNode("Home", FlowNodeGroup.Motion, "回零", Icon = "Home", IconAsset = "ImgHome.png")]
    public class HomeNode : FlowNodeBase
    {
        /// <summary>
        /// May be null because the constructor argument is optional. It is only handed on to
        /// HardwareAxisBinding.ResolveAxisHandle when targets are resolved.
        /// </summary>
        private readonly IHardwareHandleTable _hardwareHandles;

        /// <summary>
        /// 回零轴列表
        /// </summary>
        [Param(Label = "回零轴", Group = "目标", Order = 0, Required = true)]
        public List<WaitMoveDoneTargetParameter> Targets { get; set; } = new List<WaitMoveDoneTargetParameter>();

        /// <summary>
        /// 回零执行方式
        /// </summary>
        [Param(Label = "执行方式", Kind = ParamKind.Select, Group = "模式", Order = 1)]
        [ParamOption("Sequential", "顺序")]
        [ParamOption("Parallel", "并行")]
        public HomeExecutionMode ExecutionMode { get; set; } = HomeExecutionMode.Sequential;

        /// <summary>
        /// 回零参数
        /// </summary>
        [Param(Label = "回零参数", Group = "参数", Order = 2, Description = "默认按各轴配置回零；也可改为字面量、变量、节点输出或表达式覆盖单项。")]
        public HomeParametersParameter Parameters { get; set; } = new HomeParametersParameter();

        /// <summary>
        /// 构造函数
        /// </summary>
        public HomeNode(ILogService logger = null, IHardwareHandleTable hardwareHandles = null) : base(logger)
        {
            Name = "回零";
            _hardwareHandles = hardwareHandles;
        }


        /// <summary>
        /// 执行节点
        /// </summary>
        public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
        {
            // Set before the try so that the generic catch can still format the axis list. If the
            // failure happens before the axes are resolved, the logged list is empty.
            IMotionAxis[] axes = Array.Empty<IMotionAxis>();
            try
            {
                var axisResult = ResolveHomeAxes(context);
                if (axisResult.error != null)
                    return Failure(axisResult.error);

                axes = axisResult.axes.ToArray();
                if (axes.Length == 0)
                    return Failure("请选择回零轴");

                // Resolved once for the whole node rather than per axis. It is true unless a value
                // is given that converts to false.
                bool waitForCompletion = ResolveHomeWaitForCompletion(context, HomeParameters);
                Logger?.Info($"[动作开始] 轴回零：轴=[{FormatAxes(axes)}]；执行方式={ExecutionMode}；等待完成={(waitForCompletion ? "是" : "否")}");
                // 执行回零
                return ExecutionMode == HomeExecutionMode.Sequential
                    ? await ExecuteSequentialAsync(context, axes, waitForCompletion, ct)
                    : await ExecuteParallelAsync(context, axes, waitForCompletion, ct);
            }
            catch (OperationCanceledException)
            {
                // Also covers cancellation of ct while StartHomeAsync, HomeAsync or progress
                // tracking is running.
                return Failure("回零被取消");
            }
            catch (Exception ex)
            {
                // Mostly reached through the InvalidOperationException thrown while options are
                // built for each axis. Because options are built just before each axis is
                // commanded, earlier axes may already be homing when a later axis's parameters are
                // rejected.
                Logger?.Error("轴[" + FormatAxes(axes) + "]回零异常: " + ex.Message);
                return Failure(ex.Message);
            }
        }

        /// <summary>
        /// Commands the axes in list order and returns at the first failure, so axes after a failed
        /// one are never commanded. In wait mode each axis must finish homing before the next one
        /// starts.
        /// </summary>
        private async Task<FlowNodeResult> ExecuteSequentialAsync(IFlowContext context, IReadOnlyList<IMotionAxis> axes, bool waitForCompletion, CancellationToken ct)
        {
            for (int index = 0; index < axes.Count; index++)
            {
                var axis = axes[index];
                var options = CreateHomeOptions(axis, context, HomeParameters);
                if (!waitForCompletion)
                {
                    if (!await axis.StartHomeAsync(options, ct))
                        return Failure($"轴{axis.Name}回零启动失败");

                    // Progress is reported as 100 together with the step count, so starting the
                    // third of four axes reports 3/4.
                    context.ReportProgress(100, index + 1, axes.Count, $"轴{axis.Name}回零已启动({index + 1}/{axes.Count})");
                    Logger?.Info($"[动作完成] 轴回零命令已启动：{axis.Name}");
                    continue;
                }

                var homeTask = axis.HomeAsync(options, ct);
                // Progress stays indeterminate while the axis homes, and the success flag is read
                // afterwards by awaiting the same task.
                await MotionProgressReporter.TrackIndeterminateAsync(context, homeTask, ct, $"轴{axis.Name}回零中...({index + 1}/{axes.Count})");

                if (!await homeTask)
                    return Failure($"轴{axis.Name}回零失败");

                Logger?.Info($"[动作完成] 轴回零：{axis.Name}");
            }

            if (!waitForCompletion)
                Logger?.Info($"[动作完成] 轴回零命令已全部启动：轴=[{FormatAxes(axes)}]");

            // Both modes end here with the value 0 on the "Out" port.
            return Success(0d, "Out");
        }

        /// <summary>
        /// In no-wait mode the starts are still awaited one by one, and the first rejected start
        /// returns while axes already started keep running. In wait mode every HomeAsync call is
        /// issued before any of them is awaited.
        /// </summary>
        private async Task<FlowNodeResult> ExecuteParallelAsync(IFlowContext context, IReadOnlyList<IMotionAxis> axes, bool waitForCompletion, CancellationToken ct)
        {
            if (!waitForCompletion)
            {
                foreach (var axis in axes)
                {
                    if (!await axis.StartHomeAsync(CreateHomeOptions(axis, context, HomeParameters), ct))
                        return Failure($"轴{axis.Name}回零启动失败");
                }

                context.ReportProgress(100, 0, 0, "多轴回零已启动");
                Logger?.Info($"[动作完成] 轴回零命令已启动：轴=[{FormatAxes(axes)}]");
                return Success(0d, "Out");
            }

            // Select runs lazily inside ToArray, so options are built and homing begins axis by
            // axis. If a later axis's parameters throw, earlier axes are already homing.
            var tasks = axes.Select(axis => axis.HomeAsync(CreateHomeOptions(axis, context, HomeParameters), ct)).ToArray();
            var allTask = Task.WhenAll(tasks);
            await MotionProgressReporter.TrackIndeterminateAsync(context, allTask, ct, "多轴回零中...");
            // Task.WhenAll returns the results in the order of tasks, which matches axes. This
            // lets the failure filter below match results to axes by index.
            var results = await allTask;

            if (results.All(result => result))
            {
                Logger?.Info($"[动作完成] 轴回零：轴=[{FormatAxes(axes)}]");
                return Success(0d, "Out");
            }

            // For example, axes X,Y,Z with results true,false,false give the message listing Y,Z.
            var failedAxes = axes.Where((_, index) => !results[index]).Select(axis => axis.Name).ToArray();
            return Failure($"轴[{string.Join(",", failedAxes)}]回零失败");
        }

        /// <summary>
        /// A null Parameters becomes a new default instance on each access. All of its overrides
        /// are then empty, so every value comes from the axis configuration.
        /// </summary>
        private HomeParametersParameter HomeParameters => Parameters ?? new HomeParametersParameter();

        /// <summary>
        /// Mode and direction must resolve to whole numbers, while offset, mode and direction have
        /// no range check. The positive checks also apply to values that come from the axis
        /// defaults, so an axis configured with a home velocity of 0 fails unless an override is
        /// given.
        /// </summary>
        private MotionAxisHomeOptions CreateHomeOptions(IMotionAxis axis, IFlowContext context, HomeParametersParameter parameters)
        {
            var defaults = GetAxisHomeParameters(axis);
            int mode = ResolveHomeIntParameter(context, parameters.Mode, defaults.mode, "回零模式");
            int direction = ResolveHomeIntParameter(context, parameters.Direction, defaults.direction, "回零方向");
            double velocity = ResolveHomeDoubleParameter(context, parameters.Velocity, defaults.velocity, "回零速度");
            double acceleration = ResolveHomeDoubleParameter(context, parameters.Acceleration, defaults.acceleration, "回零加速度");
            double deceleration = ResolveHomeDoubleParameter(context, parameters.Deceleration, defaults.deceleration, "回零减速度");
            double offset = ResolveHomeDoubleParameter(context, parameters.Offset, defaults.offset, "回零偏移");

            if (velocity <= 0)
                throw new InvalidOperationException("回零速度必须大于0");
            if (acceleration <= 0)
                throw new InvalidOperationException("回零加速度必须大于0");
            if (deceleration <= 0)
                throw new InvalidOperationException("回零减速度必须大于0");

            Logger?.Debug($"轴{axis.Name}回零参数, Mode={mode}, Direction={direction}, Velocity={velocity}mm/s, Acceleration={acceleration}mm/s², Deceleration={deceleration}mm/s², Offset={offset}mm");

            return new MotionAxisHomeOptions
            {
                Mode = mode,
                Direction = direction,
                VelocityMmPerSec = velocity,
                AccelerationMmPerSec2 = acceleration,
                DecelerationMmPerSec2 = deceleration,
                OffsetMm = offset
            };
        }

        private (int mode, int direction, double velocity, double acceleration, double deceleration, double offset) GetAxisHomeParameters(IMotionAxis axis)
        {
            AxisParam parameters = axis.Parameters;
            var mode = parameters.HomeMode;
            var direction = parameters.HomeDirection;
            var velocity = parameters.HomeVelocityMmPerSec;
            // Falls back to the general acceleration when the home acceleration is not positive.
            // With HomeAcceleration 0, Acceleration 500 and Deceleration 0, both acceleration and
            // deceleration become 500.
            var acceleration = parameters.HomeAccelerationMmPerSec2 > 0
                ? parameters.HomeAccelerationMmPerSec2
                : parameters.AccelerationMmPerSec2;
            var deceleration = parameters.DecelerationMmPerSec2 > 0
                ? parameters.DecelerationMmPerSec2
                : acceleration;
            var offset = parameters.HomeOffsetMm;
            return (mode, direction, velocity, acceleration, deceleration, offset);
        }

        /// <summary>
        /// An empty parameter or a null resolution means waiting. Only a value that does not
        /// convert throws.
        /// </summary>
        private bool ResolveHomeWaitForCompletion(IFlowContext context, HomeParametersParameter parameters)
        {
            var value = parameters.WaitForCompletion;
            if (value == null || value.IsEmpty)
                return true;

            var resolved = value.Resolve(context, VarType.Bool);
            if (resolved == null)
                return true;

            try
            {
                // Strings convert only when they spell true or false, ignoring case. Numbers
                // convert as nonzero true.
                return Convert.ToBoolean(resolved, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                throw new InvalidOperationException($"等待完成无法转换为布尔值: {resolved}");
            }
        }

        /// <summary>
        /// Reports problems as an error string rather than throwing, and stops at the first bad
        /// entry, numbered from 1 in the message.
        /// </summary>
        private (IReadOnlyList<IMotionAxis> axes, string error) ResolveHomeAxes(IFlowContext context)
        {
            if (Targets.Count == 0)
                return (Array.Empty<IMotionAxis>(), "请选择回零轴");

            var axes = new List<IMotionAxis>();
            for (int i = 0; i < Targets.Count; i++)
            {
                var target = Targets[i];
                if (target == null)
                    return (Array.Empty<IMotionAxis>(), $"第{i + 1}个回零轴未设置");

                var resolved = HardwareAxisBinding.ResolveAxisHandle(target.Axis, _hardwareHandles, $"第{i + 1}个回零轴");
                if (resolved.Error != null)
                    return (Array.Empty<IMotionAxis>(), resolved.Error);

                axes.Add(resolved.AxisHandle);
            }

            // Axes count as the same when GetAxisIdentity matches, and the first axis name of each
            // repeated group is reported.
            var duplicateAxes = axes
                .GroupBy(GetAxisIdentity)
                .Where(group => group.Count() > 1)
                .Select(group => group.First().Name)
                .ToArray();
            if (duplicateAxes.Length > 0)
                return (Array.Empty<IMotionAxis>(), "回零轴列表包含重复轴: " + string.Join(",", duplicateAxes));

            return (axes, null);
        }

        /// <summary>
        /// Values are rounded and must lie within 1e-9 of an integer. For example, 2.0000000001
        /// becomes 2, while 1.5 throws.
        /// </summary>
        private static int ResolveHomeIntParameter(IFlowContext context, ParamValue parameter, int fallback, string label)
        {
            double value = ResolveHomeDoubleParameter(context, parameter, fallback, label);
            double rounded = Math.Round(value);
            if (Math.Abs(value - rounded) > 0.000000001)
                throw new InvalidOperationException(label + "必须为整数: " + value.ToString(CultureInfo.InvariantCulture));

            return (int)rounded;
        }

        /// <summary>
        /// Unlike the wait flag, a non-empty parameter that resolves to null throws instead of
        /// using the fallback.
        /// </summary>
        private static double ResolveHomeDoubleParameter(IFlowContext context, ParamValue value, double fallback, string label)
        {
            if (value == null || value.IsEmpty)
                return fallback;

            var resolved = value.Resolve(context, VarType.Double);
            if (resolved == null)
                throw new InvalidOperationException(label + "未设置");

            try
            {
                return Convert.ToDouble(resolved, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                throw new InvalidOperationException($"{label}无法转换为数值: {resolved}");
            }
        }

        private static string FormatAxes(IEnumerable<IMotionAxis> axes) => string.Join(",", axes.Select(axis => axis.Name));
        /// <summary>
        /// Uses Key when it is not blank, and otherwise Name, so two unkeyed axes with the same
        /// name count as duplicates.
        /// </summary>
        private static string GetAxisIdentity(IMotionAxis axis) => string.IsNullOrWhiteSpace(axis.Key) ? axis.Name : axis.Key;

        /// <summary>
        /// 回零执行方式
        /// </summary>
        public enum HomeExecutionMode
        {
            /// <summary>
            /// 顺序执行
            /// </summary>
            Sequential = 0,
            /// <summary>
            /// 并行执行
            /// </summary>
            Parallel = 1
        }
    }
}
