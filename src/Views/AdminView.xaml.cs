/*
 * Code-behind for an administrator's user-management control. It resolves its view model from the
 * app's service provider and refreshes the user list whenever the control loads. Each row button
 * opens a ContentDialog built in code, either a confirmation or a small form, and then calls the
 * matching view-model method. Row handlers read the clicked element's DataContext as an
 * AdminUserRow and return early when it isn't one or is the signed-in user. Dialogs take their
 * XamlRoot from this control, so they can only be shown while it is in the visual tree.
 */
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Drametia.Infrastructure;
using Drametia.ViewModels;

namespace Drametia.Views;

/// <summary>
/// Gestión de usuarios (ventana exclusiva del administrador).
/// </summary>
public sealed partial class AdminView : UserControl
{
    public AdminViewModel ViewModel { get; }

    public AdminView()
    {
        AppLogger.Info("AdminView: resolviendo AdminViewModel.");
        // The view model is resolved before InitializeComponent and then also set as DataContext,
        // so code-behind and bindings use the same instance.
        ViewModel = (AdminViewModel)App.Services.GetService(typeof(AdminViewModel))!;
        InitializeComponent();
        DataContext = ViewModel;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Loaded fires every time the control enters the visual tree, so the list is reloaded on each
    /// return to this view, not just the first.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e) => await ViewModel.RefreshAsync();

    private async void OnNewUser(object sender, RoutedEventArgs e)
    {
        var usernameBox = new TextBox { PlaceholderText = "p. ej. juan" };
        var passwordBox = new PasswordBox { PlaceholderText = "Contraseña (mín. 8 caracteres)" };
        var roleBox = new ComboBox { Header = "Rol", SelectedIndex = 0 };
        roleBox.Items.Add("Usuario");
        roleBox.Items.Add("Administrador");
        var devicesCheck = new CheckBox { Content = "Dispositivos en esta red WiFi", IsChecked = false };
        var toolsCheck = new CheckBox { Content = "Herramientas (Ejemplos y Fotos)", IsChecked = false };
        // This first call syncs the checkboxes with the default index 0 ("Usuario") before any
        // SelectionChanged has fired.
        UpdatePermissionVisibility(roleBox, devicesCheck, toolsCheck);
        roleBox.SelectionChanged += (_, _) => UpdatePermissionVisibility(roleBox, devicesCheck, toolsCheck);
        var error = ErrorBlock();

        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(new TextBlock { Text = "Nombre de usuario" });
        content.Children.Add(usernameBox);
        content.Children.Add(new TextBlock { Text = "Contraseña" });
        content.Children.Add(passwordBox);
        content.Children.Add(roleBox);
        content.Children.Add(new TextBlock { Text = "Permisos (solo para rol 'Usuario')", Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["BodyStrongTextBlockStyle"] });
        content.Children.Add(devicesCheck);
        content.Children.Add(toolsCheck);
        content.Children.Add(error);

        var dialog = new ContentDialog
        {
            Title = "Nuevo usuario",
            Content = content,
            PrimaryButtonText = "Crear",
            CloseButtonText = "Cancelar",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        // Setting args.Cancel keeps the dialog open so the message in the error block is visible.
        // Checks run in order and stop at the first failure: a blank username with a 5-character
        // password shows only the username message.
        dialog.PrimaryButtonClick += (s, args) =>
        {
            if (string.IsNullOrWhiteSpace(usernameBox.Text))
            {
                error.Text = "Indica un nombre de usuario.";
                args.Cancel = true;
                return;
            }
            // Only the character count is checked, so "abcdefgh" passes.
            if (passwordBox.Password.Length < 8)
            {
                error.Text = "La contraseña debe tener al menos 8 caracteres.";
                args.Cancel = true;
            }
        };

        // Only the Crear button continues; Cancelar or Escape returns without creating anything.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        // Index 1 maps to "admin"; index 0 maps to "user".
        var role = roleBox.SelectedIndex == 1 ? "admin" : "user";
        var permissions = new List<string>();
        // Admins always get an empty permission list, whatever the checkboxes held.
        if (role == "user")
        {
            if (devicesCheck.IsChecked == true) permissions.Add("devices");
            if (toolsCheck.IsChecked == true) permissions.Add("tools");
        }
        
        // The username is trimmed here. Validation used IsNullOrWhiteSpace, so the trimmed value
        // is never empty. The password is passed exactly as typed.
        await ViewModel.CreateUserAsync(usernameBox.Text.Trim(), passwordBox.Password, role, permissions);
    }

    /// <summary>
    /// Switching to admin also unchecks both boxes, so switching back to user shows them cleared
    /// rather than keeping earlier choices.
    /// </summary>
    private static void UpdatePermissionVisibility(ComboBox roleBox, CheckBox devicesCheck, CheckBox toolsCheck)
    {
        if (roleBox.SelectedIndex == 1) // Admin
        {
            devicesCheck.Visibility = toolsCheck.Visibility = Visibility.Collapsed;
            devicesCheck.IsChecked = toolsCheck.IsChecked = false;
        }
        else
        {
            devicesCheck.Visibility = toolsCheck.Visibility = Visibility.Visible;
        }
    }

    private async void OnToggleDisabled(object sender, RoutedEventArgs e)
    {
        // IsCurrentUser blocks this action on the signed-in account; the same guard appears in
        // every row handler.
        if ((sender as FrameworkElement)?.DataContext is not AdminUserRow row || row.IsCurrentUser)
            return;

        // Title, text and button label all follow the row's current Disabled state. Close is the
        // default button, so pressing Enter cancels rather than applying the change.
        var confirm = new ContentDialog
        {
            Title = row.Disabled ? $"Habilitar '{row.Username}'?" : $"Deshabilitar '{row.Username}'?",
            Content = row.Disabled
                ? "Podrá volver a iniciar sesión."
                : "Las sesiones activas se cerrarán y ya no podrá iniciar sesión hasta que se le habilite.",
            PrimaryButtonText = row.Disabled ? "Habilitar" : "Deshabilitar",
            CloseButtonText = "Cancelar",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
            return;
        // The new state is the negation of the current one: a disabled row becomes enabled and the
        // other way round.
        await ViewModel.SetDisabledAsync(row, !row.Disabled);
    }

    private async void OnSavePermissions(object sender, RoutedEventArgs e)
    {
        // Admin rows are skipped because permissions are only offered for the "user" role.
        if ((sender as FrameworkElement)?.DataContext is not AdminUserRow row || row.IsCurrentUser || row.Role == "admin")
            return;

        // Only an empty permission list asks for confirmation. A non-empty list is saved directly
        // from the row's current state.
        if (row.ToPermissionList().Count == 0)
        {
            var confirm = new ContentDialog
            {
                Title = $"Quitar todos los permisos a '{row.Username}'?",
                Content = "Solo verá el menú 'Transferencias'. Puede seguir siendo un usuario válido.",
                PrimaryButtonText = "Quitar",
                CloseButtonText = "Cancelar",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };
            if (await confirm.ShowAsync() != ContentDialogResult.Primary)
                return;
        }
        await ViewModel.SetPermissionsAsync(row);
    }

    private async void OnToggleRole(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not AdminUserRow row || row.IsCurrentUser)
            return;

        // Any role other than "admin" counts as a plain user and is offered promotion; an "admin"
        // row is offered demotion.
        var promote = row.Role != "admin";
        var confirm = new ContentDialog
        {
            Title = promote ? $"Promover '{row.Username}' a administrador?" : $"Degradar '{row.Username}' a usuario?",
            Content = promote
                ? "Podrá gestionar usuarios en esta ventana."
                : "Perderá el acceso a la gestión de usuarios.",
            PrimaryButtonText = promote ? "Promover" : "Degradar",
            CloseButtonText = "Cancelar",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
            return;
        await ViewModel.SetRoleAsync(row, promote);
    }

    private async void OnResetPassword(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not AdminUserRow row || row.IsCurrentUser)
            return;

        var passwordBox = new PasswordBox { PlaceholderText = "Nueva contraseña (mín. 8)" };
        var confirmBox = new PasswordBox { PlaceholderText = "Repite la contraseña" };
        var error = ErrorBlock();

        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(new TextBlock { Text = $"Nueva contraseña para '{row.Username}'." });
        content.Children.Add(passwordBox);
        content.Children.Add(confirmBox);
        content.Children.Add(error);

        var dialog = new ContentDialog
        {
            Title = "Restablecer contraseña",
            Content = content,
            PrimaryButtonText = "Guardar",
            CloseButtonText = "Cancelar",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        // Length is checked before the match: "abc" typed in both boxes shows the length message,
        // not the mismatch one.
        dialog.PrimaryButtonClick += (s, args) =>
        {
            if (passwordBox.Password.Length < 8)
            {
                error.Text = "La contraseña debe tener al menos 8 caracteres.";
                args.Cancel = true;
                return;
            }
            if (passwordBox.Password != confirmBox.Password)
            {
                error.Text = "Las contraseñas no coinciden.";
                args.Cancel = true;
            }
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;
        // Only the first box's value is sent; by this point the validation has ensured it equals
        // the confirmation box.
        await ViewModel.ResetPasswordAsync(row, passwordBox.Password);
    }

    private async void OnToggleForceChange(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not AdminUserRow row || row.IsCurrentUser)
            return;

        // The requested flag is the opposite of the row's current MustChangePassword, so the same
        // button both sets and clears it.
        var force = !row.MustChangePassword;
        var dialog = new ContentDialog
        {
            Title = force
                ? $"Forzar cambio de contraseña a '{row.Username}'?"
                : $"Quitar el cambio forzado a '{row.Username}'?",
            Content = force
                ? "En el próximo inicio de sesión se le pedirá elegir una contraseña nueva."
                : "Ya no se le pedirá cambiar la contraseña en el próximo inicio de sesión.",
            PrimaryButtonText = force ? "Forzar" : "Quitar",
            CloseButtonText = "Cancelar",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;
        await ViewModel.ForceChangePasswordAsync(row, force);
    }

    private async void OnDelete(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not AdminUserRow row || row.IsCurrentUser)
            return;

        // Close is the default so Enter cannot trigger the permanent deletion by accident.
        var confirm = new ContentDialog
        {
            Title = $"Eliminar '{row.Username}'?",
            Content = "La cuenta se eliminará de forma permanente. Esta acción no se puede deshacer.",
            PrimaryButtonText = "Eliminar",
            CloseButtonText = "Cancelar",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
            return;
        await ViewModel.DeleteUserAsync(row);
    }

    /// <summary>
    /// A new TextBlock is created on each call because an element can belong to only one parent,
    /// and every dialog needs its own. The text starts empty and only appears once a validation
    /// check sets it; the fully opaque red foreground makes it read as an error.
    /// </summary>
    private static TextBlock ErrorBlock() => new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 231, 76, 60))
    };
}
