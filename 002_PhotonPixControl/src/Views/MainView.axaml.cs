using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using PhotonPixControl.ViewModels;

namespace PhotonPixControl.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Enter closes the active detector and skips base handling; the cast throws if DataContext is
    /// anything other than a MainViewModel.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Check if the KeyDown event is from the Enter key
        if (e.Key == Key.Enter && DataContext != null)
        {
            // Call your action when Enter is pressed
            ((MainViewModel)DataContext).CloseActiveDetector();
        }
        else 
            base.OnKeyDown(e);
    }
}
