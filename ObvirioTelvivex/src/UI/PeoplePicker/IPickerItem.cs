/*
 * Display name and identity object of a people picker entry, both settable.
 */
namespace Obvirio.Telvivex.UI.PeoplePicker
{
    public interface IPickerItem
    {
        string DisplayName { get; set; }
        object Identity { get; set; }
    }
}
