/*
 * Writes a small machine JSON to a temp file and wires the simulated platform pieces over it the
 * way a host would. These pieces are the machine file, the axis table, a coordinator over the
 * shared slot map registry, the IO endpoints, a flow context whose progress callback fills
 * Progress, the slot map store and the runtime participant. FakeAxis gives tests an axis with
 * fixed parameters that records its commands and returns a chosen success.
 */
using Plugin.FlowNodes.Motion;
using Plugin.FlowNodes.Motion.SlotMaps;
using SDM.Motion.Abstractions;
using SDM.Motion.Models;
using SDM.Simulation;

namespace Plugin.FlowNodes.Motion.Tests;

/// <summary>The stand-ins joined as the example host joins them, over a small machine file.</summary>
internal sealed class Rig
{
    /// <summary>
    /// These match the Ids of the Cassette and Tray maps in the JSON below, and tests compare point
    /// binding keys against them.
    /// </summary>
    public const string MapA = "6f1c2a52-3d4e-4b8a-9c1d-2e5f7a9b0c11";
    public const string MapB = "0b9d8c7e-1a2b-4c3d-8e9f-a0b1c2d3e4f5";

    /// <summary>
    /// X starts at 12.5 with soft limits of -5 to 300, Y homes to offset 1, Z reports no torque, A
    /// has a blank name and the last axis has an empty key. The tests depend on each of these
    /// values.
    /// </summary>
    private const string Machine = """
        {
          "Axes": [
            { "Key": "X", "Name": "X轴", "PositionMm": 12.5, "Parameters": { "HomeVelocityMmPerSec": 20, "AccelerationMmPerSec2": 500,
              "DecelerationMmPerSec2": 500, "EnableSoftLimit": true, "SoftLimitNegativeMm": -5, "SoftLimitPositiveMm": 300 } },
            { "Key": "Y", "Name": "Y轴", "Parameters": { "HomeVelocityMmPerSec": 20, "AccelerationMmPerSec2": 400, "HomeOffsetMm": 1 } },
            { "Key": "Z", "Name": "Z轴", "ReportsTorque": false, "Parameters": { "HomeVelocityMmPerSec": 10, "AccelerationMmPerSec2": 100 } },
            { "Key": "A", "Name": " " },
            { "Key": "", "Name": "无键轴" }
          ],
          "Io": [ { "Key": "DI_Door", "Kind": "DI", "Value": true }, { "Key": "DO_Vacuum", "Kind": "DO", "Value": false } ],
          "SlotMaps": {
            "SchemaVersion": 1,
            "Maps": [
              { "Id": "6f1c2a52-3d4e-4b8a-9c1d-2e5f7a9b0c11", "Name": "Cassette", "Axis": "Z", "Positions": [10, 22.5, 35] },
              { "Id": "0b9d8c7e-1a2b-4c3d-8e9f-a0b1c2d3e4f5", "Name": "Tray", "Axis": "Y", "Positions": [1, 2] }
            ],
            "PointBindings": {
              "6f1c2a52-3d4e-4b8a-9c1d-2e5f7a9b0c11": { "StartPointId": "11111111-1111-1111-1111-111111111111" },
              "0b9d8c7e-1a2b-4c3d-8e9f-a0b1c2d3e4f5": { "StartPointId": "22222222-2222-2222-2222-222222222222" }
            }
          }
        }
        """;

    public Rig()
    {
        // Each Rig writes its own temp file, so a test that saves slot maps leaves the files of
        // other tests alone.
        Path = System.IO.Path.GetTempFileName();
        File.WriteAllText(Path, Machine);
        MachineFile = new MachineDefinitionFile(Path);
        // One captured definition feeds both the axis table and the IO endpoints.
        var definition = MachineFile.Capture();
        Hardware = HandleTable.FromDefinition(definition);
        // Registry's initializer runs before this constructor body, so it already exists here. The
        // coordinator and the store share it, which is how maps loaded by the participant reach
        // slot moves.
        Coordinator = new SimulatedCoordinator(Hardware, Registry);
        Endpoints = new EndpointDirectory(definition);
        // Only the percent is recorded, and the lock keeps the list whole when reports come from
        // several tasks at once.
        Context = new FlowContext(null, (percent, message) => { lock (Progress) Progress.Add(percent); });
        // MachineFile serves as both the document and the active definition.
        Store = new SlotMapStore(MachineFile, MachineFile, Log, Registry);
        Participant = new MotionNodesRuntimeParticipant(Store, Log);
    }

    public string Path { get; }
    public MachineDefinitionFile MachineFile { get; }
    public HandleTable Hardware { get; }
    public SlotMapRegistry Registry { get; } = new();
    public SimulatedCoordinator Coordinator { get; }
    public EndpointDirectory Endpoints { get; }
    public FlowContext Context { get; }
    public List<double> Progress { get; } = [];
    public ConsoleLogService Log { get; } = new();
    public SlotMapStore Store { get; }
    public MotionNodesRuntimeParticipant Participant { get; }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown key, through HandleTable.GetAxis.
    /// </summary>
    public SimulatedAxis Axis(string key) => (SimulatedAxis)Hardware.GetAxis(key);

    /// <summary>
    /// Builds a table over the given axes, in these tests FakeAxis objects.
    /// </summary>
    public static HandleTable Table(params IMotionAxis[] axes) => new(axes);
}

/// <summary>An axis that records its commands and answers <c>succeeds</c>; its position is set by the test.</summary>
internal sealed class FakeAxis(string key, bool succeeds = true) : IMotionAxis
{
    /// <summary>
    /// Every command appends its name here, in call order.
    /// </summary>
    public List<string> Calls { get; } = [];
    /// <summary>
    /// Keeps the options of the last home call.
    /// </summary>
    public MotionAxisHomeOptions? HomeOptions { get; private set; }
    public string Key => key;
    public string Name => key;
    public double PositionMm { get; set; }
    /// <summary>
    /// Always true, so every fake reports itself done at once.
    /// </summary>
    public bool IsIdle => true;
    /// <summary>
    /// HomeOffsetMm 3 and acceleration 100 appear in the home fallback test, and the soft limits of
    /// -10 to 10 in the torque protection test.
    /// </summary>
    public AxisParam Parameters { get; } = new()
    {
        HomeVelocityMmPerSec = 10, AccelerationMmPerSec2 = 100, HomeOffsetMm = 3,
        EnableSoftLimit = true, SoftLimitNegativeMm = -10, SoftLimitPositiveMm = 10
    };

    public void Refresh() { }
    /// <summary>
    /// Always null, as for a drive that reports no torque.
    /// </summary>
    public int? GetTorque() => null;
    public Task StopAsync(CancellationToken ct) => Record("Stop");
    public Task ImmediateStopAsync(CancellationToken ct) => Record("ImmediateStop");
    public Task<bool> JogAsync(double velocity, double acceleration, double deceleration, CancellationToken ct) => Record("Jog");
    public Task<bool> StartHomeAsync(MotionAxisHomeOptions options, CancellationToken ct) => Record("StartHome", options);
    public Task<bool> HomeAsync(MotionAxisHomeOptions options, CancellationToken ct) => Record("Home", options);
    public Task<bool> StartTorqueControlAsync(int torqueRaw, CancellationToken ct) => Record("Torque");

    private Task<bool> Record(string call, MotionAxisHomeOptions? options = null)
    {
        // Locked because parallel nodes can record calls from several tasks at once.
        lock (Calls) Calls.Add(call);
        // A call without options keeps the previous HomeOptions.
        HomeOptions = options ?? HomeOptions;
        return Task.FromResult(succeeds);
    }
}
