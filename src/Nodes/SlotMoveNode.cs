/*
 * Flow node that moves an axis to one slot of a named slot map. ExecuteAsync checks that a motion
 * coordinator was injected and that a slot map is chosen, and it turns the index parameter into an
 * int with ResolveIndex. It then passes the map path, the index, the optional axis override and
 * the wait flag to the coordinator's MoveToSlotAsync, which does the move. Errors and cancellation
 * come back as Failure results and are not thrown, and on success the actual position goes out on
 * the "Out" port.
 */
using System.Globalization;
using Plugin.FlowNodes.Motion.Support;
using SDM.Core.Abstractions;
using SDM.Equipment.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.HardwarePackages.Contracts.Endpoints;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Variable.Models;

namespace Plugin.FlowNodes.Motion.Nodes;

/// <summary>
/// 设计器节点：槽位运动（拖节点到画布的那个类）。沿槽位图把轴移动到指定槽位位置。
/// 参数：「槽位图」、「槽位索引」（支持常量 / 变量引用 / 上游输出）、「轴」（可选，覆盖槽位图绑定的轴）、「等待完成」。
/// </summary>
[FlowNode("SlotMove", FlowNodeGroup.Action, "槽位运动", Icon = "CarrierSlot", IconAsset = "NodeAction.png")]
[Transient]
public class SlotMoveNode : FlowNodeBase
{
    /// <summary>
    /// Optional dependency. When it is null the node still builds, but every execution fails with
    /// the not-ready message.
    /// </summary>
    private readonly IMotionAxisCoordinator? _motionCoordinator;

    [Param(
        Label = "槽位图",
        Kind = ParamKind.Resource,
        Resource = "SlotMap",
        Group = "目标",
        Order = 0,
        Required = true,
        Description = "从已注册的命名槽位图里选；几何、速度、绑定轴都在图里配置")]
    public ResourceValue SlotMap { get; set; } = ResourceValue.Empty;

    [Param(
        Label = "槽位索引",
        Kind = ParamKind.Range,
        TargetType = typeof(int),
        Group = "目标",
        Order = 1,
        Required = true,
        Description = "支持常量 / 变量引用 / 节点输出；如对位到当前层可接 CassetteCurrentLayer")]
    public ParamValue Index { get; set; } = ParamValue.None;

    [Param(
        Label = "轴(可选·覆盖)",
        Kind = ParamKind.Text,
        OptionsProvider = "Axis",
        Group = "目标",
        Order = 2,
        Description = "留空则用槽位图绑定的轴；选了则覆盖图里的轴")]
    public string Axis { get; set; } = string.Empty;

    [Param(Label = "等待完成", Group = "模式", Order = 3, Description = "是否等待到位；关闭时仅启动运动命令")]
    public bool WaitForCompletion { get; set; } = true;

    public SlotMoveNode(ILogService? logger = null, IMotionAxisCoordinator? motionCoordinator = null) : base(logger)
    {
        Name = "槽位运动";
        _motionCoordinator = motionCoordinator;
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        // The coordinator check comes first, so no parameters are resolved when motion control is
        // missing.
        if (_motionCoordinator == null) return Failure(HardwareAxisBinding.MotionControlNotReady);
        if (SlotMap == null || SlotMap.IsEmpty) return Failure("未指定槽位图");

        // Index errors come back before the try block, so they never reach the exception handlers
        // below.
        var (index, indexError) = ResolveIndex(context);
        if (indexError != null) return Failure(indexError);

        try
        {
            // Axis is passed as entered, including an empty string. Coordinator progress
            // percentages are forwarded to the flow context through the callback.
            var (success, actualPosition, error) = await _motionCoordinator.MoveToSlotAsync(
                SlotMap.Path, index, Axis, WaitForCompletion, percent => context.ReportProgress(percent), ct)
                .ConfigureAwait(false);
            if (!success) return Failure(error ?? "槽位运动失败。");
            // When the node does not wait, it sets progress to 100 itself with a "started" status,
            // even though the axis may still be moving.
            if (!WaitForCompletion) context.ReportProgress(100, statusMessage: "槽位运动已启动");
            // actualPosition is whatever the coordinator returned, and it is emitted on the "Out"
            // port.
            return Success(actualPosition, "Out");
        }
        catch (OperationCanceledException)
        {
            // Cancellation becomes a normal failure result, so the flow sees a failed node, not a
            // thrown exception.
            return Failure("槽位运动被取消");
        }
        catch (Exception ex)
        {
            // Only the exception message is logged and returned; the stack trace is not kept.
            Logger?.Error($"槽位运动异常: {ex.Message}");
            return Failure(ex.Message);
        }
    }

    /// <summary>
    /// On any error the returned index is 0 and has no meaning, so callers must check Error first.
    /// A null or empty parameter and a null resolved value both give the same "not set" message.
    /// </summary>
    private (int Index, string? Error) ResolveIndex(IFlowContext context)
    {
        if (Index == null || Index.IsEmpty) return (0, "槽位索引未设置");
        var resolved = Index.Resolve(context, VarType.Int);
        if (resolved == null) return (0, "槽位索引未设置");

        try
        {
            // Invariant culture keeps string parsing independent of the machine's locale. If the
            // resolved value is a double, Convert.ToInt32 rounds to the nearest even integer (2.5
            // becomes 2, 2.6 becomes 3). Only conversion is checked here, not the slot range.
            return (Convert.ToInt32(resolved, CultureInfo.InvariantCulture), null);
        }
        catch (Exception)
        {
            // Format, cast and overflow failures all map to one message that shows the resolved
            // value.
            return (0, $"槽位索引无法转换为整数: {resolved}");
        }
    }
}
