// Stand-in of the host platform's SDK (no registry serves it): axis handles, the handle table and
// the multi-axis coordinator.
using SDM.Motion.Models;

namespace SDM.Motion.Abstractions;

/// <summary>硬件句柄。</summary>
public interface IHardwareHandle
{
    string Key { get; }

    string Name { get; }
}

/// <summary>运动轴。</summary>
public interface IMotionAxis : IHardwareHandle
{
    double PositionMm { get; }

    bool IsIdle { get; }

    AxisParam Parameters { get; }

    void Refresh();

    int? GetTorque();

    Task StopAsync(CancellationToken ct);

    Task ImmediateStopAsync(CancellationToken ct);

    Task<bool> JogAsync(double velocity, double acceleration, double deceleration, CancellationToken ct);

    Task<bool> StartHomeAsync(MotionAxisHomeOptions options, CancellationToken ct);

    Task<bool> HomeAsync(MotionAxisHomeOptions options, CancellationToken ct);

    Task<bool> StartTorqueControlAsync(int torqueRaw, CancellationToken ct);
}

/// <summary>硬件句柄表；未知 Key 抛出 KeyNotFoundException。</summary>
public interface IHardwareHandleTable
{
    IReadOnlyList<IMotionAxis> Axes { get; }

    IMotionAxis GetAxis(string key);
}

/// <summary>多轴插补与槽位运动。</summary>
public interface IMotionAxisCoordinator
{
    Task<bool> ArcMoveAsync(IMotionAxis x, IMotionAxis y, double endX, double endY, double centerX, double centerY,
        bool clockwise, double velocity, double acceleration, double deceleration, bool wait, CancellationToken ct);

    Task<(bool Success, double ActualPosition, string? Error)> MoveToSlotAsync(string slotMapPath, int index,
        string axisOverride, bool wait, Action<double> progress, CancellationToken ct);
}
