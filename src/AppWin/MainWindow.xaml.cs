using System.Windows;
using AppWin.ViewModels;

namespace AppWin;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel();
    }
}
