// Stand-in of the host platform's SDK (no registry serves it): flow node ports.
namespace SDM.Flow.Models;

/// <summary>流程节点端口。</summary>
public sealed record FlowPort(string Name, Type Type, bool IsInput);
