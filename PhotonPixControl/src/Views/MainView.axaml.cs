using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PhotonPixControl.ViewModels;

namespace PhotonPixControl.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
        // The table and the buttons take Enter for themselves, so it is caught on its way down to
        // them; the text boxes keep theirs.
        AddHandler(KeyDownEvent, (_, e) => { if (e.Key == Key.Enter && e.Source is not TextBox) OnKeyDown(e); },
            RoutingStrategies.Tunnel);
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
            e.Handled = true;
        }
        else 
            base.OnKeyDown(e);
    }
}
