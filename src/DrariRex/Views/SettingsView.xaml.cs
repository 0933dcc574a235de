/*
 * Settings window whose bindings all go to the SettingsViewModel it creates and exposes as
 * ViewModel.
 */
using DrariRex.ModelView;
using System.Windows;
using System.Windows.Controls;

namespace DrariRex.Views;

public partial class SettingsView : Window
{
    public readonly SettingsViewModel ViewModel = new SettingsViewModel();
    public SettingsView()
    {
        InitializeComponent();
        DataContext = ViewModel;
    }
}
