/*
 * Window for adding an item: it creates its view model once and uses it as DataContext, and
 * focusing the address box selects its whole text.
 */
using System.Windows;
using DrariRex.ModelView;
using System.Windows.Controls;

namespace DrariRex.Views;

public partial class AddItemView : Window
{
    public readonly AddItemViewModel ViewModel = new AddItemViewModel();

    public AddItemView()
    {
        InitializeComponent();
        DataContext = ViewModel;
    }

    private void TextBox_Adress_GotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            textBox.SelectAll();
        }
    }
}
