/*
 * Backs a send/receive view. On the send side, files arrive from a multi-file picker, a folder
 * picker or drag-and-drop, are turned into transfer entries with sizes, and are passed to the
 * shared view model's AddFiles. On the receive side, the view registers itself as the view model's
 * confirmation handler. When the view model calls it, it builds a dialog in code listing the
 * incoming files and a destination folder, waits for the user, and returns whether to accept and
 * which folder to use. Row buttons and the mode selector only forward to view model commands and
 * flags.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Drametia.ViewModels;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Search;
using FileProperties = Windows.Storage.FileProperties;

namespace Drametia.Views;

public sealed partial class TransferView : UserControl
{
    /// <summary>
    /// The single view model resolved from the app's service container, also used as DataContext.
    /// </summary>
    public MainViewModel ViewModel { get; }

    public TransferView()
    {
        // ViewModel is assigned before InitializeComponent, so any handler raised while the markup
        // loads already sees a non-null ViewModel.
        ViewModel = (MainViewModel)App.Services.GetService(typeof(MainViewModel))!;
        InitializeComponent();
        DataContext = ViewModel;
        // Hooks this view's dialog into the view model, which awaits it when an incoming transfer
        // needs the user's approval.
        ViewModel.ReceiveConfirmationHandler = ShowReceiveConfirmationAsync;
    }

    /// <summary>
    /// Builds the whole confirmation dialog in code, shows it modally and returns the captured
    /// outcome once it is hidden. The result is accepted only if the accept button ran, and that
    /// button also persists a changed download folder to settings.
    /// </summary>
    private async Task<MainViewModel.ReceiveConfirmationResult> ShowReceiveConfirmationAsync(Models.TransferMetadata metadata)
    {
        var settings = (Infrastructure.AppSettings)App.Services.GetService(typeof(Infrastructure.AppSettings))!;

        var sizeText = MainViewModel.FormatBytes(metadata.TotalBytes);
        // Singular/plural count text, reused in the intro and in the total row.
        var countText = metadata.Files.Count == 1 ? "1 archivo" : $"{metadata.Files.Count} archivos";

        var intro = new TextBlock
        {
            Text = $"Vas a recibir {countText} del código {metadata.HumanCode}. Revisa el contenido antes de aceptar.",
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["BodyTextBlockStyle"],
            Margin = new Thickness(0, 0, 0, 12)
        };

        var header = BuildTableHeader();
        var divider = new Border
        {
            Height = 1,
            Margin = new Thickness(0, 4, 0, 4),
            Background = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"]
        };

        // One display row per incoming file. When FileName is blank the relative path is shown
        // instead, but the type label still comes from FileName, so it falls back to the generic
        // label.
        var rows = metadata.Files.Select(f => new ReceiveConfirmRow
        {
            FileName = string.IsNullOrWhiteSpace(f.FileName) ? f.RelativePath : f.FileName,
            SizeText = MainViewModel.FormatBytes(f.Size),
            TypeText = TypeLabel(f.FileName),
            FolderText = FolderLabel(f.RelativePath, f.FileName)
        }).ToList();

        // MaxHeight keeps a long file list scrolling inside the dialog instead of growing it. The
        // row template comes from this control's own resources.
        var list = new ListView
        {
            ItemsSource = rows,
            SelectionMode = ListViewSelectionMode.None,
            ItemTemplate = (Microsoft.UI.Xaml.DataTemplate)Resources["ReceiveConfirmRowTemplate"],
            MaxHeight = 440,
            MinHeight = 160
        };

        var totalRow = BuildTotalRow(sizeText, countText);
        var divider2 = new Border
        {
            Height = 1,
            Margin = new Thickness(0, 4, 0, 0),
            Background = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"]
        };

        var dirHeader = new TextBlock
        {
            Text = "Carpeta de destino",
            Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
            Margin = new Thickness(0, 16, 0, 0)
        };

        var dirRow = new Grid { ColumnSpacing = 8 };
        dirRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        dirRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Starts from the saved download directory. When that is empty, the placeholder shows the
        // default folder that will be used.
        var dirBox = new TextBox
        {
            Text = settings.DownloadDirectory,
            PlaceholderText = Infrastructure.AppPaths.DefaultDownloadDir,
            VerticalAlignment = VerticalAlignment.Center
        };

        var browseButton = new Button
        {
            Content = "Seleccionar carpeta…",
            VerticalAlignment = VerticalAlignment.Center
        };
        // Lets the user browse for a folder instead of typing one; cancelling the picker leaves
        // the text box unchanged.
        browseButton.Click += async (_, _) =>
        {
            var picker = new FolderPicker
            {
                SuggestedStartLocation = PickerLocationId.Downloads
            };
            // The folder picker is given a filter before it is shown.
            picker.FileTypeFilter.Add("*");

            var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
            // Pickers in a desktop WinUI app must be tied to an owner window handle before they
            // can be shown.
            InitializeWithWindow.Initialize(picker, hwnd);

            var folder = await picker.PickSingleFolderAsync();
            if (folder is not null)
            {
                dirBox.Text = folder.Path;
            }
        };

        dirRow.Children.Add(dirBox);
        dirRow.Children.Add(browseButton);
        Grid.SetColumn(browseButton, 1);

        var dirHint = new TextBlock
        {
            Text = "Si la dejas en blanco se usará la carpeta predeterminada (Descargas\\Drametia).",
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            TextWrapping = TextWrapping.Wrap
        };

        var content = new StackPanel
        {
            Spacing = 0,
            MinWidth = 720
        };
        content.Children.Add(intro);
        content.Children.Add(header);
        content.Children.Add(divider);
        content.Children.Add(list);
        content.Children.Add(divider2);
        content.Children.Add(totalRow);
        content.Children.Add(dirHeader);
        content.Children.Add(dirRow);
        content.Children.Add(dirHint);

        // Default outcome is "declined", so closing the dialog any way other than the accept
        // button returns false.
        var outcome = new MainViewModel.ReceiveConfirmationResult(false, null!);

        var dialog = new ContentDialog
        {
            Title = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    new FontIcon
                    {
                        Glyph = "\uE896",
                        FontSize = 18,
                        Foreground = (Brush)Application.Current.Resources["AccentTextFillColorPrimaryBrush"],
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = $"Confirmar recepción — {metadata.HumanCode}",
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            },
            Content = content,
            XamlRoot = XamlRoot
        };
        // Overriding the dialog's max-width resource lets it grow to 900 instead of the theme
        // limit, matching the 720 minimum of the content.
        dialog.Resources["ContentDialogMaxWidth"] = 900d;
        dialog.MaxWidth = 900;

        var cancelIcon = new FontIcon { Glyph = "\uE711", FontSize = 16 };
        var acceptIcon = new FontIcon { Glyph = "\uE73E", FontSize = 16 };

        var cancelButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    cancelIcon,
                    new TextBlock { Text = "Cancelar" }
                }
            }
        };
        // The dialog uses its own buttons inside the content rather than ContentDialog's built-in
        // ones, so each one closes the dialog explicitly with Hide.
        cancelButton.Click += (_, _) => dialog.Hide();

        var acceptButton = new Button
        {
            Style = (Style)Application.Current.Resources["AccentButtonStyle"],
            VerticalAlignment = VerticalAlignment.Center,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    acceptIcon,
                    new TextBlock { Text = "Recibir archivos" }
                }
            }
        };
        // Blank or whitespace input gives a null folder, meaning the default location, and leaves
        // the stored setting untouched. Otherwise the path is made absolute and saved only if it
        // differs from the stored one ignoring case, so "D:\In" and "d:\in" do not trigger a save.
        acceptButton.Click += (_, _) =>
        {
            var raw = dirBox.Text.Trim();
            string? chosen = raw.Length == 0 ? null : Path.GetFullPath(raw);
            if (chosen is not null && !string.Equals(chosen, settings.DownloadDirectory, StringComparison.OrdinalIgnoreCase))
            {
                settings.DownloadDirectory = chosen;
                Infrastructure.SettingsLoader.Save(settings);
            }

            // Hide ends the awaited ShowAsync below, after which this captured value is returned.
            outcome = new MainViewModel.ReceiveConfirmationResult(true, chosen);
            dialog.Hide();
        };

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
            Children =
            {
                cancelButton,
                acceptButton
            }
        };

        // The action buttons are added last so they sit below the folder hint.
        content.Children.Add(actions);

        await dialog.ShowAsync();
        return outcome;
    }

    /// <summary>
    /// Read-only display model for one list row; all four texts are required at construction.
    /// </summary>
    private sealed class ReceiveConfirmRow
    {
        public required string FileName { get; init; }
        public required string SizeText { get; init; }
        public required string TypeText { get; init; }
        public required string FolderText { get; init; }
    }

    /// <summary>
    /// Header and total row use the same four columns (star, 88, 76, star), so the total size lines
    /// up under the size heading.
    /// </summary>
    private static Grid BuildTableHeader()
    {
        var grid = new Grid
        {
            ColumnSpacing = 12
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var nameHeader = new TextBlock
        {
            Text = "Nombre",
            FontWeight = FontWeights.SemiBold
        };
        var sizeHeader = new TextBlock
        {
            Text = "Tamaño",
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };
        var typeHeader = new TextBlock
        {
            Text = "Tipo",
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };
        var folderHeader = new TextBlock
        {
            Text = "Carpeta",
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };

        grid.Children.Add(nameHeader);
        grid.Children.Add(sizeHeader);
        grid.Children.Add(typeHeader);
        grid.Children.Add(folderHeader);
        Grid.SetColumn(sizeHeader, 1);
        Grid.SetColumn(typeHeader, 2);
        Grid.SetColumn(folderHeader, 3);

        return grid;
    }

    /// <summary>
    /// Puts the count label in the first column and the total size in the 88-wide second column;
    /// the last two columns stay empty.
    /// </summary>
    private static Grid BuildTotalRow(string totalText, string countText)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var label = new TextBlock
        {
            Text = $"Total · {countText}",
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        var value = new TextBlock
        {
            Text = totalText,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };

        grid.Children.Add(label);
        grid.Children.Add(value);
        Grid.SetColumn(value, 1);

        return grid;
    }

    /// <summary>
    /// Shows the extension as typed, e.g. "report.pdf" gives ".pdf", while "README" has none and
    /// gives the generic label.
    /// </summary>
    private static string TypeLabel(string fileName)
    {
        var ext = Path.GetExtension(fileName);
        return string.IsNullOrWhiteSpace(ext) ? "Archivo" : ext;
    }

    /// <summary>
    /// An empty relative path gives an empty cell. A file at the root such as "a.txt" has no
    /// directory part and shows "—". "docs\img\a.png" shows "docs\img".
    /// </summary>
    private static string FolderLabel(string relativePath, string fileName)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) return string.Empty;
        var dir = Path.GetDirectoryName(relativePath);
        return string.IsNullOrWhiteSpace(dir) ? "—" : dir!;
    }

    private void OnOpenLocation(object sender, RoutedEventArgs e)
    {
        // Buttons in item templates inherit the row item as DataContext. Only a history item is
        // forwarded; anything else is ignored.
        if (sender is FrameworkElement { DataContext: HistoryItemViewModel item })
        {
            ViewModel.OpenLocationCommand.Execute(item);
        }
    }

    private void OnCancelFile(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SendFileProgressItemViewModel item })
        {
            ViewModel.CancelFileCommand.Execute(item);
        }
    }

    private void OnModeSelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        if (ViewModel is null) return;
        // Both flags come from the current selection, so if neither known item is selected both
        // become false.
        ViewModel.IsSendSelected = sender.SelectedItem == SendModeItem;
        ViewModel.IsReceiveSelected = sender.SelectedItem == ReceiveModeItem;
    }

    /// <summary>
    /// Opens the native Windows file picker (file-only, multi-select). Once the user finishes
    /// selecting, all chosen files are appended to the send queue.
    /// </summary>
    private async void OnPickFiles(object sender, RoutedEventArgs e)
    {
        // Files picked here are added flat: the relative path is just the file name.
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            ViewMode = PickerViewMode.List
        };
        picker.FileTypeFilter.Add("*");

        var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
        InitializeWithWindow.Initialize(picker, hwnd);

        var files = await picker.PickMultipleFilesAsync();
        // A cancelled picker returns no files and nothing is added.
        if (files is null || files.Count == 0)
        {
            return;
        }

        var entries = new List<Models.TransferFileInfo>();
        foreach (var file in files)
        {
            // Size is read from basic properties and cast from the unsigned value the API returns.
            var info = await file.GetBasicPropertiesAsync();
            entries.Add(new Models.TransferFileInfo
            {
                RelativePath = file.Name,
                FileName = file.Name,
                FullPath = file.Path,
                Size = (long)info.Size
            });
        }

        ViewModel.AddFiles(entries);
    }

    /// <summary>
    /// Opens the native Windows folder picker. Once the user picks a folder, every file inside
    /// is enumerated recursively and appended to the send queue with paths relative to that folder.
    /// </summary>
    private async void OnPickFolder(object sender, RoutedEventArgs e)
    {
        var picker = new FolderPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            ViewMode = PickerViewMode.List
        };
        // The folder picker is given a filter before it is shown.
        picker.FileTypeFilter.Add("*");

        var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
        InitializeWithWindow.Initialize(picker, hwnd);

        var folder = await picker.PickSingleFolderAsync();
        if (folder is null)
        {
            return;
        }

        var entries = new List<Models.TransferFileInfo>();
        // Entries from every subfolder are collected before a single AddFiles call. An empty
        // folder still results in a call with an empty list.
        await EnumerateFolderAsync(folder, folder.Name, entries);

        ViewModel.AddFiles(entries);
    }

    /// <summary>
    /// Appends to a caller-owned list, so a drop with several folders can merge into one batch.
    /// Deep depth returns files from all nested subfolders but no folder entries, and the indexer
    /// is used when available.
    /// </summary>
    private static async Task EnumerateFolderAsync(StorageFolder folder, string rootName, List<Models.TransferFileInfo> result)
    {
        var options = new QueryOptions
        {
            FolderDepth = FolderDepth.Deep,
            IndexerOption = IndexerOption.UseIndexerWhenAvailable
        };

        var query = folder.CreateFileQueryWithOptions(options);
        var files = await query.GetFilesAsync();

        foreach (var file in files)
        {
            // Relative paths are computed against the picked folder, so nested structure survives
            // the transfer.
            var canonical = PathFromRoot(file, rootName, folder);
            var info = await file.GetBasicPropertiesAsync();
            result.Add(new Models.TransferFileInfo
            {
                RelativePath = canonical,
                FileName = file.Name,
                FullPath = file.Path,
                Size = (long)info.Size
            });
        }
    }

    private static string PathFromRoot(StorageFile file, string rootName, StorageFolder rootFolder)
    {
        // Normalises separators before the prefix test. Trimming the root's trailing separator
        // makes "D:\" and "C:\Docs" both work with the +1 skip below.
        var full = file.Path.Replace('/', Path.DirectorySeparatorChar);
        var root = rootFolder.Path.TrimEnd(Path.DirectorySeparatorChar);
        if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            // Example: root "C:\Docs\Photos" and file "C:\Docs\Photos\trip\a.jpg" give
            // "trip\a.jpg". The root folder's own name is not included.
            var relative = full[(root.Length + 1)..];
            return relative;
        }
        // If the file path does not start with the root path, only the bare file name is used.
        return file.Name;
    }

    private void OnSendDropZone_DragOver(object sender, DragEventArgs e)
    {
        // Accepting a copy only when storage items are present makes the drop zone refuse text or
        // other payloads.
        e.AcceptedOperation = e.DataView.Contains(StandardDataFormats.StorageItems)
            ? DataPackageOperation.Copy
            : DataPackageOperation.None;
    }

    private async void OnSendDropZone_Drop(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            return;
        }

        var items = await e.DataView.GetStorageItemsAsync();
        var entries = new List<Models.TransferFileInfo>();

        foreach (var item in items)
        {
            // Dropped files are added flat like picker files, and dropped folders are expanded
            // recursively. Any other storage item kind is skipped.
            if (item is StorageFile file)
            {
                var info = await file.GetBasicPropertiesAsync();
                entries.Add(new Models.TransferFileInfo
                {
                    RelativePath = file.Name,
                    FileName = file.Name,
                    FullPath = file.Path,
                    Size = (long)info.Size
                });
                continue;
            }

            if (item is StorageFolder folder)
            {
                await EnumerateFolderAsync(folder, folder.Name, entries);
            }
        }

        // Unlike the folder picker, a drop that yields nothing does not call AddFiles.
        if (entries.Count > 0)
        {
            ViewModel.AddFiles(entries);
        }
    }
}
