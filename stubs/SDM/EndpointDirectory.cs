// Stand-in of the host platform's SDK (no registry serves it): the IO endpoint directory.
using SDM.HardwarePackages.Contracts.Endpoints;

namespace SDM.Equipment.Abstractions;

/// <summary>按 Key 读取 IO 点位；未知 Key 返回 null。</summary>
public interface IEndpointDirectory
{
    IoEndpoint? Find(string key);
}
