using CommunityToolkit.Mvvm.ComponentModel;

namespace Core.Classes
{
    /// <summary>
    /// Base of the row models shown in lists: change notification only.
    /// </summary>
    public abstract class ZenModel : ObservableObject
    {
    }
}
