// Stand-in of the host platform's UI foundation (no registry serves it): property change
// notification.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SDM.UI.Foundation.Mvvm;

/// <summary>可通知属性变化的视图模型基类。</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
