/*
 * Code-behind for the main window; construction only loads its XAML-defined layout.
 */
using System.Windows;

namespace MireDex;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
