/*
 * Shows one LAN connection's view in its own window, which is sized and given an icon when it is
 * built. The window and the connection can each close first, and both paths do the same teardown.
 * A shared flag makes the unsubscribe and view cleanup run once, and a connection close also
 * closes the window.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Drametia.Infrastructure;
using Drametia.Services.Implementation;

namespace Drametia.Views;

public sealed partial class LanConnectionWindow : Window
{
    private readonly LanConnection _connection;
    private readonly LanConnectionView _view;
    private bool _closed;

    public LanConnectionWindow(LanConnection connection)
    {
        _connection = connection;
        _view = new LanConnectionView(connection);
        InitializeComponent();
        Content = _view;
        Title = _view.ViewModel.Title;
        AppWindow.Resize(new Windows.Graphics.SizeInt32(920, 780));
        AppIcon.SetWindowIcon(this, App.Services.GetRequiredService<AppSettings>());
        connection.Closed += OnConnectionClosed;
        Closed += OnClosed;
        Activate();
    }

    public LanConnection Connection => _connection;

    private void OnClosed(object sender, WindowEventArgs args)
    {
        if (_closed)
        {
            return;
        }

        _closed = true;
        // Detaching here means a later connection close cannot call Close on a window that is
        // already closed.
        _connection.Closed -= OnConnectionClosed;
        _view.Cleanup();
    }

    private void OnConnectionClosed(object? sender, EventArgs e)
    {
        if (_closed)
        {
            return;
        }

        // The flag is set before Close, so the OnClosed it raises returns early instead of
        // cleaning up a second time.
        _closed = true;
        _connection.Closed -= OnConnectionClosed;
        _view.Cleanup();
        Close();
    }
}
