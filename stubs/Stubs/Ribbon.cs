// Stand-in for the Microsoft.Windows.Controls.Ribbon library (the old out-of-band ribbon): each
// type hands on to .NET's own System.Windows.Controls.Ribbon.
namespace Microsoft.Windows.Controls.Ribbon
{
    public class RibbonCheckBox : System.Windows.Controls.Ribbon.RibbonCheckBox
    {
    }

    public class RibbonButton : System.Windows.Controls.Ribbon.RibbonButton
    {
    }

    public class RibbonSplitButton : System.Windows.Controls.Ribbon.RibbonSplitButton
    {
    }

    public class RibbonMenuItem : System.Windows.Controls.Ribbon.RibbonMenuItem
    {
    }

    public class RibbonGroup : System.Windows.Controls.Ribbon.RibbonGroup
    {
    }
}
