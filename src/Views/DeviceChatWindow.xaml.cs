using System;
using Microsoft.Extensions.DependencyInjection;
using Drametia.Models;
using Drametia.Services;
using Drametia.ViewModels;
using Windows.System;

namespace Drametia.Views;

public sealed partial class DeviceChatWindow
{
    private readonly DeviceChatViewModel _vm;
    private bool _closed;

    public DeviceChatWindow(string roomId, ServerDevice peer)
    {
        _vm = new DeviceChatViewModel(
            App.Services.GetRequiredService<IServerPresenceService>(),
            App.Services.GetRequiredService<IAuthService>(),
            App.Services.GetRequiredService<Infrastructure.DeviceIdentity>(),
            roomId,
            peer);

        InitializeComponent();
        RootLayout.DataContext = _vm;
        Title = _vm.Title;
        AppWindow.Resize(new Windows.Graphics.SizeInt32(720, 640));

        Infrastructure.AppIcon.SetWindowIcon(this, App.Services.GetRequiredService<Infrastructure.AppSettings>());
        Closed += OnClosed;
        // Refocuses the input on every activation, not only the first.
        Activated += (_, _) => ChatInput?.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        Activate();
    }

    public void AppendIncoming(DeviceChatMessage message)
    {
        // Incoming messages can still arrive after the window has closed; they are dropped rather
        // than appended.
        if (_closed)
            return;

        _vm.AppendIncoming(new ChatMessage
        {
            IsMine = false,
            SenderName = message.Sender.DisplayLabel,
            Text = message.Text,
            Timestamp = DateTimeOffset.Now,
        });
        ScrollToEnd();
    }

    private void OnSendChat(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        _vm.SendChatCommand.Execute(null);
        ChatInput?.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        ScrollToEnd();
    }

    private void OnChatKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter)
            return;

        _vm.SendChatCommand.Execute(null);
        ChatInput?.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        ScrollToEnd();
        // Marks Enter as handled so it goes no further once sent; other keys pass through
        // untouched.
        e.Handled = true;
    }

    private void ScrollToEnd()
    {
        try
        {
            // Before the first layout pass the extent is zero, so there is nothing to scroll to.
            // Scroll failures are ignored because they only affect view position.
            if (ChatScroller.ExtentHeight > 0)
                ChatScroller.ChangeView(null, ChatScroller.ExtentHeight, null);
        }
        catch
        {
            // ignored
        }
    }

    private void OnClosed(object sender, Microsoft.UI.Xaml.WindowEventArgs args)
    {
        _closed = true;
        this.Closed -= OnClosed;
    }
}
