// Stand-in of the host platform's motion coordinator: arc and slot moves over the simulated axes.
using SDM.Motion.Abstractions;

namespace SDM.Simulation;

/// <summary>模拟插补与槽位运动：运动结束时轴停在目标处。</summary>
public sealed class SimulatedCoordinator(IHardwareHandleTable hardwareHandles, SlotMapRegistry slotMaps) : IMotionAxisCoordinator
{
    public Task<bool> ArcMoveAsync(IMotionAxis x, IMotionAxis y, double endX, double endY, double centerX, double centerY,
        bool clockwise, double velocity, double acceleration, double deceleration, bool wait, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ((SimulatedAxis)x).MoveTo(endX);
        ((SimulatedAxis)y).MoveTo(endY);
        return Task.FromResult(true);
    }

    public Task<(bool Success, double ActualPosition, string? Error)> MoveToSlotAsync(string slotMapPath, int index,
        string axisOverride, bool wait, Action<double> progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var map = slotMaps.Find(slotMapPath);
        if (map is null)
            return Failed("槽位图不存在: " + slotMapPath);
        if (index < 0 || index >= map.Positions.Count)
            return Failed($"槽位索引超出范围: {index}（共{map.Positions.Count}个槽位）");

        var key = string.IsNullOrWhiteSpace(axisOverride) ? map.Axis : axisOverride.Trim();
        if (hardwareHandles.Axes.FirstOrDefault(axis => axis.Key == key) is not SimulatedAxis axis)
            return Failed("槽位运动轴不存在: " + key);

        axis.MoveTo(map.Positions[index]);
        if (wait)
            progress(100);
        return Task.FromResult<(bool, double, string?)>((true, axis.PositionMm, null));
    }

    private static Task<(bool Success, double ActualPosition, string? Error)> Failed(string error) =>
        Task.FromResult<(bool, double, string?)>((false, 0, error));
}
