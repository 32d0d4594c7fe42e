/*
 * Mirrors a server status service for binding. The constructor copies the current status text and
 * a colored brush, then subscribes to StatusChanged to refresh both. Updates are queued on the
 * dispatcher of the thread that built the view model, so property changes are raised there even if
 * the event fires on another thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;
using Drametia.Services;
using Windows.UI;

namespace Drametia.ViewModels;

public partial class ServerStatusViewModel : ObservableObject
{
    private readonly IServerStatusService _service;
    private readonly DispatcherQueue _dispatcher;

    public ServerStatusViewModel(IServerStatusService service)
    {
        _service = service;
        // The constructor must therefore run on a thread that has a DispatcherQueue, such as the
        // UI thread.
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        StatusText = service.StatusText;
        StatusBrush = BrushFor(service.Status);
        service.StatusChanged += OnStatusChanged;
    }

    [ObservableProperty]
    public partial string StatusText { get; private set; }

    [ObservableProperty]
    public partial SolidColorBrush StatusBrush { get; private set; }

    private void OnStatusChanged(object? sender, EventArgs e)
    {
        _ = _dispatcher.TryEnqueue(() =>
        {
            StatusText = _service.StatusText;
            StatusBrush = BrushFor(_service.Status);
        });
    }

    /// <summary>
    /// Online maps to green, Offline to red, and any other status to yellow.
    /// </summary>
    private static SolidColorBrush BrushFor(ServerHealthStatus status) => status switch
    {
        ServerHealthStatus.Online => new SolidColorBrush(Color.FromArgb(255, 39, 174, 96)),
        ServerHealthStatus.Offline => new SolidColorBrush(Color.FromArgb(255, 231, 76, 60)),
        _ => new SolidColorBrush(Color.FromArgb(255, 241, 196, 15))
    };
}
