namespace Plugin.FlowNodes.Motion.Nodes;

/// <summary>
/// 运动节点执行模式。
/// Sequential：逐轴串行执行；Parallel：多轴同时启动。
/// </summary>
public enum AxisMoveExecutionMode
{
	/// <summary>
	/// Runs one axis after another.
	/// </summary>
	Sequential,
	Parallel,
}
