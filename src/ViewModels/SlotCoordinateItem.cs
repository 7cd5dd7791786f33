/*
 * Holds one editable slot coordinate for binding and passes each real change of Position to a
 * callback supplied by its owner, after the property-changed notification.
 */
using System;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.FlowNodes.Motion.ViewModels;

/// <summary>
/// 槽位图坐标编辑项。
/// </summary>
public sealed class SlotCoordinateItem : ObservableObject
{
    /// <summary>
    /// 坐标变化回调。
    /// </summary>
    private readonly Action<SlotCoordinateItem> _changed;

    /// <summary>
    /// 目标位置。
    /// </summary>
    private double _position;

    /// <summary>
    /// 构造坐标编辑项。
    /// </summary>
    public SlotCoordinateItem(int index, double position, Action<SlotCoordinateItem> changed)
    {
        Index = index;
        _position = position;
        _changed = changed;
    }

    /// <summary>
    /// 槽位序号。
    /// </summary>
    public int Index { get; }

    /// <summary>
    /// 目标位置。
    /// </summary>
    public double Position
    {
        get => _position;
        set
        {
            // Assigning an equal value raises no notification and skips the callback.
            if (_position == value)
            {
                return;
            }

            _position = value;
            OnPropertyChanged();
            // Runs after the field update, so the owner reads the new Position and can use Index
            // to tell which slot changed.
            _changed(this);
        }
    }
}
