/*
 * Code-behind that only loads the control's XAML-defined content.
 */
using System.Windows.Controls;

namespace QuaviRia.App.Controls;

public partial class BlueSelectionGlow : UserControl
{
  public BlueSelectionGlow()
  {
    InitializeComponent();
  }
}
