/*
 * Pairs a start point id with an end point id for one map.
 */
using System;

namespace Plugin.FlowNodes.Motion.SlotMaps;

/// <summary>层位图起终点绑定。</summary>
internal sealed class SlotMapPointBinding
{
    public Guid StartPointId { get; set; }
    public Guid EndPointId { get; set; }
}
