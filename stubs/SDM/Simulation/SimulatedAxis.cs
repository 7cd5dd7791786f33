// Stand-in of the host platform's motion devices: simulated axes built from the machine file's
// Axes section, and the handle table that holds them.
using System.Diagnostics;
using SDM.Machine.Configuration;
using SDM.Motion.Abstractions;
using SDM.Motion.Models;

namespace SDM.Simulation;

/// <summary>Axes 区段中的一个轴。</summary>
public sealed class SimulatedAxisConfig
{
    public string Key { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public double PositionMm { get; set; }

    public bool ReportsTorque { get; set; } = true;

    public AxisParam Parameters { get; set; } = new();
}

/// <summary>
/// 模拟轴：点动按速度随真实时间积分直到停止；回零经过 HomeDuration 后停在偏移处；
/// 扭矩模式保持给定的原始扭矩直到停止。
/// </summary>
public sealed class SimulatedAxis(SimulatedAxisConfig config) : IMotionAxis
{
    public static readonly TimeSpan HomeDuration = TimeSpan.FromMilliseconds(200);

    private readonly object _gate = new();
    private double _positionMm = config.PositionMm;
    private double _jogVelocity;
    private long _jogStarted;
    private long _homeEnds;
    private double _homeOffsetMm;
    private int? _torqueRaw;

    public string Key => config.Key;

    public string Name => config.Name;

    public AxisParam Parameters => config.Parameters;

    public double PositionMm
    {
        get
        {
            lock (_gate)
            {
                Refresh();
                return _jogStarted == 0
                    ? _positionMm
                    : _positionMm + _jogVelocity * Stopwatch.GetElapsedTime(_jogStarted).TotalSeconds;
            }
        }
    }

    public bool IsIdle
    {
        get
        {
            lock (_gate)
            {
                Refresh();
                return _jogStarted == 0 && _homeEnds == 0 && _torqueRaw is null;
            }
        }
    }

    public void Refresh()
    {
        lock (_gate)
        {
            if (_homeEnds != 0 && Environment.TickCount64 >= _homeEnds)
            {
                _positionMm = _homeOffsetMm;
                _homeEnds = 0;
            }
        }
    }

    public int? GetTorque()
    {
        lock (_gate)
        {
            return config.ReportsTorque ? _torqueRaw ?? 0 : null;
        }
    }

    public Task StopAsync(CancellationToken ct)
    {
        MoveTo(PositionMm);
        return Task.CompletedTask;
    }

    public Task ImmediateStopAsync(CancellationToken ct) => StopAsync(ct);

    public Task<bool> JogAsync(double velocity, double acceleration, double deceleration, CancellationToken ct)
    {
        lock (_gate)
        {
            MoveTo(PositionMm);
            _jogVelocity = velocity;
            _jogStarted = Stopwatch.GetTimestamp();
        }

        return Task.FromResult(true);
    }

    public Task<bool> StartHomeAsync(MotionAxisHomeOptions options, CancellationToken ct)
    {
        lock (_gate)
        {
            MoveTo(PositionMm);
            _homeOffsetMm = options.OffsetMm;
            _homeEnds = Environment.TickCount64 + (long)HomeDuration.TotalMilliseconds;
        }

        return Task.FromResult(true);
    }

    public async Task<bool> HomeAsync(MotionAxisHomeOptions options, CancellationToken ct)
    {
        await StartHomeAsync(options, ct);
        while (!IsIdle)
        {
            await Task.Delay(10, ct);
        }

        return true;
    }

    public Task<bool> StartTorqueControlAsync(int torqueRaw, CancellationToken ct)
    {
        lock (_gate)
        {
            MoveTo(PositionMm);
            _torqueRaw = torqueRaw;
        }

        return Task.FromResult(true);
    }

    /// <summary>结束当前动作并停在给定位置。</summary>
    public void MoveTo(double positionMm)
    {
        lock (_gate)
        {
            _positionMm = positionMm;
            _jogStarted = 0;
            _homeEnds = 0;
            _torqueRaw = null;
        }
    }
}

/// <summary>硬件句柄表。</summary>
public sealed class HandleTable(IEnumerable<IMotionAxis> axes) : IHardwareHandleTable
{
    public IReadOnlyList<IMotionAxis> Axes { get; } = axes.ToArray();

    /// <summary>由机台定义的 Axes 区段建立模拟轴。</summary>
    public static HandleTable FromDefinition(MachineDefinition definition) =>
        new(definition.GetSection<List<SimulatedAxisConfig>>("Axes").Select(config => new SimulatedAxis(config)));

    public IMotionAxis GetAxis(string key) =>
        Axes.FirstOrDefault(axis => axis.Key == key) ?? throw new KeyNotFoundException("轴不存在: " + key);
}
