/*
 * Code-behind for the share view, where the user either queues content (picked files into
 * SendSelection, or typed or pasted text into PendingText) and then sends it to a device, or sends
 * straight to a device. Card taps and device buttons read the ServerDevice from the element's
 * DataContext and pass it to SendToAsync. SendToAsync sends the queued content if there is any,
 * and otherwise opens the file picker first. PickFilesAsync wraps the WinUI picker and turns each
 * picked file into a TransferFileInfo.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Drametia.Models;
using Drametia.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Drametia.Views;

/// <summary>
/// Vista principal «Compartir»: selector de dispositivos + apiñado de envío unificados.
/// </summary>
public sealed partial class DevicesView : UserControl
{
    public DevicesViewModel ViewModel { get; }

    public DevicesView()
    {
        // Resolved from the app's service container before the XAML is built, so the same instance
        // backs the ViewModel property and the DataContext set just after.
        ViewModel = (DevicesViewModel)App.Services.GetService(typeof(DevicesViewModel))!;
        this.InitializeComponent();
        this.DataContext = ViewModel;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Loaded can fire again whenever the control re-enters the visual tree, so the view model is
    /// told of each activation.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e) => ViewModel.OnViewActivated();

    // ---- Apiñado: elegir archivos (rellena la cola) ----
    private async void OnChooseFiles(object sender, RoutedEventArgs e)
    {
        var files = await PickFilesAsync();
        // A cancelled or empty pick returns early, so any earlier selection stays queued.
        if (files == null || files.Count == 0) return;
        ViewModel.SendSelection = files;
    }

    // ---- Apiñado: pegar texto (rellena la cola) ----
    private async void OnPasteText(object sender, RoutedEventArgs e)
    {
        var textBox = new TextBox
        {
            AcceptsReturn = true,
            PlaceholderText = "Escribe o pega el texto a enviar…",
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 160,
            MaxHeight = 320,
        };

        // The clipboard only pre-fills the box; any error reading it is swallowed so the dialog
        // still opens, just empty.
        try
        {
            var content = Clipboard.GetContent();
            if (content.Contains(StandardDataFormats.Text))
            {
                var text = await content.GetTextAsync();
                if (!string.IsNullOrEmpty(text))
                    textBox.Text = text;
            }
        }
        catch { }

        // In WinUI 3 a ContentDialog needs the XamlRoot of a loaded element to know where to show.
        var dialog = new ContentDialog
        {
            Title = "Enviar texto",
            Content = new ScrollViewer { Content = textBox, MaxHeight = 360 },
            PrimaryButtonText = "Enviar",
            CloseButtonText = "Cancelar",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.XamlRoot,
        };

        var result = await dialog.ShowAsync();
        // Cancelling or confirming blank or whitespace-only text leaves PendingText as it was.
        if (result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(textBox.Text))
            ViewModel.PendingText = textBox.Text;
    }

    // ---- La tarjeta conectada también es clicable para enviar (atajo) ----
    private async void OnCardTapped(object sender, TappedRoutedEventArgs e)
    {
        // The tapped card's DataContext is the device bound by its item template; other data types
        // are ignored.
        if ((sender as FrameworkElement)?.DataContext is ServerDevice device)
            await SendToAsync(device);
    }

    // ---- Los botones del dispositivo (más visibles) ----
    private async void OnSendToDevice(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is ServerDevice device)
            await SendToAsync(device);
    }

    private void OnChat(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is ServerDevice device)
            ViewModel.OpenChatCommand.Execute(device);
    }

    private void OnCancelSending(object sender, RoutedEventArgs e) => ViewModel.StopSending();

    // ---- Envío ----
    private async Task SendToAsync(ServerDevice device)
    {
        if (device == null) return;

        // Si hay apiñado con algo dentro, envía eso mismo; si no, primero elige archivos.
        if (ViewModel.HasPendingContent)
        {
            await ViewModel.SendContentToAsync(device);
            return;
        }

        var files = await PickFilesAsync();
        if (files == null || files.Count == 0) return;
        await ViewModel.SendFilesToAsync(device, files);
    }

    private async Task<List<TransferFileInfo>?> PickFilesAsync()
    {
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            ViewMode = PickerViewMode.List
        };
        // The picker needs at least one type filter, and "*" allows every file type.
        picker.FileTypeFilter.Add("*");

        // A desktop WinUI picker must be tied to the owning window's handle before it is shown.
        var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
        InitializeWithWindow.Initialize(picker, hwnd);

        var storageFiles = await picker.PickMultipleFilesAsync();
        if (storageFiles == null || storageFiles.Count == 0) return null;

        var list = new List<TransferFileInfo>();
        foreach (var f in storageFiles)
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
        return list;
    }
}
