/*
 * Empty user control whose constructor only loads its XAML content.
 */
using System.Windows.Controls;

namespace CyteVel.Views;

public partial class PlaceholderView : UserControl
{
    public PlaceholderView()
    {
        InitializeComponent();
    }
}
