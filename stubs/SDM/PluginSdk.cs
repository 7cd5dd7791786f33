// Stand-in of the host platform's SDK (no registry serves it): runtime participants and slot maps.
namespace SDM.Plugin.SDK;

/// <summary>插件运行时参与者，由宿主依次初始化、启动、就绪与停止。</summary>
public interface ISdmRuntimeParticipant
{
    RuntimeParticipantDescriptor Descriptor { get; }

    Task InitializeAsync(CancellationToken ct);

    Task StartAsync(CancellationToken ct);

    Task OnApplicationReadyAsync(CancellationToken ct);

    Task StopAsync(CancellationToken ct);
}

/// <summary>参与者描述。</summary>
public sealed record RuntimeParticipantDescriptor(string Id, string DisplayName, RuntimeCriticality Criticality, IReadOnlyList<string> DependsOn);

/// <summary>参与者重要性。</summary>
public enum RuntimeCriticality
{
    Normal
}

/// <summary>层位图存储。</summary>
public interface ISlotMapStore
{
    string CatalogCfgPath { get; }

    SlotMapCatalog Load();

    void Save(SlotMapCatalog catalog);
}

/// <summary>运行时层位图注册表。</summary>
public interface ISlotMapRegistry
{
    void ReplaceAll(IEnumerable<SlotMapDef> maps);
}

/// <summary>层位图目录。</summary>
public sealed class SlotMapCatalog
{
    public int SchemaVersion { get; set; }

    public List<SlotMapDef> Maps { get; set; } = [];
}

/// <summary>命名层位图：一个轴上每个槽位的坐标，序号 0 为第一个。</summary>
public sealed class SlotMapDef
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Axis { get; set; } = string.Empty;

    public List<double> Positions { get; set; } = [];
}
