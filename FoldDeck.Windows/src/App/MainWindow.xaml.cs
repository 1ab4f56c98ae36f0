/*
 * Connects the main window to its view model. The constructor sets the view model as the data
 * context and watches its log collection so the log list follows new lines. The click handlers
 * pass work to the view model, except Quit, which goes to the running app.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using FoldDeck.Windows.Encode;

namespace FoldDeck.Windows.App;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;

    public MainWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        // Subscribed after InitializeComponent, so LogList exists by the time the handler first
        // runs.
        viewModel.LogLines.CollectionChanged += OnLogChanged;
    }

    private void OnLogChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Scrolls only on additions, and the count check avoids indexing item -1 on an empty list.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add
            && LogList.Items.Count > 0)
        {
            LogList.ScrollIntoView(LogList.Items[LogList.Items.Count - 1]);
        }
    }

    private void OnWebsite(object sender, RoutedEventArgs e) => _viewModel.OpenWebsite();
    private void OnQuit(object sender, RoutedEventArgs e) => ((FoldDeckApp)Application.Current).Quit();
    private void OnNewCode(object sender, RoutedEventArgs e) => _viewModel.RotatePairingCode();

    private void OnForget(object sender, RoutedEventArgs e)
    {
        // The device id comes from the button's Tag, and clicks whose sender or Tag don't match
        // are ignored.
        if (sender is Button b && b.Tag is string id) _viewModel.ForgetDevice(id);
    }

    private async void OnInstallDriver(object sender, RoutedEventArgs e) => await _viewModel.InstallDriverAsync();
    private void OnRecheckDriver(object sender, RoutedEventArgs e) => _viewModel.RefreshDriverStatus();
    private void OnOpenLog(object sender, RoutedEventArgs e) => _viewModel.OpenLogFolder();
}
