/*
 * Exercises the motion flow nodes end to end. Each test builds a node over either the simulated
 * Rig, whose axes move by the SimulatedAxis timing rules, or a table of FakeAxis objects that
 * record their commands and give a fixed answer. It then checks the ExecuteAsync result
 * (IsSuccess, Result, ErrorMessage, OutputKey), the axis positions and idle state, or the recorded
 * calls. Many tests reuse one node and change a single property between runs, so that each run
 * reaches the next mode or error message.
 */
using Plugin.FlowNodes.Motion.Nodes;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Values;

namespace Plugin.FlowNodes.Motion.Tests;

public class NodeTests
{
    /// <summary>
    /// Builds targets that name only an axis key; HomeNode and WaitMoveDoneNode both take this list
    /// type.
    /// </summary>
    private static List<WaitMoveDoneTargetParameter> Axes(params string[] keys) => keys.Select(key => new WaitMoveDoneTargetParameter { Axis = key }).ToList();

    /// <summary>
    /// Each output writes its value to a variable named v plus the axis key, which is why later
    /// asserts read Variables["vX"] and Variables["vY"].
    /// </summary>
    private static List<AxisOutputParameter> Outputs(params string[] keys) =>
        keys.Select(key => new AxisOutputParameter { Axis = key, ResultVariable = new ResourceValue("v" + key) }).ToList();

    [Fact]
    public async Task ArcMove_ends_both_axes_at_the_end_point_and_refuses_one_axis_twice()
    {
        var rig = new Rig();
        var node = new ArcMoveNode(rig.Log, rig.Hardware, rig.Coordinator)
        {
            AxisX = "X", AxisY = "Y", EndX = LiteralValue.OfDouble(30), EndY = new ResourceValue("endY")
        };
        // The variable holds the text "15", so Y ending at 15 also shows a string variable being
        // converted to a number.
        rig.Context.Variables["endY"] = "15";

        Assert.True((await node.ExecuteAsync(rig.Context)).IsSuccess);
        // SimulatedCoordinator.ArcMoveAsync sets both axes straight to the end point and ignores
        // the centre and speed, so the positions compare exactly.
        Assert.Equal((30, 15), (rig.Axis("X").PositionMm, rig.Axis("Y").PositionMm));

        // Using X for both roles gives the duplicate-axis error, and the message names the axis by
        // its configured name.
        node.AxisY = "X";
        Assert.Equal("圆弧插补轴不能重复: X轴", (await node.ExecuteAsync(rig.Context)).ErrorMessage);
    }

    [Fact]
    public async Task AxisStop_stops_every_listed_axis()
    {
        var rig = new Rig();
        // Both axes are jogging before the node runs, so IsIdle afterwards shows that each one was
        // stopped. In the simulation both stop calls end in MoveTo, which clears the jog.
        await rig.Axis("X").JogAsync(10, 0, 0, default);
        await rig.Axis("Z").JogAsync(-10, 0, 0, default);
        var node = new AxisStopNode(rig.Log, rig.Hardware)
        {
            Targets = [new() { Axis = "X" }, new() { Axis = "Z", StopMode = LiteralValue.OfString("Decelerate") }]
        };

        Assert.True((await node.ExecuteAsync(rig.Context)).IsSuccess);
        Assert.True(rig.Axis("X").IsIdle && rig.Axis("Z").IsIdle);
    }

    [Fact]
    public async Task AxisStop_takes_each_mode_from_a_literal_a_variable_a_label_or_the_node_default()
    {
        // There are four fake axes, one for each way a target can supply its mode, so each axis
        // records exactly one call.
        var (a, b, c, d) = (new FakeAxis("a"), new FakeAxis("b"), new FakeAxis("c"), new FakeAxis("d"));
        // The variable mode holds the integer 1, which the expected calls show maps to a
        // decelerating Stop.
        var context = new SDM.Simulation.FlowContext(new Dictionary<string, object?> { ["mode"] = 1 });
        var node = new AxisStopNode(null, Rig.Table(a, b, c, d))
        {
            StopMode = AxisStopNode.AxisStopMode.Decelerate,
            Targets =
            [
                new() { Axis = "a" },
                new() { Axis = "b", StopMode = new ResourceValue("mode") },
                new() { Axis = "c", StopMode = LiteralValue.OfString("立即停止") },
                new() { Axis = "d", StopMode = ParamValue.None }
            ]
        };

        Assert.True((await node.ExecuteAsync(context)).IsSuccess);
        // Target a sets no mode and still gets ImmediateStop, while d, with ParamValue.None, falls
        // back to the node's Decelerate. Target b reads 1 from the variable and c uses the label
        // text.
        Assert.Equal(["ImmediateStop", "Stop", "ImmediateStop", "Stop"], new[] { a, b, c, d }.Select(axis => axis.Calls.Single()));

        // Each replacement list checks one failure: a variable missing from the context, an
        // unknown literal, then an empty resource reference.
        node.Targets = [new() { Axis = "a", StopMode = new ResourceValue("missing") }];
        Assert.Equal("轴a停止模式变量未找到: missing", (await node.ExecuteAsync(context)).ErrorMessage);
        node.Targets = [new() { Axis = "a", StopMode = LiteralValue.OfString("fast") }];
        Assert.Equal("轴a停止模式无效: fast", (await node.ExecuteAsync(context)).ErrorMessage);
        node.Targets = [new() { Axis = "a", StopMode = ResourceValue.Empty }];
        Assert.Equal("轴a停止模式变量未设置", (await node.ExecuteAsync(context)).ErrorMessage);
    }

    [Fact]
    public async Task ContinuousMove_jogs_until_the_time_passes_then_stops_and_without_waiting_only_starts()
    {
        var rig = new Rig();
        var x = rig.Axis("X");
        // X starts at 12.5 mm, and jogging at 100 mm/s for 100 ms moves it about 10 mm, to roughly
        // 22.5.
        var node = new ContinuousMoveNode(rig.Log, rig.Hardware, rig.Endpoints)
        {
            Axis = "X",
            MotionParameters = { Velocity = LiteralValue.OfDouble(100) },
            WaitCondition = { TimeMs = LiteralValue.OfInt(100) }
        };

        Assert.True((await node.ExecuteAsync(rig.Context)).IsSuccess);
        Assert.True(x.IsIdle);
        // SimulatedAxis integrates velocity over wall time until it is stopped. The lower bound of
        // 22.4 allows a slightly short wait and the upper bound allows a slow machine.
        Assert.InRange(x.PositionMm, 12.5 + 9.9, 12.5 + 100);
        // The last progress report is 100 once the timed wait ends.
        Assert.Equal(100, rig.Progress[^1]);

        node.Direction = ContinuousMoveNode.ContinuousMoveDirection.Negative;
        // Without waiting, the node only starts the jog, so 50 ms later X is still moving and is
        // already below where it started.
        node.MotionParameters.WaitForCompletion = LiteralValue.OfBool(false);
        // start is read after the first run stopped X, so it is a fixed position.
        var start = x.PositionMm;
        Assert.True((await node.ExecuteAsync(rig.Context)).IsSuccess);
        await Task.Delay(50);
        Assert.False(x.IsIdle);
        Assert.True(x.PositionMm < start);

        // X is still jogging from the previous run. The DI wait throws on its endpoint lookup and
        // the exception message becomes the error. IsIdle then shows that the failed run left X
        // stopped.
        var broken = new ContinuousMoveNode(rig.Log, rig.Hardware, new BrokenEndpoints()) { Axis = "X", WaitCondition = { Mode = "DI", DiKey = "DI_Door" } };
        Assert.Equal("IO 通讯中断", (await broken.ExecuteAsync(rig.Context)).ErrorMessage);
        Assert.True(x.IsIdle);
    }

    /// <summary>
    /// Every endpoint lookup throws an IOException.
    /// </summary>
    private sealed class BrokenEndpoints : SDM.Equipment.Abstractions.IEndpointDirectory
    {
        public SDM.HardwarePackages.Contracts.Endpoints.IoEndpoint? Find(string key) => throw new IOException("IO 通讯中断");
    }

    [Fact]
    public async Task GetPosition_and_GetTorque_give_one_value_for_one_axis_and_a_dictionary_for_several()
    {
        var rig = new Rig();
        // Y has no configured start position, so it enters torque mode at 120 after MoveTo(0).
        await rig.Axis("Y").StartTorqueControlAsync(120, default);

        var position = new GetPositionNode(rig.Log, rig.Hardware) { Outputs = Outputs("X") };
        // One output gives a bare double; with several outputs, Result is a dictionary keyed by
        // axis name, not by key.
        Assert.Equal(12.5, (await position.ExecuteAsync(rig.Context)).Result);
        position.Outputs = Outputs("X", "Y");
        // Y reads 0 because torque mode does not move a simulated axis.
        Assert.Equal(new Dictionary<string, double> { ["X轴"] = 12.5, ["Y轴"] = 0 }, (await position.ExecuteAsync(rig.Context)).Result);
        Assert.Equal(12.5, rig.Context.Variables["vX"]);

        var torque = new GetTorqueNode(rig.Log, rig.Hardware) { Outputs = Outputs("Y") };
        Assert.Equal(120, (await torque.ExecuteAsync(rig.Context)).Result);
        torque.Outputs = Outputs("X", "Y");
        // X reports torque but has none set, so its torque reads 0; Y gives the 120 it holds.
        Assert.Equal(new Dictionary<string, int> { ["X轴"] = 0, ["Y轴"] = 120 }, (await torque.ExecuteAsync(rig.Context)).Result);
        Assert.Equal(120, rig.Context.Variables["vY"]);

        // Z is configured with ReportsTorque false, so GetTorque returns null and the node fails.
        torque.Outputs = Outputs("Z");
        Assert.Equal("Z轴当前驱动不支持扭矩获取或扭矩值不可用", (await torque.ExecuteAsync(rig.Context)).ErrorMessage);
    }

    [Fact]
    public async Task Home_takes_each_axis_to_its_offset_in_sequence_or_in_parallel_with_an_override()
    {
        var rig = new Rig();
        // The node is sequential by default, and each simulated home parks the axis at
        // options.OffsetMm after 200 ms.
        var node = new HomeNode(rig.Log, rig.Hardware) { Targets = Axes("X", "Y") };

        Assert.True((await node.ExecuteAsync(rig.Context)).IsSuccess);
        // Without an override the offset falls back per axis: X has no HomeOffsetMm and ends at 0,
        // while Y's offset is 1.
        Assert.Equal((0, 1), (rig.Axis("X").PositionMm, rig.Axis("Y").PositionMm));

        node.ExecutionMode = HomeNode.HomeExecutionMode.Parallel;
        // A node-level offset overrides the configured offsets of both axes.
        node.Parameters.Offset = LiteralValue.OfDouble(7);
        Assert.True((await node.ExecuteAsync(rig.Context)).IsSuccess);
        Assert.Equal((7, 7), (rig.Axis("X").PositionMm, rig.Axis("Y").PositionMm));
    }

    [Fact]
    public async Task Home_without_waiting_leaves_axes_busy_until_WaitMoveDone_sees_them_idle_or_times_out()
    {
        var rig = new Rig();
        // StartHomeAsync sets the end time 200 ms ahead, so X is still busy right after the node
        // returns.
        var home = new HomeNode(rig.Log, rig.Hardware) { Targets = Axes("X", "Z"), Parameters = { WaitForCompletion = LiteralValue.OfBool(false) } };
        // A timeout of 0 fails at the first check, while both axes are still homing.
        var wait = new WaitMoveDoneNode(rig.Log, rig.Hardware) { Targets = Axes("X", "Z"), TimeoutMs = LiteralValue.OfInt(0) };

        Assert.True((await home.ExecuteAsync(rig.Context)).IsSuccess);
        Assert.False(rig.Axis("X").IsIdle);
        // The message lists the unfinished axes by name, in target order.
        Assert.Equal("等待到位超时，未完成轴: [X轴,Z轴]", (await wait.ExecuteAsync(rig.Context)).ErrorMessage);

        wait.TimeoutMs = LiteralValue.OfInt(2000);
        // 2000 ms covers the 200 ms home, so the wait succeeds on output Done and X has reached
        // offset 0.
        var done = await wait.ExecuteAsync(rig.Context);
        Assert.Equal((true, "Done"), (done.IsSuccess, done.OutputKey));
        Assert.Equal(0, rig.Axis("X").PositionMm);
    }

    [Fact]
    public async Task Home_stops_at_the_first_failed_axis_in_sequence_and_names_every_failed_axis_in_parallel()
    {
        // Fakes b and c answer false to every command.
        var (a, b, c) = (new FakeAxis("a"), new FakeAxis("b", succeeds: false), new FakeAxis("c", succeeds: false));
        var node = new HomeNode(null, Rig.Table(a, b, c)) { Targets = Axes("a", "b", "c") };

        Assert.Equal("轴b回零失败", (await node.ExecuteAsync(new SDM.Simulation.FlowContext(progress: (_, _) => { }))).ErrorMessage);
        // Sequential mode stops at b, so c never receives a call.
        Assert.Empty(c.Calls);

        node.ExecutionMode = HomeNode.HomeExecutionMode.Parallel;
        // Parallel mode runs all three axes and names each one that failed.
        Assert.Equal("轴[b,c]回零失败", (await node.ExecuteAsync(new SDM.Simulation.FlowContext(progress: (_, _) => { }))).ErrorMessage);
        node.Parameters.WaitForCompletion = LiteralValue.OfBool(false);
        // Without waiting, the expected message names only b, as a start failure.
        Assert.Equal("轴b回零启动失败", (await node.ExecuteAsync(new SDM.Simulation.FlowContext(progress: (_, _) => { }))).ErrorMessage);
    }

    [Fact]
    public async Task Home_falls_back_to_the_axis_configuration_per_item_and_refuses_bad_overrides()
    {
        var axis = new FakeAxis("a");
        var node = new HomeNode(null, Rig.Table(axis)) { Targets = Axes("a") };
        // v holds 50 for the velocity override; the other values come from FakeAxis.Parameters.
        var context = new SDM.Simulation.FlowContext(new Dictionary<string, object?> { ["v"] = 50 }, (_, _) => { });

        node.Parameters.Velocity = new ResourceValue("v");
        node.Parameters.Mode = LiteralValue.OfDouble(2.0000000001);
        Assert.True((await node.ExecuteAsync(context)).IsSuccess);
        var options = axis.HomeOptions!;
        // Mode 2.0000000001 is accepted as 2 and velocity 50 comes from the variable. Acceleration
        // 100 and offset 3 come from the axis. Deceleration is not set on FakeAxis and still comes
        // out as 100.
        Assert.Equal((2, 50, 100, 100, 3), (options.Mode, options.VelocityMmPerSec, options.AccelerationMmPerSec2, options.DecelerationMmPerSec2, options.OffsetMm));

        // 2.5 is too far from a whole number.
        node.Parameters.Mode = LiteralValue.OfDouble(2.5);
        Assert.Equal("回零模式必须为整数: 2.5", (await node.ExecuteAsync(context)).ErrorMessage);
        // Mode is cleared so that the deceleration checks are reached.
        node.Parameters.Mode = ParamValue.None;
        node.Parameters.Deceleration = LiteralValue.OfString("abc");
        Assert.Equal("回零减速度无法转换为数值: abc", (await node.ExecuteAsync(context)).ErrorMessage);
        node.Parameters.Deceleration = LiteralValue.OfInt(-1);
        Assert.Equal("回零减速度必须大于0", (await node.ExecuteAsync(context)).ErrorMessage);
    }

    [Fact]
    public async Task SlotMove_moves_the_map_axis_to_the_indexed_slot_and_refuses_an_unset_index_or_unknown_map()
    {
        var rig = new Rig();
        // InitializeAsync loads the stored maps into the registry that the coordinator reads;
        // without it, Cassette is not found.
        await rig.Participant.InitializeAsync(default);
        rig.Context.Variables["slot"] = 1;
        // Cassette drives Z with slots at 10, 22.5 and 35, so index 1 targets 22.5. Result is the
        // position the coordinator reports.
        var node = new SlotMoveNode(rig.Log, rig.Coordinator) { SlotMap = new ResourceValue("Cassette"), Index = new ResourceValue("slot") };

        var result = await node.ExecuteAsync(rig.Context);
        Assert.Equal((true, 22.5), (result.IsSuccess, result.Result));
        Assert.Equal(22.5, rig.Axis("Z").PositionMm);

        node.Index = ParamValue.None;
        Assert.Equal("槽位索引未设置", (await node.ExecuteAsync(rig.Context)).ErrorMessage);
        // Index is set again so the next run passes the index check and reaches the map lookup.
        // The message matches the one SimulatedCoordinator returns for an unknown map.
        node.Index = LiteralValue.OfInt(0);
        node.SlotMap = new ResourceValue("Nope");
        Assert.Equal("槽位图不存在: Nope", (await node.ExecuteAsync(rig.Context)).ErrorMessage);
    }

    [Fact]
    public async Task TorqueControl_holds_the_torque_until_the_condition_then_stops_and_refuses_outside_soft_limits()
    {
        var rig = new Rig();
        var x = rig.Axis("X");
        // The wait ends when the variable done equals true, and X's soft limits are -5 to 300.
        var node = new TorqueControlNode(rig.Log, rig.Hardware, rig.Endpoints)
        {
            Axis = "X",
            TorqueRaw = LiteralValue.OfInt(80),
            WaitCondition = { Mode = "Variable", Left = new ResourceValue("done"), Right = LiteralValue.OfBool(true) }
        };
        rig.Context.Variables["done"] = false;
        // run is not awaited, so the torque is read while the node is still waiting with done
        // false.
        var run = node.ExecuteAsync(rig.Context);
        var held = x.GetTorque();
        rig.Context.Variables["done"] = true;
        // Setting done to true releases the wait, and the node then stops X.
        var result = await run;

        // Result is the applied torque, 80.
        Assert.Equal((true, 80, 80), (result.IsSuccess, result.Result, held));
        Assert.True(x.IsIdle);

        // 301 lies past the positive limit of 300, so the node refuses. MoveTo has already left X
        // idle, so IsIdle confirms that no torque mode was started.
        x.MoveTo(301);
        Assert.Equal("X轴当前位置超出软限位范围", (await node.ExecuteAsync(rig.Context)).ErrorMessage);
        Assert.True(x.IsIdle);
    }

    [Fact]
    public async Task TorqueControl_stops_the_axis_when_it_leaves_its_soft_limits_while_waiting()
    {
        var axis = new FakeAxis("a");
        // FakeAxis soft limits are -10 to 10, and the 5000 ms wait means only the position check
        // can end this run early.
        var node = new TorqueControlNode(null, Rig.Table(axis)) { Axis = "a", WaitCondition = { TimeMs = LiteralValue.OfInt(5000) } };
        var run = node.ExecuteAsync(new SDM.Simulation.FlowContext(progress: (_, _) => { }));
        await Task.Delay(50);
        // Moving the fake to 11 puts it outside its limits while the node waits.
        axis.PositionMm = 11;

        Assert.Equal("扭矩控制触发位置保护，已停止当前轴", (await run).ErrorMessage);
        // The axis was stopped with Stop, not ImmediateStop.
        Assert.Equal(["Torque", "Stop"], axis.Calls);
    }

    [Theory]
    [InlineData(TorqueStopNode.TorqueStopMode.Immediate, "ImmediateStop")]
    [InlineData(TorqueStopNode.TorqueStopMode.Decelerate, "Stop")]
    public async Task TorqueStop_ends_torque_mode_with_the_chosen_stop(TorqueStopNode.TorqueStopMode mode, string call)
    {
        var rig = new Rig();
        // Y holds torque 50 before the stop.
        await rig.Axis("Y").StartTorqueControlAsync(50, default);
        Assert.True((await new TorqueStopNode(rig.Log, rig.Hardware) { Axis = "Y", StopMode = mode }.ExecuteAsync(rig.Context)).IsSuccess);
        // After either stop, Y is idle, and because it reports torque it reads 0 again.
        Assert.Equal((true, 0), (rig.Axis("Y").IsIdle, rig.Axis("Y").GetTorque()));

        var fake = new FakeAxis("a");
        // The fake shows which stop call each mode issues.
        await new TorqueStopNode(null, Rig.Table(fake)) { Axis = "a", StopMode = mode }.ExecuteAsync(rig.Context);
        Assert.Equal([call], fake.Calls);
    }

    [Fact]
    public async Task Nodes_refuse_an_unset_or_unknown_axis_duplicates_and_empty_lists()
    {
        var rig = new Rig();
        // Each case is a wrongly set up node paired with the exact error it must return. Q is not
        // in the table, and a null hardware table is reported as motion control not ready. A blank
        // Y axis counts as unset, and the GetTorque message counts items from 1, so Q is item 2.
        var cases = new (FlowNodeBase Node, string Error)[]
        {
            (new TorqueStopNode(null, rig.Hardware), "轴未设置"),
            (new TorqueStopNode(null, rig.Hardware) { Axis = "Q" }, "轴未绑定到实际轴（Q），命令未下发。"),
            (new ContinuousMoveNode(null, null) { Axis = "X" }, "轴未运动：运动控制未就绪，命令未下发到驱动器。"),
            (new ArcMoveNode(null, rig.Hardware, rig.Coordinator) { AxisX = "X", AxisY = " " }, "Y轴未设置"),
            (new HomeNode(null, rig.Hardware), "请选择回零轴"),
            (new HomeNode(null, rig.Hardware) { Targets = Axes("X", "Y", "X") }, "回零轴列表包含重复轴: X轴"),
            (new WaitMoveDoneNode(null, rig.Hardware), "等待轴列表不能为空"),
            (new WaitMoveDoneNode(null, rig.Hardware) { Targets = Axes("Y", "Y") }, "等待轴列表包含重复轴: Y轴"),
            (new WaitMoveDoneNode(null, rig.Hardware) { Targets = Axes("Y"), TimeoutMs = LiteralValue.OfInt(-1) }, "超时不能小于0"),
            (new AxisStopNode(null, rig.Hardware), "请选择停止轴"),
            (new AxisStopNode(null, rig.Hardware) { Targets = [new() { Axis = "Z" }, new() { Axis = "Z" }] }, "停止轴列表包含重复轴: Z轴"),
            (new GetPositionNode(null, rig.Hardware), "获取位置输出列表不能为空"),
            (new GetTorqueNode(null, rig.Hardware) { Outputs = Outputs("X", "Q") }, "第2个扭矩获取轴未绑定到实际轴（Q），命令未下发。"),
            (new SlotMoveNode(null, rig.Coordinator), "未指定槽位图"),
        };

        // Every case runs against the same rig context.
        foreach (var (node, error) in cases)
            Assert.Equal(error, (await node.ExecuteAsync(rig.Context)).ErrorMessage);
    }
}
