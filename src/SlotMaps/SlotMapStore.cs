/*
 * Reads and writes the SlotMaps section of the machine definition. Load reads the active
 * definition and refreshes the registry. BeginEdit opens an edit session on the machine document
 * and captures its point bindings. Save requires that session, writes the maps together with the
 * bindings whose key is a saved map id, then keeps the document's returned baseline so later saves
 * continue from it. _edit and PointBindings are the state shared between BeginEdit and Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;
using SDM.Core.Abstractions;

namespace Plugin.FlowNodes.Motion.SlotMaps;

/// <summary>层位图存储。activeDefinition 为唯一真相源。</summary>
[Singleton<ISlotMapStore>]
public sealed class SlotMapStore : ISlotMapStore
{
    private const string SectionName = "SlotMaps";

    private readonly IMachineDocument _document;
    private readonly IActiveMachineDefinition _active;
    private readonly ILogService _logger;
    private readonly ISlotMapRegistry _registry;
    /// <summary>
    /// Stays null until BeginEdit; Save throws while it is null.
    /// </summary>
    private MachineDefinitionEdit? _edit;

    public SlotMapStore(IMachineDocument document, IActiveMachineDefinition active, ILogService logger, ISlotMapRegistry registry)
    {
        _document = document;
        _active = active;
        _logger = logger;
        _registry = registry;
        // Stays empty until BeginEdit replaces it with the section's bindings.
        PointBindings = new Dictionary<Guid, SlotMapPointBinding>();
    }

    public string CatalogCfgPath => _document.Path;

    public SlotMapCatalog Load()
    {
        // Reads a capture of the active definition, not the edit session, so it does not see edits
        // made through BeginEdit and Save.
        SlotMapCatalogDocument document = _active.Capture().GetSection<SlotMapCatalogDocument>(SectionName);
        // Each Load replaces the whole registry with the loaded maps.
        _registry.ReplaceAll(document.Maps);
        _logger.Info($"[SlotMapStore] 已加载活动 XML 层位图 {_active.Version.ContentHash}, maps={document.Maps.Count}");
        return new SlotMapCatalog
        {
            SchemaVersion = document.SchemaVersion,
            Maps = document.Maps
        };
    }

    internal SlotMapCatalog BeginEdit()
    {
        _edit = _document.BeginEdit();
        SlotMapCatalogDocument catalog = _edit.Definition.GetSection<SlotMapCatalogDocument>(SectionName);
        PointBindings = catalog.PointBindings;
        return new SlotMapCatalog
        {
            SchemaVersion = catalog.SchemaVersion,
            Maps = catalog.Maps
        };
    }

    public void Save(SlotMapCatalog catalog)
    {
        Save(catalog, PointBindings);
    }

    internal void Save(SlotMapCatalog catalog, IReadOnlyDictionary<Guid, SlotMapPointBinding> pointBindings)
    {
        MachineDefinitionEdit edit = _edit ?? throw new InvalidOperationException("请先加载待编辑的层位图。");
        // Bindings for maps that are no longer in the catalog are dropped. For example, with
        // bindings for maps A and B and a catalog holding only A, only A's binding is written.
        HashSet<Guid> mapIds = catalog.Maps.Select(map => map.Id).ToHashSet();
        Dictionary<Guid, SlotMapPointBinding> retainedBindings = pointBindings
            .Where(pair => mapIds.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        edit.Definition.SetSection(SectionName, new SlotMapCatalogDocument
        {
            SchemaVersion = catalog.SchemaVersion,
            Maps = catalog.Maps,
            PointBindings = retainedBindings
        });
        // 只写入本次 BeginEdit 捕获的基线，不重新读取最新文件。
        _edit = edit with { Baseline = _document.Save(edit) };
        // Keeps the filtered bindings, so the parameterless Save reuses them.
        PointBindings = retainedBindings;
        _logger.Info($"[SlotMapStore] 已保存 {catalog.Maps.Count} 张层位图，重启后生效。");
    }

    internal IReadOnlyDictionary<Guid, SlotMapPointBinding> PointBindings { get; private set; }
}
