// Stand-in of the host platform's SDK (no registry serves it): homing options and axis parameters.
namespace SDM.Motion.Models;

/// <summary>回零参数。</summary>
public sealed class MotionAxisHomeOptions
{
    public int Mode { get; set; }

    public int Direction { get; set; }

    public double VelocityMmPerSec { get; set; }

    public double AccelerationMmPerSec2 { get; set; }

    public double DecelerationMmPerSec2 { get; set; }

    public double OffsetMm { get; set; }
}

/// <summary>轴配置参数。</summary>
public sealed class AxisParam
{
    public int HomeMode { get; set; }

    public int HomeDirection { get; set; }

    public double HomeVelocityMmPerSec { get; set; }

    public double HomeAccelerationMmPerSec2 { get; set; }

    public double AccelerationMmPerSec2 { get; set; }

    public double DecelerationMmPerSec2 { get; set; }

    public double HomeOffsetMm { get; set; }

    public bool EnableSoftLimit { get; set; }

    public double SoftLimitNegativeMm { get; set; }

    public double SoftLimitPositiveMm { get; set; }
}
