using System.Windows;

namespace FenbeTro;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        var vm = new MainViewModel();
        DataContext = vm;
        // The player may ask for the launcher to step aside once the game starts.
        vm.Launched += () => { if (vm.Options.MinimizeOnPlay) WindowState = WindowState.Minimized; };
    }
}
