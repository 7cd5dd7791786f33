/*
 * Reports motion progress to a flow context while a motion task runs, using three strategies.
 * TrackAsync turns positions read by a caller-supplied callback into a percentage of the
 * start-to-target distance. TrackIndeterminateAsync uses a time-based curve. SimulateAsync reports
 * purely on elapsed time, with no motion task. Both tracking methods poll every PollIntervalMs,
 * keep intermediate values below 100, and emit a final 100 event once the motion task has
 * completed.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SDM.Flow.Abstractions;

namespace Plugin.FlowNodes.Motion.Base;

/// <summary>
/// 运动节点进度汇报共享实现。
///
/// 行为契约：
/// - 运动过程中 context.ReportProgress 的 Percent ∈ [0, 99]（99% 上限让流程知道"还没完成"）
/// - motionTask 完成时（无论成功失败）发射 Percent = 100 的最终事件
/// - 进度计算：(currentPosMm - startPosMm) / (targetPosMm - startPosMm) × 100，
///   当 |totalMm| &lt; 1e-6 时（轴没动）留 99% 直到 motionTask 完成
/// </summary>
internal static class MotionProgressReporter
{
	/// <summary>
	/// Wait between polls in both tracking methods; a motion task that finishes sooner ends the
	/// wait early through Task.WhenAny.
	/// </summary>
	private const int PollIntervalMs = 100;

	/// <summary>按进度比率轮询汇报，直到 motionTask 完成。
	/// getCurrentPosMm 回调每次轮询调用一次，通常从轴句柄读取当前位置。</summary>
	public static async Task TrackAsync(
		IFlowContext context,
		Task motionTask,
		CancellationToken ct,
		Func<double> getCurrentPosMm,
		double startPosMm,
		double targetPosMm)
	{
		var sw = Stopwatch.StartNew();
		var totalMm = targetPosMm - startPosMm;
		context.ReportProgress(percent: 0, elapsedMs: 0, estimatedMs: 0, message: $"起始: {startPosMm:F3}mm");

		while (!motionTask.IsCompleted)
		{
			// WhenAny never throws for the motion task, so a faulted or cancelled move still
			// leaves the loop normally and ends with the 100 event.
			var result = await Task.WhenAny(motionTask, Task.Delay(PollIntervalMs, ct)).ConfigureAwait(false);
			if (result == motionTask)
				break;

			var currentPosMm = getCurrentPosMm();
			double pct;
			if (Math.Abs(totalMm) < 1e-6)
			{
				pct = 99;
			}
			else
			{
				// Example: start 10, target 20, position 15 gives 50; position 25 gives 150,
				// clamped to 99; moving away from the target goes negative, clamped to 0.
				var raw = (currentPosMm - startPosMm) / totalMm * 100.0;
				if (raw < 0) raw = 0;
				if (raw > 99) raw = 99;
				pct = raw;
			}
			context.ReportProgress(percent: pct, elapsedMs: sw.ElapsedMilliseconds, estimatedMs: 0, message: $"位置: {currentPosMm:F3}mm");
		}

		context.ReportProgress(percent: 100, elapsedMs: sw.ElapsedMilliseconds, estimatedMs: sw.ElapsedMilliseconds,
			message: $"到位: {targetPosMm:F3}mm");
	}

	/// <summary>无法读取具体位置时使用指数趋近进度。</summary>
	public static async Task TrackIndeterminateAsync(
		IFlowContext context,
		Task motionTask,
		CancellationToken ct,
		string message)
	{
		var sw = Stopwatch.StartNew();
		context.ReportProgress(percent: 0, elapsedMs: 0, estimatedMs: 0, message: message);

		while (!motionTask.IsCompleted)
		{
			var result = await Task.WhenAny(motionTask, Task.Delay(PollIntervalMs, ct)).ConfigureAwait(false);
			if (result == motionTask)
				break;

			var seconds = sw.ElapsedMilliseconds / 1000.0;
			// Rises as 100·(1−e^(−t/5)): about 63 at 5 s and about 95.02 at 15 s, where the cap of
			// 95 takes over.
			var pct = Math.Min(95, 100 * (1 - Math.Exp(-seconds / 5.0)));
			context.ReportProgress(percent: pct, elapsedMs: sw.ElapsedMilliseconds, estimatedMs: 0, message: message);
		}

		context.ReportProgress(percent: 100, elapsedMs: sw.ElapsedMilliseconds, estimatedMs: sw.ElapsedMilliseconds, message: message);
	}

	public static async Task SimulateAsync(IFlowContext context, CancellationToken ct, int totalMs = 100)
	{
		var sw = Stopwatch.StartNew();
		// At least 20 ms per step: totalMs 100 gives 20, and totalMs 1000 gives 100.
		var step = Math.Max(20, totalMs / 10);
		context.ReportProgress(percent: 0, elapsedMs: 0, estimatedMs: totalMs, message: "模拟运动");
		while (sw.ElapsedMilliseconds < totalMs)
		{
			// A cancelled token throws here, so the final completion event is skipped.
			await Task.Delay(step, ct).ConfigureAwait(false);
			var pct = Math.Min(99, sw.ElapsedMilliseconds * 100.0 / totalMs);
			context.ReportProgress(percent: pct, elapsedMs: sw.ElapsedMilliseconds, estimatedMs: totalMs, message: "模拟运动");
		}
		context.ReportProgress(percent: 100, elapsedMs: sw.ElapsedMilliseconds, estimatedMs: totalMs, message: "模拟完成");
	}
}
