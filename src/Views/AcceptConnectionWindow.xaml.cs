/*
 * Full-screen, always-on-top prompt that lets the user accept or reject an incoming LAN
 * connection, and rejects it automatically when a one-second countdown runs out. The timer, both
 * buttons and window closing all check and set `_decided`, so only the first of them answers the
 * request and the rest return early. Accepting awaits the connection service, rejects with the
 * error text if that throws, and then closes the window.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Drametia.Infrastructure;
using Drametia.Services.Implementation;
using Windows.Graphics;

namespace Drametia.Views;

public sealed partial class AcceptConnectionWindow : Window
{
    private const int AutoRejectSeconds = 45;
    private readonly LanConnectionService _connections;
    private readonly LanIncomingConnection _incoming;
    private readonly DispatcherQueueTimer? _timer;
    private bool _decided;
    /// <summary>
    /// Starts at 45 and drops by one per tick: the text shows 44 down to 1, and the 45th tick
    /// reaches 0 and rejects.
    /// </summary>
    private int _remaining = AutoRejectSeconds;

    public AcceptConnectionWindow(LanIncomingConnection incoming)
    {
        _incoming = incoming;
        _connections = App.Services.GetRequiredService<LanConnectionService>();
        InitializeComponent();
        Title = "Solicitud de conexión";
        var settings = App.Services.GetRequiredService<AppSettings>();
        AppIcon.SetWindowIcon(this, settings);
        FillScreen();

        SenderText.Text = _incoming.SenderLabel + " quiere conectarse contigo.";
        IpText.Text = $"Equipo: {_incoming.SenderLabel} · Origen: {_incoming.RemoteAddress}";
        CountdownText.Text = $"Se rechazará automáticamente en {_remaining} s.";

        // Temporizador del lado receptor: cuenta atrás y rechaza solo si no se
        // responde a tiempo, para no dejar la solicitud colgada.
        var queue = DispatcherQueue.GetForCurrentThread();
        // If the thread has no dispatcher queue, no timer is created and the countdown text keeps
        // its initial value.
        _timer = queue?.CreateTimer();
        if (_timer is not null)
        {
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += OnTick;
            _timer.Start();
        }

        Closed += OnClosed;
        // Mantiene visible la ventana de aceptación aunque se pulse fuera.
        Activated += (_, _) => Activate();
    }

    private void OnTick(object? sender, object e)
    {
        _remaining--;
        if (_remaining <= 0)
        {
            _timer?.Stop();
            // Set before `Reject` so the `Close` inside it makes `OnClosed` return instead of
            // sending a second rejection.
            _decided = true;
            Reject();
            return;
        }
        CountdownText.Text = $"Se rechazará automáticamente en {_remaining} s.";
    }

    private void OnAccept(object sender, RoutedEventArgs e)
    {
        if (_decided)
        {
            return;
        }
        _decided = true;
        // The buttons stay disabled while the accept call is awaited, because the window stays
        // open until it finishes.
        AcceptButton.IsEnabled = false;
        RejectButton.IsEnabled = false;
        _timer?.Stop();
        // The task is discarded; `AcceptAsync` catches its own exceptions and closes the window
        // itself.
        _ = AcceptAsync();
    }

    private async System.Threading.Tasks.Task AcceptAsync()
    {
        try
        {
            await _connections.AcceptAsync(_incoming);
        }
        catch (System.Exception ex)
        {
            AppLogger.Error("No se pudo aceptar la solicitud de conexión.", ex);
            // A failed accept still gets a reply to the sender, with the exception message
            // attached.
            _connections.Reject(_incoming, "Error al aceptar: " + ex.Message);
        }
        // Runs after success or failure; `OnClosed` then sees `_decided` already set.
        Close();
    }

    private void OnReject(object sender, RoutedEventArgs e)
    {
        if (_decided)
        {
            return;
        }
        _decided = true;
        _timer?.Stop();
        Reject();
    }

    private void Reject()
    {
        _connections.Reject(_incoming, "El destinatario rechazó la solicitud de conexión.");
        Close();
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Stopped on every close so no tick can fire against a closed window.
        _timer?.Stop();
        // Cerrar desde la barra de título sin decidir también rechaza, para no dejar la solicitud colgada.
        if (_decided) return;
        _decided = true;
        _connections.Reject(_incoming, "El destinatario rechazó la solicitud de conexión.");
    }

    /// <summary>
    /// Adapta la ventana al área de trabajo del monitor principal.
    /// </summary>
    private void FillScreen()
    {
        try
        {
            // Work area of the display containing (0,0), or the primary one, which leaves out the
            // taskbar.
            RectInt32 bounds = DisplayArea.GetFromPoint(new PointInt32(0, 0), DisplayAreaFallback.Primary).WorkArea;
            AppWindow.MoveAndResize(bounds);
            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsAlwaysOnTop = true;
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
            }
        }
        catch (System.Exception ex)
        {
            // Failures are only logged, and the window keeps whatever size and presenter settings
            // it had.
            AppLogger.Debug("No se pudo ajustar la ventana de aceptación: " + ex.Message);
        }
    }
}
