/*
 * Tests for the motion plugin's resolver and wait executor. MotionTargetBindingResolver turns
 * parameter values into numbers, booleans, motion parameters or a wait condition, using a
 * FlowContext's variables. It returns either a value with a null error or an error message. A
 * resolved condition is then passed to MotionWaitConditionExecutor.WaitAsync. These tests drive it
 * with a variable change, a protection callback, I/O endpoints or cancellation.
 */
using Plugin.FlowNodes.Motion.Nodes;
using Plugin.FlowNodes.Motion.Support;
using SDM.Flow.Abstractions.Values;
using SDM.Simulation;

namespace Plugin.FlowNodes.Motion.Tests;

public class SupportTests
{
    /// <summary>
    /// Shared context holding strings only: "n" parses as a number and "word" does not. The test
    /// that writes a variable builds its own context, so this one stays unchanged.
    /// </summary>
    private static readonly FlowContext Context = new(new Dictionary<string, object?> { ["n"] = "4", ["word"] = "abc" }, (_, _) => { });

    [Fact]
    public void Values_fall_back_when_empty_and_name_a_missing_variable_a_non_number_or_a_fraction()
    {
        // With no value given, the supplied default 7 comes back with no error.
        Assert.Equal((7, null), MotionTargetBindingResolver.ResolveDoubleValue(Context, ParamValue.None, 7, "速度"));
        // The string "4" stored in variable n is parsed to the integer 4.
        Assert.Equal((4, null), MotionTargetBindingResolver.ResolveIntValue(Context, new ResourceValue("n"), 0, "超时"));
        // 3.0000000001 is accepted as the integer 3, while 2.5 below is rejected, so the integer
        // check allows a tiny tolerance.
        Assert.Equal((3, null), MotionTargetBindingResolver.ResolveIntValue(Context, LiteralValue.OfDouble(3.0000000001), 0, "超时"));
        // Each error message starts with the label passed as the last argument.
        Assert.Equal("超时变量未找到: t", MotionTargetBindingResolver.ResolveIntValue(Context, new ResourceValue("t"), 0, "超时").Error);
        Assert.Equal("终点X无法转换为数值: abc", MotionTargetBindingResolver.ResolveDoubleValue(Context, new ResourceValue("word"), 0, "终点X").Error);
        Assert.Equal("扭矩值必须为整数: 2.5", MotionTargetBindingResolver.ResolveIntValue(Context, LiteralValue.OfDouble(2.5), 0, "扭矩值").Error);
    }

    [Fact]
    public void Motion_parameters_use_the_class_defaults_and_refuse_non_positive_values_or_a_non_boolean_wait()
    {
        var parameters = new MotionParametersParameter { Velocity = ParamValue.None, WaitForCompletion = ParamValue.None };
        // Unset velocity and wait fall back to class defaults, giving the expected tuple 10, 1000,
        // 1000, true and no error.
        Assert.Equal((10, 1000, 1000, true, null), MotionTargetBindingResolver.ResolveMotionParameters(parameters, Context));

        // Zero is refused because these values must be greater than 0.
        parameters.Deceleration = LiteralValue.OfInt(0);
        Assert.Equal("减速度必须大于0", MotionTargetBindingResolver.ResolveMotionParameters(parameters, Context).Error);
        parameters.WaitForCompletion = LiteralValue.OfString("maybe");
        Assert.Equal("等待完成无法转换为布尔值: maybe", MotionTargetBindingResolver.ResolveMotionParameters(parameters, Context).Error);
    }

    [Theory]
    [InlineData("Time", "=", "运行时长必须大于0: 0")]
    [InlineData("DI", "=", "DI 点位未设置")]
    [InlineData("DO", "=", "DO 点位未设置")]
    [InlineData("Variable", "", "左值未设置")]
    [InlineData("Variable", "==", "比较符无效: ==")]
    [InlineData("Variable", "!=", "右值未设置")]
    [InlineData("Speed", "=", "等待方式无效: Speed")]
    public void Each_wait_mode_checks_its_own_items(string mode, string op, string error)
    {
        // TimeMs 0 only matters in Time mode; other modes fail on their own missing items. Left is
        // unset only for the empty-operator row, so that row stops at the left value.
        var parameter = new MotionWaitConditionParameter
        {
            Mode = mode, TimeMs = LiteralValue.OfInt(0), Operator = op, Left = op == "" ? ParamValue.None : new ResourceValue("n")
        };
        Assert.Equal(error, MotionTargetBindingResolver.ResolveContinuousMoveWaitCondition(parameter, Context).Error);
    }

    [Fact]
    public async Task A_variable_wait_ends_when_the_variable_changes_comparing_numbers_as_numbers()
    {
        var context = new FlowContext(new Dictionary<string, object?> { ["count"] = 9 }, (_, _) => { });
        // Right is the string "10" while count holds the int 9, so the comparison must parse both
        // sides as numbers.
        var (condition, _) = MotionTargetBindingResolver.ResolveContinuousMoveWaitCondition(
            new MotionWaitConditionParameter { Mode = "Variable", Left = new ResourceValue("count"), Operator = ">=", Right = LiteralValue.OfString("10") },
            context);
        var wait = new MotionWaitConditionExecutor(null).WaitAsync(context, condition!, default, null, "等待中", "完成");

        // After 50 ms the wait is still pending because 9 >= 10 is false.
        await Task.Delay(50);
        Assert.False(wait.IsCompleted);
        // The double 10.0 now satisfies >= "10", and the wait completes with success.
        context.Variables["count"] = 10.0;
        Assert.Equal((true, null), await wait);
    }

    [Fact]
    public async Task A_failed_protection_check_ends_the_wait_with_its_reason()
    {
        var (condition, _) = MotionTargetBindingResolver.ResolveContinuousMoveWaitCondition(new MotionWaitConditionParameter { TimeMs = LiteralValue.OfInt(5000) }, Context);
        var checks = 0;
        // The callback passes twice and fails on the third call, so the wait ends with its reason
        // after exactly 3 checks, well before 5000 ms.
        var result = await new MotionWaitConditionExecutor(null).WaitAsync(Context, condition!, default,
            () => Task.FromResult(++checks < 3 ? (true, (string?)null) : (false, "越限")), "等待中", "完成");

        Assert.Equal((false, "越限", 3), (result.Success, result.Error, checks));
    }

    [Theory]
    [InlineData("DI", "DI_Door", true, null)]
    [InlineData("DO", "DO_Vacuum", false, null)]
    [InlineData("DI", "DO_Vacuum", true, "DI点位不存在: DO_Vacuum")]
    [InlineData("DO", "Nope", true, "DO点位不存在: Nope")]
    public async Task An_io_wait_reads_the_point_of_its_own_kind(string mode, string key, bool expected, string? error)
    {
        var rig = new Rig();
        var parameter = new MotionWaitConditionParameter
        {
            Mode = mode, DiKey = key, DoKey = key, DiExpectedValue = LiteralValue.OfBool(expected), DoExpectedValue = LiteralValue.OfBool(expected)
        };
        // Both keys are set, so only the mode decides which point kind is looked up; a DI wait on
        // a DO name is not found.
        var (condition, _) = MotionTargetBindingResolver.ResolveContinuousMoveWaitCondition(parameter, rig.Context);

        Assert.Equal(error, (await new MotionWaitConditionExecutor(rig.Endpoints).WaitAsync(rig.Context, condition!, default, null, "", "")).Error);
        // With null endpoints, every I/O wait ends with some error.
        Assert.NotNull((await new MotionWaitConditionExecutor(null).WaitAsync(rig.Context, condition!, default, null, "", "")).Error);
    }

    [Fact]
    public async Task Cancelling_a_wait_throws_OperationCanceledException()
    {
        var (condition, _) = MotionTargetBindingResolver.ResolveContinuousMoveWaitCondition(new MotionWaitConditionParameter { TimeMs = LiteralValue.OfInt(5000) }, Context);
        // The token cancels after 50 ms, long before the 5000 ms wait ends, so WaitAsync throws
        // instead of returning a result.
        using var cancel = new CancellationTokenSource(50);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new MotionWaitConditionExecutor(null).WaitAsync(Context, condition!, cancel.Token, null, "", ""));
    }
}
