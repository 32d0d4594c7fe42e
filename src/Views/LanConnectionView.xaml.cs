/*
 * Code-behind for a WinUI control that shows one LAN connection with its chat and file transfers.
 * The constructor resolves services from the app container and builds a LanConnectionViewModel for
 * the given connection, which becomes the DataContext. Button, key and file-picker events are
 * forwarded to the view model's commands or StartSendAsync, and the chat is scrolled to the bottom
 * whenever the connection's message collection changes. The owner must call Cleanup when the view
 * is discarded to detach handlers and shut the view model down.
 */
using System;
using System.Collections.Generic;
using Drametia.Infrastructure;
using Drametia.Models;
using Drametia.Services;
using Drametia.Services.Implementation;
using Drametia.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.Storage;
 
using WinRT.Interop;
 
namespace Drametia.Views;
 
public sealed partial class LanConnectionView : UserControl
{
    private readonly LanConnectionViewModel _vm;
    private readonly LanConnection _connection;
    /// <summary>
    /// Set by the first Cleanup call so the teardown steps run only once.
    /// </summary>
    private bool _closed;
 
    public LanConnectionView(LanConnection connection)
    {
        _connection = connection;
 
        // GetRequiredService throws if a service is not registered, so construction fails rather
        // than producing a view model without its dependencies.
        var fileService = App.Services.GetRequiredService<IFileTransferService>();
        var coordinator = App.Services.GetRequiredService<LanTransferCoordinator>();
        var identity = App.Services.GetRequiredService<DeviceIdentity>();
        var auth = App.Services.GetRequiredService<IAuthService>();
        _vm = new LanConnectionViewModel(fileService, coordinator, identity, auth, connection);
 
        InitializeComponent();
        DataContext = _vm;
 
        // This subscription on the connection's collection stays until Cleanup removes it.
        connection.Messages.CollectionChanged += OnMessagesChanged;
        Loaded += OnLoaded;
    }
 
    public LanConnectionViewModel ViewModel => _vm;
 
    public void Cleanup()
    {
        // A repeated call returns here, so Shutdown is never invoked twice.
        if (_closed) return;
        _closed = true;
        _connection.Messages.CollectionChanged -= OnMessagesChanged;
        Loaded -= OnLoaded;
        _vm.Shutdown();
    }
 
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ChatInput?.Focus(FocusState.Programmatic);
    }
 
    private void OnMessagesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        ScrollChatToEnd();
    }
 
    private void ScrollChatToEnd()
    {
        try
        {
            // An extent of zero means nothing is laid out yet; otherwise the full extent height is
            // the vertical offset of the bottom. Any exception from ChangeView is swallowed.
            if (ChatScroller.ExtentHeight > 0)
                ChatScroller.ChangeView(null, ChatScroller.ExtentHeight, null);
        }
        catch { }
    }
 
    private void OnSendFiles(object sender, RoutedEventArgs e)
    {
        // The task is discarded so the click handler returns at once while the picker runs.
        _ = PickAndSendAsync();
    }
 
    private async System.Threading.Tasks.Task PickAndSendAsync()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
            ViewMode = Windows.Storage.Pickers.PickerViewMode.List,
        };
        // The "*" entry lets the picker show files of every type.
        picker.FileTypeFilter.Add("*");
 
        // In a desktop WinUI app the picker must be tied to a window handle before it is shown.
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
        InitializeWithWindow.Initialize(picker, hwnd);
 
        var files = await picker.PickMultipleFilesAsync();
        // Cancelling the picker yields no files, so nothing is sent.
        if (files is null || files.Count == 0) return;
 
        var list = new List<TransferFileInfo>();
        foreach (var f in files)
        {
            var basic = await f.GetBasicPropertiesAsync();
            list.Add(new TransferFileInfo
            {
                RelativePath = f.Name,
                FileName = f.Name,
                FullPath = f.Path,
                Size = (long)basic.Size,
            });
        }
 
        await _vm.StartSendAsync(list);
        ScrollChatToEnd();
    }
 
    private void OnCancelTransfer(object sender, RoutedEventArgs e)
    {
        // The button sits inside a list item template, so its DataContext is the transfer row it
        // belongs to.
        if ((sender as FrameworkElement)?.DataContext is not OutgoingTransferItem item) return;
        _vm.CancelTransferCommand.Execute(item);
    }
 
    private void OnAcceptOffer(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not IncomingOfferItem offer) return;
        _ = _vm.AcceptIncomingCommand.ExecuteAsync(offer);
    }
 
    private void OnRejectOffer(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not IncomingOfferItem offer) return;
        _vm.RejectIncomingCommand.Execute(offer);
    }
 
    private void OnSendChat(object sender, RoutedEventArgs e)
    {
        _vm.SendChatCommand.Execute(null);
        ScrollChatToEnd();
    }
 
    private void OnChatKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            _vm.SendChatCommand.Execute(null);
            ScrollChatToEnd();
            // Marking the event handled stops Enter from routing further once the message has been
            // sent.
            e.Handled = true;
        }
    }
}
