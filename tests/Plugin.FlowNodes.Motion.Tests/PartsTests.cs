/*
 * Tests the plugin's supporting pieces one at a time: the axis option list, the runtime
 * participant and slot map store over Rig's machine file, the slot coordinate item, batched axis
 * moves, per-axis speed percentages and the progress tracker. Static helpers are called directly
 * with Rig's context and hardware, and FakeAxis supplies axes that fail.
 */
using System.ComponentModel;
using Plugin.FlowNodes.Motion.Base;
using Plugin.FlowNodes.Motion.Nodes;
using Plugin.FlowNodes.Motion.Services;
using Plugin.FlowNodes.Motion.SlotMaps;
using Plugin.FlowNodes.Motion.ViewModels;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Plugin.SDK;
using SDM.Simulation;

namespace Plugin.FlowNodes.Motion.Tests;

public class PartsTests
{
    [Fact]
    public void AxisOptionsProvider_skips_keyless_axes_and_sorts_by_shown_name()
    {
        // Rig has axes X, Y and Z, an axis A with a blank name, and one axis with an empty key.
        var options = new AxisOptionsProvider(new Rig().Hardware).Provide(new ParamOptionsQuery());

        // The keyless axis is dropped, A's blank name falls back to its key, and the options are
        // sorted by label.
        Assert.Equal(["A|A", "X|X轴", "Y|Y轴", "Z|Z轴"], options.Select(option => option.Value + "|" + option.Label));
        // A provider built without hardware yields no options.
        Assert.Empty(new AxisOptionsProvider().Provide(new ParamOptionsQuery()));
    }

    [Fact]
    public async Task The_runtime_participant_loads_the_stored_slot_maps_into_the_registry()
    {
        var rig = new Rig();
        // The registry stays empty until the participant initializes.
        Assert.Null(rig.Registry.Find("Cassette"));

        await rig.Participant.InitializeAsync(default);
        // The positions match the Cassette map stored in Rig's SlotMaps section.
        Assert.Equal([10, 22.5, 35], rig.Registry.Find("Cassette")!.Positions);
    }

    [Fact]
    public void SlotMapStore_saves_the_edited_catalog_drops_bindings_of_removed_maps_and_load_replaces_the_registry()
    {
        var rig = new Rig();
        // Saving a catalog that did not come from BeginEdit throws.
        Assert.Throws<InvalidOperationException>(() => rig.Store.Save(new SlotMapCatalog()));

        var catalog = rig.Store.BeginEdit();
        // Removing Cassette leaves Tray, whose positions 1 and 2 gain a 3.
        catalog.Maps.RemoveAll(map => map.Name == "Cassette");
        catalog.Maps[0].Positions.Add(3);
        rig.Store.Save(catalog);

        // A new MachineDefinitionFile reads the saved file, because the rig's instance keeps
        // capturing the JSON it read at construction.
        var saved = new MachineDefinitionFile(rig.Path).Capture().GetSection<SlotMapCatalogDocument>("SlotMaps");
        // Only MapB, Tray's Id, keeps its point binding, both in the file and in the store.
        Assert.Equal([Guid.Parse(Rig.MapB)], saved.PointBindings.Keys);
        Assert.Equal([Guid.Parse(Rig.MapB)], rig.Store.PointBindings.Keys);
        Assert.Equal([1, 2, 3], saved.Maps.Single().Positions);

        // The registry is seeded with a map that Load must discard.
        rig.Registry.ReplaceAll([new SlotMapDef { Name = "Old" }]);
        // Load reports two maps, the count before the edit, and replaces the registry contents.
        Assert.Equal(2, rig.Store.Load().Maps.Count);
        Assert.Null(rig.Registry.Find("Old"));
        Assert.NotNull(rig.Registry.Find("Tray"));
    }

    [Fact]
    public void SlotCoordinateItem_notifies_and_calls_back_on_a_change_only()
    {
        var calls = new List<string>();
        // The callback receives the item itself.
        var item = new SlotCoordinateItem(0, 1.5, changed => calls.Add("changed " + changed.Position));
        ((INotifyPropertyChanged)item).PropertyChanged += (_, args) => calls.Add(args.PropertyName!);

        // Setting the current value 1.5 raises nothing; changing it to 2 raises PropertyChanged
        // and then calls the callback.
        item.Position = 1.5;
        item.Position = 2;
        Assert.Equal(["Position", "changed 2"], calls);
    }

    [Fact]
    public async Task AxisMoveBatch_resolves_all_targets_or_none_and_reports_the_failed_axes()
    {
        var rig = new Rig();
        // t holds text, so resolving Y shows a string variable being converted to 12.5.
        rig.Context.Variables["t"] = "12.5";
        AxisMoveTargetParameter Target(string axis, ParamValue target) => new() { Axis = axis, Target = target };

        // The last two arguments shape the wording of the errors, as the expected texts below
        // show.
        var (targets, error) = AxisMoveBatch.ResolveTargets([Target("X", LiteralValue.OfInt(3)), Target("Y", new ResourceValue("t"))], rig.Context, rig.Hardware, "移动", "目标");
        Assert.Null(error);
        Assert.Equal([3, 12.5], targets.Select(target => target.Value));
        Assert.Equal("移动轴目标列表不能为空", AxisMoveBatch.ResolveTargets([], rig.Context, rig.Hardware, "移动", "目标").Error);
        // The error names the axis by its configured name and gives the missing variable.
        Assert.Equal("Y轴目标未找到: u", AxisMoveBatch.ResolveTargets([Target("X", LiteralValue.OfInt(1)), Target("Y", new ResourceValue("u"))], rig.Context, rig.Hardware, "移动", "目标").Error);
        Assert.Equal("X轴目标无法转换为数值: x", AxisMoveBatch.ResolveTargets([Target("X", LiteralValue.OfString("x"))], rig.Context, rig.Hardware, "移动", "目标").Error);
        Assert.Equal("移动轴列表包含重复轴: X轴", AxisMoveBatch.ResolveTargets([Target("X", LiteralValue.OfInt(1)), Target("X", LiteralValue.OfInt(2))], rig.Context, rig.Hardware, "移动", "目标").Error);

        var (a, b, c) = (new FakeAxis("a"), new FakeAxis("b", succeeds: false), new FakeAxis("c", succeeds: false));
        // a succeeds, while b and c fail.
        AxisMoveBatch.AxisMoveTarget[] moves = [new(a, 1), new(b, 2), new(c, 3)];
        var started = new List<(string, bool)>();
        // Move records which axis started and the wait flag it received, then returns the fake's
        // answer.
        Task<bool> Move(AxisMoveBatch.AxisMoveTarget target, bool wait, CancellationToken ct)
        {
            started.Add((target.Axis.Key, wait));
            return target.Axis.JogAsync(target.Value, 0, 0, ct);
        }

        // A sequential run stops at b and passes wait true to each move, so c is never started.
        Assert.Equal("轴b移动失败", await AxisMoveBatch.ExecuteAsync(rig.Context, moves, AxisMoveExecutionMode.Sequential, false, "移动", Move, default));
        Assert.Equal([("a", true), ("b", true)], started);
        started.Clear();
        // A parallel run starts all three axes with wait false and names both failures.
        Assert.Equal("轴[b,c]移动失败", await AxisMoveBatch.ExecuteAsync(rig.Context, moves, AxisMoveExecutionMode.Parallel, false, "移动", Move, default));
        Assert.Equal([("a", false), ("b", false), ("c", false)], started);
    }

    [Fact]
    public void SpeedOverrideNodeSupport_takes_whole_percents_from_1_to_100_per_distinct_axis()
    {
        var rig = new Rig();
        SpeedOverrideTargetParameter Speed(string axis, ParamValue percent) => new() { Axis = axis, SpeedPercent = percent };

        // 50.0000000001 is taken as the whole percent 50, and Y at 100 is the top of the valid
        // range.
        var (targets, error) = SpeedOverrideNodeSupport.ResolvePerAxisSpeeds(rig.Context, [Speed("X", LiteralValue.OfDouble(50.0000000001)), Speed("Y", LiteralValue.OfInt(100))], "调速", rig.Hardware);
        Assert.Null(error);
        Assert.Equal([50, 100], targets.Select(target => target.SpeedPercent));
        Assert.Equal("速度百分比必须为整数: 49.5", SpeedOverrideNodeSupport.ResolvePerAxisSpeeds(rig.Context, [Speed("X", LiteralValue.OfDouble(49.5))], "调速", rig.Hardware).Error);
        Assert.Equal("速度百分比超出范围: 0%，有效范围为 1-100%", SpeedOverrideNodeSupport.ResolvePerAxisSpeeds(rig.Context, [Speed("X", LiteralValue.OfInt(0))], "调速", rig.Hardware).Error);
        Assert.Equal("速度百分比无法转换为整数: fast", SpeedOverrideNodeSupport.ResolvePerAxisSpeeds(rig.Context, [Speed("X", LiteralValue.OfString("fast"))], "调速", rig.Hardware).Error);
        Assert.Equal("调速轴列表包含重复轴: Y轴", SpeedOverrideNodeSupport.ResolvePerAxisSpeeds(rig.Context, [Speed("Y", LiteralValue.OfInt(5)), Speed("Y", LiteralValue.OfInt(6))], "调速", rig.Hardware).Error);
        // Q is unknown, and the message counts items from 1.
        Assert.Equal("第1个调速轴未绑定到实际轴（Q），命令未下发。", SpeedOverrideNodeSupport.ResolvePerAxisSpeeds(rig.Context, [Speed("Q", LiteralValue.OfInt(5))], "调速", rig.Hardware).Error);
    }

    [Fact]
    public async Task TrackAsync_reports_the_share_of_the_way_clamped_below_100_until_the_move_ends()
    {
        var rig = new Rig();
        // The move runs from 10 to 20: 15 is halfway, 25 is past the target and -3 is behind the
        // start.
        var positions = new Queue<double>([15, 25, -3]);
        var move = new TaskCompletionSource();
        // Next completes the move when it hands out the last queued position, so the tracker stops
        // sampling after that value.
        double Next()
        {
            var position = positions.Dequeue();
            if (positions.Count == 0)
                move.SetResult();
            return position;
        }

        await MotionProgressReporter.TrackAsync(rig.Context, move.Task, default, Next, 10, 20);
        // The leading 0 comes before any read. 15 gives (15-10)/(20-10) = 50%, 25 gives 150% held
        // at 99, and -3 is held at 0. 100 is sent only when the move ends.
        Assert.Equal([0, 50, 99, 0, 100], rig.Progress);

        rig.Progress.Clear();
        positions.Enqueue(5);
        move = new TaskCompletionSource();
        // A zero-length move from 5 to 5 reports 99 for its single sample, then 100 at the end.
        await MotionProgressReporter.TrackAsync(rig.Context, move.Task, default, Next, 5, 5);
        Assert.Equal([0, 99, 100], rig.Progress);
    }
}
