using System.Windows;

namespace ApolloFWloader
{
    public partial class App : Application
    {
    }
}
