namespace Obvirio.Telvivex.UI
{
    /// <summary>
    /// Marks a form shown for an Outlook item.
    /// </summary>
    interface IItemForm
    {
    }
}
