/*
 * Holds four assignable event handler slots and two flags for a combo box's behaviour. It only
 * stores these values and invokes nothing itself.
 */
namespace Core.Views;

public class ComboBoxActions
{
    private bool listAbove;
    private bool disableDropDown;

    public EventHandler<TextChangedEventArgs>?
        TextChanged { get; set; }

    public EventHandler<FocusEventArgs>?
        SearchLostFocus { get; set; }

    public EventHandler<FocusEventArgs>?
        SearchGainedFocus { get; set; }

    public EventHandler<SelectedItemChangedEventArgs>?
        ItemSelected { get; set; }

    /// <summary>
    /// Plain wrappers over the private fields. Both flags default to false.
    /// </summary>
    public bool ListAboveSearch { get => listAbove; set => listAbove = value; }
    public bool DisabledDropDown { get => disableDropDown; set => disableDropDown = value; }

    public ComboBoxActions()
    {
    }
}
