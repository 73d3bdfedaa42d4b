using System.Windows;

namespace HexSimApp
{
    public partial class App : Application
    {
    }
}
