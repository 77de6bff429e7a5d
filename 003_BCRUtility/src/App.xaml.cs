using System.Windows;

namespace BCRUtility
{
    public partial class App : Application
    {
    }
}
