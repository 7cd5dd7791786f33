// Stand-in of the host platform's SDK (no registry serves it): IO endpoints.
namespace SDM.HardwarePackages.Contracts.Endpoints;

/// <summary>IO 点位类型。</summary>
public enum IoEndpointKind
{
    DI,
    DO
}

/// <summary>IO 点位及其逻辑值（已含极性换算）。</summary>
public sealed record IoEndpoint(string Key, IoEndpointKind Kind, bool Value);
