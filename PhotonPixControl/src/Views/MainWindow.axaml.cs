using Avalonia.Controls;

namespace PhotonPixControl.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
