using System.Windows;

namespace AppWin;

public partial class App : Application
{
}
