using System.Windows;

namespace IxmeVel.Windows;

public partial class App : Application
{
}
