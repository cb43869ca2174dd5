// Stand-in for the WPF Toolkit's Microsoft.Windows.Controls.DataGrid, whose package is not
// served: the framework's own DataGrid under the name that the manager's code checks for.
namespace Microsoft.Windows.Controls
{
    public class DataGrid : System.Windows.Controls.DataGrid
    {
    }
}
