/*
 * Holds the SlotMaps section: a schema version defaulting to 1, the maps, and the point bindings
 * keyed by map id.
 */
using System;
using System.Collections.Generic;
using SDM.Plugin.SDK;

namespace Plugin.FlowNodes.Motion.SlotMaps;

/// <summary>SlotMaps XML 区段的插件私有正式模型。</summary>
internal sealed class SlotMapCatalogDocument
{
    public int SchemaVersion { get; set; } = 1;
    public List<SlotMapDef> Maps { get; set; } = [];
    public Dictionary<Guid, SlotMapPointBinding> PointBindings { get; set; } = [];
}
