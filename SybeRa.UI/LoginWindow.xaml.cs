/*
 * A WPF dialog that enrolls this machine with the license server using an email and password, then
 * keeps the returned device token so later sessions stay licensed. On open it looks up any saved
 * login for the configured server. With none, it asks for a device name; with one, it shows the
 * signed-in email and fills it in. Signing in sends the email, password, machine hash and device
 * name, and on success stores the token, sets Status and closes with a true DialogResult. Each
 * method runs inside the language captured at construction, while _busy and _closed keep requests
 * from overlapping and from touching a closed window.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SybeRa.Core;

namespace SybeRa;

/// <summary>Sign into the license server once, and this machine stays licensed.</summary>
public partial class LoginWindow : Window
{
    private readonly PluginSettings _settings;
    private readonly ServerClient _client;
    private readonly IDeviceTokenStore _store;
    /// <summary>
    /// Set by a field initializer, which runs before the constructor body, so the language is fixed
    /// before InitializeComponent builds any text.
    /// </summary>
    private readonly Language _screenLanguage = UiText.CurrentLanguage;
    // A device enrolls under a NAME it states once, so the grant says which machine this is.
    private bool _askDeviceName;
    /// <summary>
    /// True while a registration request is in flight. Login and logout both return early while it
    /// is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set by the Closed handler. Code that resumes after an await checks it before saving anything
    /// or touching controls.
    /// </summary>
    private bool _closed;

    // The language this screen was built in, taken once, before any of its text is built.
    internal Language ScreenLanguage => _screenLanguage;

    public LoginWindow()
        : this(Session.Settings, new DpapiDeviceTokenStore())
    {
        using (UiText.Use(_screenLanguage)) { }
    }

    /// <summary>
    /// When http is null the client comes from Session.CreateClient; otherwise it is built on the
    /// given HttpClient and the configured server URL.
    /// </summary>
    internal LoginWindow(PluginSettings settings, IDeviceTokenStore store, HttpClient? http = null)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        WindowLanguage.SetScreen(this, _screenLanguage);

        InitializeComponent();
        _settings = settings;
        _store = store;
        _client = http == null
            ? Session.CreateClient(_settings)
            : new ServerClient(http, _settings.ServerUrl);

        // Revalidates on each keystroke, so the login button is enabled only while the name passes
        // DeviceNameInput.
        DeviceNameBox.TextChanged += (_, _) => UpdateDeviceNameValidation();

        ShowCurrent();
        Closed += (_, _) => _closed = true;
        // When ShowCurrent has filled in a saved email, focus goes straight to the password.
        Loaded += (_, _) =>
        {
            if (EmailBox.Text.Length == 0) EmailBox.Focus();
            else PasswordBox.Focus();
        };
    }

    /// <summary>Set only after a successful sign-in.</summary>
    public DeviceStatus? Status { get; private set; }

    private void ShowCurrent()
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        var saved = DeviceLogin.ForServer(_store, _settings.ServerUrl);
        // No saved login for this server URL means this machine is not enrolled with it yet, so a
        // device name must be stated.
        _askDeviceName = saved == null;
        DeviceNamePanel.Visibility = _askDeviceName ? Visibility.Visible : Visibility.Collapsed;
        DeviceLabel.Text = _askDeviceName
            ? UiText.Get("LoginWindowxaml.Text001")
            : UiText.Format("LoginWindowxaml.Text002", [MachineIdentity.DeviceName]);
        UpdateDeviceNameValidation();

        if (saved == null)
        {
            CurrentPanel.Visibility = Visibility.Collapsed;
            return;
        }
        CurrentPanel.Visibility = Visibility.Visible;
        CurrentLabel.Text = UiText.Format("LoginWindowxaml.Text003", [saved.Email]);
        EmailBox.Text     = saved.Email;
    }

    // ── Events ───────────────────────────────────────────────────────────────

    private async void OnLoginClick(object sender, System.Windows.RoutedEventArgs e)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        await LoginAsync();
    }

    internal async Task LoginAsync()
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        // Guards against a second click starting a parallel registration.
        if (_busy) return;
        if (_askDeviceName)
        {
            var nameError = DeviceNameInput.Error(DeviceNameBox.Text);
            if (nameError != null)
            {
                ShowError(nameError);
                DeviceNameBox.Focus();
                return;
            }
        }

        // The validator checks the raw text, but the trimmed text is what gets sent. An enrolled
        // machine reuses its known device name.
        var deviceName = _askDeviceName ? DeviceNameBox.Text.Trim() : MachineIdentity.DeviceName;
        var email      = EmailBox.Text.Trim();
        var password   = PasswordBox.Password;
        if (email.Length == 0 || password.Length == 0)
        {
            ShowError(UiText.Get("LoginWindowxaml.Text004"));
            return;
        }

        SetBusy(true);
        try
        {
            var reg = await _client.RegisterDeviceAsync(email, password,
                MachineIdentity.MachineHash(), deviceName);
            // If the window closed during the request, the token is dropped and nothing is saved.
            if (_closed) return;

            // Saves the email the server granted when it is non-empty. For example, an empty
            // UserEmail falls back to the typed email.
            _store.Save(new SavedLogin(reg.DeviceToken, reg.Device.UserEmail is { Length: > 0 } granted ? granted : email, _settings.ServerUrl));
            Status = reg.Device;
            PasswordBox.Clear();
            // Setting DialogResult closes a window shown with ShowDialog.
            DialogResult = true;
        }
        catch (ServerException ex) { ShowFailure(ServerGuidance.Compose(ex, _settings.SiteUrl)); }
        catch (Exception ex)       { ShowFailure(UiText.Format("LoginWindowxaml.Text005", [ex.GetType().Name])); }
        finally { if (!_closed) SetBusy(false); }
    }

    private void ShowFailure(string message)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        if (_closed) return;             // Not ours to show once the window is gone.

        // The password is cleared after each failure, so a retry must type it again.
        PasswordBox.Clear();
        ShowError(message);
    }

    private void OnLogoutClick(object sender, System.Windows.RoutedEventArgs e)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        if (_busy) return;
        // When Clear reports failure, the saved login is kept and the panels are left unchanged.
        if (!_store.Clear())
        {
            ShowError(UiText.Get("LoginWindowxaml.Text006"));
            return;
        }
        // Rebuilds the panels, which now ask for a device name again because no login is saved.
        ShowCurrent();
        StatusText.Foreground = AerialVisuals.Brush(this, "ActiveBrush");
        StatusText.Text       = UiText.Get("LoginWindowxaml.Text007");
    }

    private void OnOpenSiteClick(object sender, System.Windows.RoutedEventArgs e)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        try
        {
            // UseShellExecute lets the shell open the URL in its default handler.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(_settings.SiteUrl.ToString()) { UseShellExecute = true });
        }
        catch (Exception) { ShowError(UiText.Format("LoginWindowxaml.Text008", [_settings.SiteUrl])); }
    }

    private void SetBusy(bool busy)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        _busy = busy;
        UpdateDeviceNameValidation();
        LogoutButton.IsEnabled  = !busy;
        EmailBox.IsEnabled      = !busy;
        PasswordBox.IsEnabled   = !busy;
        DeviceNameBox.IsEnabled = !busy;
        Cursor                  = busy ? Cursors.Wait : null;
        Spinner.Visibility      = busy ? Visibility.Visible : Visibility.Collapsed;
        // Status text is set only on entering busy. On leaving, whatever ShowError or ShowFailure
        // wrote stays visible.
        if (busy) StatusText.Foreground = AerialVisuals.Brush(this, "ActiveBrush");
        if (busy) StatusText.Text = UiText.Get("LoginWindowxaml.Text009");
    }

    private void UpdateDeviceNameValidation()
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        var error = _askDeviceName ? DeviceNameInput.Error(DeviceNameBox.Text) : null;
        DeviceNameErrorText.Text       = error ?? "";
        DeviceNameErrorText.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
        // When no device name is asked, error is null, so only _busy decides.
        LoginButton.IsEnabled          = !_busy && error == null;
    }

    private void ShowError(string message)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        StatusText.Foreground = AerialVisuals.Brush(this, "ErrorBrush");
        StatusText.Text       = message;
    }
}
