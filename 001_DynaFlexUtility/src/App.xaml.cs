using System.Windows;

namespace DynaFlexUtility
{
    public partial class App : Application
    {
    }
}
