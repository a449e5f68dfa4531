namespace Obvirio.Telvivex.UI.PeoplePicker
{
    /// <summary>
    /// Picker entry carrying the picked object.
    /// </summary>
    public class PickerItem<T> : IPickerItem
    {
        public string DisplayName { get; set; }
        public object Identity { get; set; }
        public T Data { get; set; }
    }
}
