/*
 * Code-behind for a WinUI user control that builds its markup and shows a settable title.
 */
using Microsoft.UI.Xaml.Controls;

namespace Drametia.Views;

public sealed partial class ExampleView : UserControl
{
    public ExampleView()
    {
        InitializeComponent();
    }

    public void SetTitle(string title)
    {
        // Works only after the constructor's InitializeComponent call has assigned TitleText.
        TitleText.Text = title;
    }
}
