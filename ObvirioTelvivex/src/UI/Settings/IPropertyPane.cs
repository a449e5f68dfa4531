/*
 * Settings pane that loads and saves settings and raises PropertyChanged.
 */
using System.ComponentModel;

namespace Obvirio.Telvivex.UI.Settings
{
    interface IPropertyPane
    {
        event PropertyChangedEventHandler PropertyChanged;
        void LoadSettings();
        void SaveSettings();
    }
}
