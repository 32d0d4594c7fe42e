/*
 * Code-behind for a view of LAN devices that passes user actions to a view model taken from the
 * app's service container. Handlers inside device items read the LanDevice from the sender's
 * DataContext and then connect, send files right away, or send content that was staged earlier.
 * Other handlers stage content without choosing a device: a file selection goes into SendSelection
 * and pasted text into PendingText. A later tap on a card sends that staged content.
 */
#pragma warning disable CS8601, CS8618
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Drametia.Models;
using Drametia.ViewModels;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace Drametia.Views;

public sealed partial class LanDiscoveryView : UserControl
{
    public LanDiscoveryViewModel ViewModel { get; }

    public LanDiscoveryView()
    {
        // The view model is assigned before InitializeComponent, so it already exists when the
        // XAML loads. The null-forgiving cast assumes the type is registered with the container.
        ViewModel = (LanDiscoveryViewModel)App.Services.GetService(typeof(LanDiscoveryViewModel))!;
        InitializeComponent();
        DataContext = ViewModel;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Loaded can fire again when the control is re-added to the visual tree, so OnViewActivated
    /// may run more than once.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e) => ViewModel.OnViewActivated();

    private async void OnSendFiles(object sender, RoutedEventArgs e)
    {
        // The button sits inside a device item, so its DataContext is the target device; any other
        // context ends the handler quietly.
        if ((sender as FrameworkElement)?.DataContext is not LanDevice device) return;

        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            ViewMode = PickerViewMode.List
        };
        picker.FileTypeFilter.Add("*");
        // A desktop WinUI picker must be tied to the owner window handle before it is shown, or
        // showing it fails.
        WinRT.Interop.InitializeWithWindow.Initialize(picker,
            WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));

        var files = await picker.PickMultipleFilesAsync();
        // Cancelling the picker gives an empty list, which ends the handler without sending.
        if (files is null || files.Count == 0) return;

        var list = new List<TransferFileInfo>();
        foreach (var f in files)
        {
            var props = await f.GetBasicPropertiesAsync();
            // The picked files are flat, so RelativePath is just the file name, and the unsigned
            // size is cast to long.
            list.Add(new TransferFileInfo
            {
                RelativePath = f.Name,
                FileName = f.Name,
                FullPath = f.Path,
                Size = (long)props.Size
            });
        }
        // This sends straight to the tapped device, while OnChooseFiles only stores its selection.
        await ViewModel.SendFilesToAsync(device, list);
    }

    private void OnDeviceDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is LanDevice device)
            ViewModel.ConnectCommand.Execute(device);
    }

    private async void OnCardTapped(object sender, TappedRoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not LanDevice device) return;
        // A card tap does nothing unless content has been staged; otherwise the staged content
        // goes to this device.
        if (ViewModel.HasPendingContent) await ViewModel.SendContentToAsync(device);
    }

    private async void OnChooseFiles(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            ViewMode = PickerViewMode.List
        };
        picker.FileTypeFilter.Add("*");
        WinRT.Interop.InitializeWithWindow.Initialize(picker,
            WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));

        var files = await picker.PickMultipleFilesAsync();
        if (files is null || files.Count == 0) return;

        var list = new List<TransferFileInfo>();
        foreach (var f in files)
        {
            var props = await f.GetBasicPropertiesAsync();
            list.Add(new TransferFileInfo
            {
                RelativePath = f.Name,
                FileName = f.Name,
                FullPath = f.Path,
                Size = (long)props.Size
            });
        }
        // The selection is only stored on the view model here, because no device has been chosen
        // yet.
        ViewModel.SendSelection = list;
    }

    private async void OnPasteText(object sender, RoutedEventArgs e)
    {
        var box = new TextBox
        {
            AcceptsReturn = true,
            PlaceholderText = "Escribe o pega el texto a enviar…",
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 160,
            MaxHeight = 320
        };
        // Reading the clipboard can throw; the failure is swallowed, so the dialog still opens
        // with an empty box.
        try
        {
            var content = Clipboard.GetContent();
            if (content.Contains(StandardDataFormats.Text))
            {
                var t = await content.GetTextAsync();
                if (!string.IsNullOrEmpty(t)) box.Text = t;
            }
        }
        catch { }

        var dlg = new ContentDialog
        {
            Title = "Enviar texto",
            Content = new ScrollViewer { Content = box, MaxHeight = 360 },
            PrimaryButtonText = "Enviar",
            CloseButtonText = "Cancelar",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        var result = await dlg.ShowAsync();
        // Whitespace-only text and Cancel both leave the previous PendingText unchanged.
        if (result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(box.Text))
            ViewModel.PendingText = box.Text;
    }

    private void OnConnect(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is LanDevice device)
            ViewModel.ConnectCommand.Execute(device);
    }

    private void OnCancelSending(object sender, RoutedEventArgs e) => ViewModel.StopSending();
}
