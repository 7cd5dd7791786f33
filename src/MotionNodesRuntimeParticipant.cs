/*
 * Registers the motion flow nodes as a runtime participant whose fixed descriptor names three
 * platform plugins as dependencies. Named slot maps load once during initialization. Start,
 * application-ready and stop finish at once without work.
 */
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK;

namespace Plugin.FlowNodes.Motion;

internal sealed class MotionNodesRuntimeParticipant : ISdmRuntimeParticipant
{
    /// <summary>
    /// 槽位图存储。
    /// </summary>
    private readonly ISlotMapStore _slotMapStore;

    /// <summary>
    /// 日志服务。
    /// </summary>
    private readonly ILogService _logger;

    /// <summary>
    /// 构造运动流程节点参与者。
    /// </summary>
    public MotionNodesRuntimeParticipant(ISlotMapStore slotMapStore, ILogService logger)
    {
        _slotMapStore = slotMapStore;
        _logger = logger;

        // The descriptor is built once here and never replaced, so the dependency list cannot
        // change after construction.
        Descriptor = new RuntimeParticipantDescriptor(
            "Plugin.FlowNodes.Motion",
            "运动流程节点",
            RuntimeCriticality.Normal,
            [
                "Plugin.Platform.Flow",
                "Plugin.Platform.Motion",
                "Plugin.Platform.Point"
            ]);
    }

    /// <inheritdoc />
    public RuntimeParticipantDescriptor Descriptor { get; }

    /// <inheritdoc />
    public Task InitializeAsync(CancellationToken ct)
    {
        // 初始化阶段显式检查取消请求。
        ct.ThrowIfCancellationRequested();

        // 启动阶段加载所有命名层位图。
        _slotMapStore.Load();
        // Logged only after Load returns; an already-canceled token throws first and skips both
        // loading and logging.
        _logger.Info("运动流程节点初始化完成，命名层位图已加载");
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;

    /// <inheritdoc />
    public Task OnApplicationReadyAsync(CancellationToken ct) => Task.CompletedTask;

    /// <inheritdoc />
    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
