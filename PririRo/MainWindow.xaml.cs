/*
 * Runs the main window of a payroll client. A sidebar switches among five panels through
 * ShowPanel, and each panel's handlers read form fields, call ApiClient endpoints and then show
 * the result or a message box. On load the window fills the dashboard, the employee grid and the
 * drawer dropdowns. It then downloads, verifies and reflection-loads tool plugins and starts a
 * 15-second timer that asks the API about newer plugin versions. Window fields hold the shared
 * state: loaded plugins, the last plugin error, the profile, the 2FA flag, the employee under edit
 * and the grade list.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;
using PririRo.Contracts;

namespace PririRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the last plugin failure message, set by SyncAndLoadPlugins or
        /// CheckForUpdatesSilent and cleared only after a successful load.
        /// GetPluginUnavailableMessage shows it when a shortcut finds no matching plugin.
        /// </summary>
        private string? _pluginLoadError;
        /// <summary>
        /// Created in InitializeUpdateTimer, which runs last in Window_Loaded, so it stays null if
        /// loading never gets that far. The null-conditional stop in Window_Closed allows for that.
        /// </summary>
        private DispatcherTimer? _updateTimer;
        /// <summary>
        /// Holds the profile last read from the API. Its Id takes precedence over
        /// AppConfig.CompanyId when the profile is saved, and saving does not refresh it.
        /// </summary>
        private CompanyProfileDto? _currentProfile;
        /// <summary>
        /// Caches the server's 2FA state, because the toggle button requests its opposite. It
        /// starts false, so a click before the status has loaded asks the server to enable 2FA.
        /// </summary>
        private bool _isTwoFactorEnabled = false;
        private EmployeeDto? _editingEmployee;
        /// <summary>
        /// The handler is kept in a field so that Window_Closed can remove the exact same delegate
        /// instance. A freshly written lambda at removal time would not match and would stay
        /// subscribed.
        /// </summary>
        private Action? _navigateToSupport;
        /// <summary>
        /// One list instance serves the whole window lifetime and is also lstPlugins' ItemsSource.
        /// SyncAndLoadPlugins therefore clears and refills it in place, then rebinds the list box.
        /// </summary>
        private readonly List<IToolPlugin> _loadedPlugins = new List<IToolPlugin>();
        /// <summary>
        /// Holds the latest payment structures from LoadDrawerDropdowns. The job-title combo and
        /// the assignment combo share this instance as their ItemsSource.
        /// </summary>
        private List<PaymentStructureDto> _gradesList = new List<PaymentStructureDto>();

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads each area one after another. Every awaited loader catches its own exceptions, and
        /// plugin sync runs with throwOnError false, so a failing endpoint only shows or logs an
        /// error and the next step still runs. The update timer starts after the plugin load, so
        /// even its first check reports the versions that are actually loaded.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lblUser.Text = AppConfig.AuthUser;

            // Initialize bank dropdown list options
            cmbEmpBank.ItemsSource = new List<string>
            {
                "Access Bank",
                "Guaranty Trust Bank (GTB)",
                "Zenith Bank",
                "United Bank for Africa (UBA)",
                "First Bank of Nigeria",
                "Fidelity Bank",
                "Union Bank",
                "Sterling Bank",
                "Wema Bank",
                "Stanbic IBTC Bank",
                "Ecobank",
                "KeyStone Bank",
                "Polaris Bank"
            };
            // Preselects the first bank, so a new employee gets a bank unless the user picks
            // another. BtnSaveStaff_Click also falls back to this same first name when the bank
            // text is blank.
            cmbEmpBank.SelectedIndex = 0;

            await RefreshDashboard();
            await RefreshEmployees();
            await LoadDrawerDropdowns();
            // throwOnError false keeps a plugin failure from interrupting window load. The failure
            // is recorded in _pluginLoadError, logged, and shown on the update button instead.
            await SyncAndLoadPlugins(throwOnError: false);
            InitializeUpdateTimer();

            // Register support navigation handler; Window_Closed removes it again.
            _navigateToSupport = () =>
            {
                // Matching is case-sensitive and takes the first plugin whose name contains either
                // word. Setting SelectedItem raises LstPlugins_SelectionChanged, which hosts that
                // plugin's view. If no such plugin is loaded, the request does nothing.
                var supportPlugin = _loadedPlugins.FirstOrDefault(x => x.Name.Contains("Support") || x.Name.Contains("Help"));
                if (supportPlugin != null)
                {
                    lstPlugins.SelectedItem = supportPlugin;
                }
            };
            // The handler is attached before Start, so it is already in place when the
            // notification service begins running.
            NotificationService.Instance.OnNavigateToSupport += _navigateToSupport;
            NotificationService.Instance.Start();
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            // A closed window stops its update checks and the support poll, and drops its handler,
            // so nothing keeps calling the API or holding the window after logout. The next
            // main window starts both again.
            _updateTimer?.Stop();
            NotificationService.Instance.OnNavigateToSupport -= _navigateToSupport;
            NotificationService.Instance.Stop();
        }

        private void InitializeUpdateTimer()
        {
            // A DispatcherTimer raises Tick on the UI thread, so CheckForUpdatesSilent can change
            // btnUpdatePlugins directly without dispatching.
            _updateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(15)
            };
            // CheckForUpdatesSilent catches every exception itself, so a failed periodic check
            // only changes the button and never escapes into the dispatcher.
            _updateTimer.Tick += async (s, ev) =>
            {
                // Silently check for server plugin updates in the background
                await CheckForUpdatesSilent();
            };
            _updateTimer.Start();
        }

        private void BtnDashboard_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(panelDashboard, "Dashboard");
        }

        private async void BtnEmployees_Click(object sender, RoutedEventArgs e)
        {
            // Reloads the dropdowns on every visit, so departments, employees and grades changed
            // since the last visit appear in the drawer forms.
            ShowPanel(panelEmployees, "Employees");
            await LoadDrawerDropdowns();
        }

        private async void BtnSecurity_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(panelSecurity, "Security & Two-Factor Authentication");
            // Reads the status each time the panel opens, which refreshes _isTwoFactorEnabled
            // before the toggle button can be used.
            await LoadSecurityStatus();
        }

        private void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            // Only an explicit Yes logs out; any other answer keeps the session and the window.
            if (MessageBox.Show("Are you sure you want to log out of CarePay Client?", "Confirm Logout", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Clears the token in both AppConfig and ApiClient, so no later request from
                // either place carries the old session.
                AppConfig.AuthToken = "";
                ApiClient.ClearAuthToken();
                
                // The login window is shown before this one closes. Closing raises Window_Closed,
                // which stops the update timer and the notification service.
                var loginWindow = new LoginWindow();
                loginWindow.Show();
                this.Close();
            }
        }

        /// <summary>
        /// Collapses all five panels and then shows the requested one, so exactly one is visible. A
        /// new panel must be added to this list, or it would stay visible next to the others.
        /// </summary>
        private void ShowPanel(FrameworkElement activePanel, string headerTitle)
        {
            panelDashboard.Visibility = Visibility.Collapsed;
            panelEmployees.Visibility = Visibility.Collapsed;
            panelPlugins.Visibility = Visibility.Collapsed;
            panelSecurity.Visibility = Visibility.Collapsed;
            panelCompanyProfile.Visibility = Visibility.Collapsed;

            activePanel.Visibility = Visibility.Visible;
            txtActiveHeader.Text = headerTitle;
        }

        private async void BtnCompanyProfile_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(panelCompanyProfile, "Company Profile & Statutory Tax Settings");
            await LoadCompanyProfileAsync();
        }

        /// <summary>
        /// Fills the profile form from the API. A null profile leaves the form as it was, and any
        /// exception is shown as a warning rather than rethrown, so callers never see it.
        /// </summary>
        private async Task LoadCompanyProfileAsync()
        {
            try
            {
                var profile = await ApiClient.GetAsync<CompanyProfileDto>("api/companies/profile");
                if (profile != null)
                {
                    _currentProfile = profile;
                    txtCompName.Text = profile.Name ?? "";
                    txtCompRegNo.Text = profile.RegistrationNumber ?? "";
                    txtCompTaxNo.Text = profile.TaxNumber ?? "";
                    txtCompContactPerson.Text = profile.ContactPerson ?? "";
                    txtCompContactPhone.Text = profile.ContactPhone ?? "";
                    txtCompContactEmail.Text = profile.ContactEmail ?? "";
                    txtCompAddress.Text = profile.Address ?? "";
                    // A blank currency or country shows a default value in the text box. That
                    // value is then sent as real data on the next save.
                    txtCompCurrency.Text = string.IsNullOrWhiteSpace(profile.Currency) ? "NGN" : profile.Currency;
                    txtCompCountry.Text = string.IsNullOrWhiteSpace(profile.Country) ? "Nigeria" : profile.Country;
                    ShowCompanyLogo(profile.LogoDataUrl);

                    // A blank virtual account number shows "Not configured", and a blank bank
                    // shows a fixed default bank label instead.
                    lblCompVANumber.Text = !string.IsNullOrWhiteSpace(profile.VirtualAccountNumber) ? profile.VirtualAccountNumber : "Not configured";
                    lblCompVABank.Text = !string.IsNullOrWhiteSpace(profile.VirtualAccountBank) ? profile.VirtualAccountBank : "Providus Bank";
                    // The N2 format uses the current culture. For example, 1234567.5 shows as
                    // "1,234,567.50" under a culture that groups digits with commas.
                    lblCompWallet.Text = $"NGN {profile.WalletBalance:N2}";

                    // Compliance is judged only by whether TaxNumber holds non-whitespace text.
                    // The number's format is not checked.
                    UpdateTaxStatusUI(!string.IsNullOrWhiteSpace(profile.TaxNumber), profile.TaxNumber);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load company profile:\n" + ex.Message, "Profile Load Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Switches the badge, notice title, notice body and their colours between two fixed
        /// states. taxNo is shown only in the compliant title, and the caller decides hasTaxNumber
        /// separately.
        /// </summary>
        private void UpdateTaxStatusUI(bool hasTaxNumber, string? taxNo)
        {
            if (hasTaxNumber)
            {
                txtTaxComplianceBadge.Text = "Tax Status: Compliant (TIN Active)";
                badgeTaxCompliance.Background = new SolidColorBrush(Color.FromRgb(6, 95, 70));
                txtTaxComplianceBadge.Foreground = new SolidColorBrush(Color.FromRgb(52, 211, 153));

                txtTaxNoticeTitle.Text = $"✓ Tax Number Active: {taxNo}";
                txtTaxNoticeTitle.Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52));
                txtTaxNoticeBody.Text = "Your statutory Tax Identification Number (TIN) is configured and active. Income Tax (PAYE) deductions are eligible for statutory tax remittance and institutional ledger settlement.";
                txtTaxNoticeBody.Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52));
                boxTaxNotice.Background = new SolidColorBrush(Color.FromRgb(240, 253, 244));
                boxTaxNotice.BorderBrush = new SolidColorBrush(Color.FromRgb(187, 247, 208));
            }
            else
            {
                txtTaxComplianceBadge.Text = "⚠️ Tax Status: Pending TIN";
                badgeTaxCompliance.Background = new SolidColorBrush(Color.FromRgb(146, 64, 14));
                txtTaxComplianceBadge.Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36));

                txtTaxNoticeTitle.Text = "⚠️ Action Required: Tax Number (TIN) Not Yet Configured";
                txtTaxNoticeTitle.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
                txtTaxNoticeBody.Text = "Tax Number (TIN) is optional during registration, but is required whenever statutory Income Tax (PAYE) deductions are remitted. Please enter your Tax Identification Number (TIN) above and click 'Save Profile & Settings'.";
                txtTaxNoticeBody.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
                boxTaxNotice.Background = new SolidColorBrush(Color.FromRgb(254, 243, 199));
                boxTaxNotice.BorderBrush = new SolidColorBrush(Color.FromRgb(253, 230, 138));
            }
        }

        /// <summary>
        /// Name, RC number, contact person, phone and email must be non-empty after trimming. Tax
        /// number, address, currency and country may be empty. Each failed check returns before any
        /// request is sent.
        /// </summary>
        private async void BtnSaveCompanyProfile_Click(object sender, RoutedEventArgs e)
        {
            var name = txtCompName.Text.Trim();
            var rc = txtCompRegNo.Text.Trim();
            var taxNo = txtCompTaxNo.Text.Trim();
            var cperson = txtCompContactPerson.Text.Trim();
            var cphone = txtCompContactPhone.Text.Trim();
            var cemail = txtCompContactEmail.Text.Trim();
            var addr = txtCompAddress.Text.Trim();
            var cur = txtCompCurrency.Text.Trim();
            var country = txtCompCountry.Text.Trim();

            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Company Name is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrEmpty(rc))
            {
                MessageBox.Show("Company Registration / RC Number is compulsory and cannot be empty.", "RC Number Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrEmpty(cperson) || string.IsNullOrEmpty(cphone) || string.IsNullOrEmpty(cemail))
            {
                MessageBox.Show("Primary Contact Person Name, Phone Number, and Contact/2FA Email are compulsory.", "Contact Information Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The button stays disabled during the request and the finally block re-enables it,
            // which blocks double submits. The old success message is hidden first, so it cannot
            // linger after a failed save.
            btnSaveCompanyProfile.IsEnabled = false;
            txtCompProfileMsg.Visibility = Visibility.Collapsed;

            try
            {
                // The Id comes from the loaded profile, falling back to the company id in
                // AppConfig when the profile was never loaded.
                var updateReq = new CompanyProfileUpdateDto
                {
                    Id = _currentProfile?.Id ?? AppConfig.CompanyId,
                    Name = name,
                    RegistrationNumber = rc,
                    TaxNumber = taxNo,
                    ContactPerson = cperson,
                    ContactPhone = cphone,
                    ContactEmail = cemail,
                    Address = addr,
                    Currency = cur,
                    Country = country
                };

                // The response body is ignored. Any thrown error goes to the catch block, so the
                // success message and badge update run only after the request completes.
                await ApiClient.PutAsync<object>("api/companies/profile", updateReq);
                
                txtCompProfileMsg.Text = "✓ Company profile, contact person, and tax credentials saved successfully!";
                txtCompProfileMsg.Visibility = Visibility.Visible;
                // The badge follows the entered value without reloading. For example, clearing the
                // TIN and saving switches straight to the pending state.
                UpdateTaxStatusUI(!string.IsNullOrWhiteSpace(taxNo), taxNo);

                MessageBox.Show("Company profile, contact information, and Tax Identification Number (TIN) updated successfully!", "Profile Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to update company profile:\n" + ex.Message, "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnSaveCompanyProfile.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reads the chosen image, sends it as Base64 together with its content type, and displays
        /// the data URL the API returns.
        /// </summary>
        private async void BtnUploadCompanyLogo_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select company logo",
                Filter = "Supported images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
                Multiselect = false
            };

            // ShowDialog returns bool?, so a cancelled or closed dialog (false or null) ends the
            // handler.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            var file = new FileInfo(dialog.FileName);
            // Accepts sizes from 1 to 524,288 bytes. A 600 KB file has 614,400 bytes and is
            // rejected. An empty file is rejected too, with the same message.
            if (file.Length <= 0 || file.Length > 512L * 1024L)
            {
                MessageBox.Show("Company logo must not exceed 512 KB.", "Invalid Logo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var extension = file.Extension.ToLowerInvariant();
            // The dialog filter allows only png, jpg and jpeg, so every extension other than .png
            // maps to image/jpeg. ".PNG" still matches because the extension was lowercased first.
            var contentType = extension == ".png" ? "image/png" : "image/jpeg";

            try
            {
                btnUploadCompanyLogo.IsEnabled = false;
                var bytes = await File.ReadAllBytesAsync(dialog.FileName);
                var response = await ApiClient.PostAsync<CompanyLogoResponse>(
                    "api/companies/profile/logo",
                    new { ContentType = contentType, Base64 = Convert.ToBase64String(bytes) });

                // A null response or a missing URL clears the image through ShowCompanyLogo, yet
                // the success message below is still shown.
                ShowCompanyLogo(response?.LogoDataUrl);
                MessageBox.Show("Company logo uploaded successfully.", "Logo Updated", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to upload company logo:\n" + ex.Message, "Logo Upload Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnUploadCompanyLogo.IsEnabled = true;
            }
        }

        private async void BtnRemoveCompanyLogo_Click(object sender, RoutedEventArgs e)
        {
            // Removal happens only after the user confirms with Yes.
            if (MessageBox.Show("Remove the company logo from future payslips?", "Remove Logo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                await ApiClient.DeleteAsync<object>("api/companies/profile/logo");
                // The local image is cleared only after the delete call returns. On an error the
                // old logo stays visible.
                imgCompanyLogo.Source = null;
                MessageBox.Show("Company logo removed.", "Logo Removed", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to remove company logo:\n" + ex.Message, "Logo Removal Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Decodes a data URL into a frozen bitmap for the logo image. Everything after the first
        /// comma is treated as Base64; for example, "data:image/png;base64,AAAA" yields "AAAA".
        /// </summary>
        private void ShowCompanyLogo(string? dataUrl)
        {
            try
            {
                // Without a comma there is no payload to decode, so the image is cleared.
                if (string.IsNullOrWhiteSpace(dataUrl) || !dataUrl.Contains(','))
                {
                    imgCompanyLogo.Source = null;
                    return;
                }

                var base64 = dataUrl[(dataUrl.IndexOf(',') + 1)..];
                var bytes = Convert.FromBase64String(base64);
                using var stream = new MemoryStream(bytes);
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad makes EndInit read the whole stream at once. The using declaration can
                // therefore dispose the stream afterwards without the bitmap needing it later.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                // Freezing makes the bitmap immutable, so WPF can use it from any thread.
                image.Freeze();
                imgCompanyLogo.Source = image;
            }
            catch
            {
                // Invalid Base64 or an image that cannot be decoded leaves the logo empty instead
                // of throwing out of the method.
                imgCompanyLogo.Source = null;
            }
        }

        /// <summary>
        /// Shows a placeholder while waiting. A null status leaves the placeholder in place. On an
        /// error, _isTwoFactorEnabled keeps its previous value.
        /// </summary>
        private async Task LoadSecurityStatus()
        {
            try
            {
                txtCurrent2FAStatus.Text = "Checking status...";
                var status = await ApiClient.GetAsync<TwoFactorStatusResponse>("api/auth/2fa/status");
                if (status != null)
                {
                    _isTwoFactorEnabled = status.TwoFactorEnabled;
                    Update2FAUI(status.TwoFactorEnabled, status.Email);
                }
            }
            catch
            {
                txtCurrent2FAStatus.Text = "Status: Error loading";
                txtSecurityBadge.Text = "2FA: Error";
            }
        }

        /// <summary>
        /// Sets the status text, badge and toggle button for one of two states. The email hint
        /// changes only when an email is given, so a blank email keeps the previous hint.
        /// </summary>
        private void Update2FAUI(bool enabled, string email)
        {
            if (enabled)
            {
                txtCurrent2FAStatus.Text = "✅ Enabled (Active OTP Protection)";
                txtCurrent2FAStatus.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                txtSecurityBadge.Text = "🛡️ 2FA: Enabled";
                txtSecurityBadge.Foreground = new SolidColorBrush(Color.FromRgb(52, 211, 153));
                
                btnToggle2FA.Content = "Disable 2FA";
                btnToggle2FA.Background = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            }
            else
            {
                txtCurrent2FAStatus.Text = "⚠️ Disabled (Password only)";
                txtCurrent2FAStatus.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                txtSecurityBadge.Text = "⚠️ 2FA: Disabled";
                txtSecurityBadge.Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36));

                btnToggle2FA.Content = "Enable 2FA";
                btnToggle2FA.Background = new SolidColorBrush(Color.FromRgb(59, 130, 246));
            }

            if (!string.IsNullOrEmpty(email))
            {
                txt2FAEmailHint.Text = "OTP destination: " + email;
            }
        }

        /// <summary>
        /// Requests the opposite of the cached state, then adopts whatever state the server
        /// returns, even if it differs from the request. For example, cached false sends Enable =
        /// true; if the reply says false, the UI stays in the disabled state.
        /// </summary>
        private async void BtnToggle2FA_Click(object sender, RoutedEventArgs e)
        {
            btnToggle2FA.IsEnabled = false;
            txt2FAMessage.Visibility = Visibility.Collapsed;

            try
            {
                bool targetState = !_isTwoFactorEnabled;
                var toggleReq = new Toggle2FARequest { Enable = targetState };
                var result = await ApiClient.PostAsync<TwoFactorStatusResponse>("api/auth/2fa/toggle", toggleReq);

                if (result != null)
                {
                    _isTwoFactorEnabled = result.TwoFactorEnabled;
                    Update2FAUI(result.TwoFactorEnabled, result.Email);
                    
                    txt2FAMessage.Text = result.TwoFactorEnabled 
                        ? "Two-Factor Authentication has been enabled successfully!" 
                        : "Two-Factor Authentication has been disabled.";
                    txt2FAMessage.Foreground = result.TwoFactorEnabled 
                        ? new SolidColorBrush(Color.FromRgb(16, 185, 129)) 
                        : new SolidColorBrush(Color.FromRgb(239, 68, 68));
                    txt2FAMessage.Visibility = Visibility.Visible;
                }
                else
                {
                    // A null result is reported as a network problem; the cached flag and the UI
                    // are left unchanged.
                    MessageBox.Show("Failed to update 2FA configuration. Please check your network connection.", "2FA Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error toggling 2FA: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnToggle2FA.IsEnabled = true;
            }
        }

        /// <summary>
        /// Runs client-side checks before any request. Whitespace-only passwords are rejected. The
        /// new password needs at least 12 characters, spaces included, and must equal the
        /// confirmation exactly, case included.
        /// </summary>
        private async void BtnChangePassword_Click(object sender, RoutedEventArgs e)
        {
            var currentPass = txtCurrentPassword.Password;
            var newPass = txtNewPassword.Password;
            var confirmPass = txtConfirmNewPassword.Password;

            if (string.IsNullOrWhiteSpace(currentPass) || string.IsNullOrWhiteSpace(newPass))
            {
                MessageBox.Show("Please enter both current and new passwords.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (newPass.Length < 12)
            {
                MessageBox.Show("New password must be at least 12 characters long.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (newPass != confirmPass)
            {
                MessageBox.Show("New password and confirmation do not match.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btnChangePassword.IsEnabled = false;
            btnChangePassword.Content = "Updating...";
            txtChangePassMsg.Visibility = Visibility.Collapsed;

            try
            {
                var req = new ChangePasswordRequest { CurrentPassword = currentPass, NewPassword = newPass };
                var response = await ApiClient.PostAsync<AuthActionResponse>("api/auth/change-password", req);

                // Success needs both a non-null response and Success true. Otherwise the server's
                // message is shown, or a generic hint if there is none.
                if (response != null && response.Success)
                {
                    txtChangePassMsg.Text = "Password updated successfully!";
                    txtChangePassMsg.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                    txtChangePassMsg.Visibility = Visibility.Visible;

                    // The password boxes are cleared only on success; after a failure the entries
                    // stay so the user can retry.
                    txtCurrentPassword.Password = "";
                    txtNewPassword.Password = "";
                    txtConfirmNewPassword.Password = "";

                    MessageBox.Show("Your password has been changed successfully.", "Password Changed", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(response?.Message ?? "Could not update password. Verify your current password.", "Password Change Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error updating password: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnChangePassword.IsEnabled = true;
                // Restores the button caption and enabled state whatever the outcome.
                btnChangePassword.Content = "Update Password";
            }
        }

        /// <summary>
        /// Loads the dashboard for AppConfig.CompanyId. A null response leaves the earlier figures
        /// on screen.
        /// </summary>
        private async Task RefreshDashboard()
        {
            try
            {
                var dash = await ApiClient.GetAsync<DashboardDto>($"api/dashboard/{AppConfig.CompanyId}");
                if (dash != null)
                {
                    txtHeadcount.Text = dash.Headcount.ToString();
                    txtBasePayroll.Text = $"{dash.MonthlyBasePayroll:N2}";
                    txtOpenLoans.Text = $"{dash.OpenLoans:N2}";
                    // The pending count is leave plus expenses; for example, 3 pending leave
                    // requests and 4 expenses show "7".
                    txtPendingTasks.Text = (dash.PendingLeave + dash.PendingExpenses).ToString();

                    if (dash.LatestPeriod != null)
                    {
                        // The dates use the fixed yyyy-MM-dd pattern, so the label does not depend
                        // on culture.
                        txtLatestPeriodName.Text = $"Current Period: {dash.LatestPeriod.Name} ({dash.LatestPeriod.StartDate:yyyy-MM-dd} to {dash.LatestPeriod.EndDate:yyyy-MM-dd})";
                    }
                    else
                    {
                        txtLatestPeriodName.Text = "Current Period: No Active Period Open";
                    }

                    if (dash.LatestPayroll != null)
                    {
                        txtLastGross.Text = $"NGN {dash.LatestPayroll.GrossPay:N2}";
                        txtLastNet.Text = $"NGN {dash.LatestPayroll.NetPay:N2}";
                        // The tax box shows the whole EmployeeDeductions figure of the latest
                        // payroll.
                        txtLastTax.Text = $"NGN {dash.LatestPayroll.EmployeeDeductions:N2}";
                        txtLastEmployer.Text = $"NGN {dash.LatestPayroll.EmployerContributions:N2}";
                    }
                    else
                    {
                        // With no payroll yet, all four boxes show zero instead of keeping old
                        // values.
                        txtLastGross.Text = "NGN 0.00";
                        txtLastNet.Text = "NGN 0.00";
                        txtLastTax.Text = "NGN 0.00";
                        txtLastEmployer.Text = "NGN 0.00";
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load dashboard data:\n" + ex.Message, "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // DASHBOARD QUICK LINKS
        private async void ShortcutAddStaff_Click(object sender, RoutedEventArgs e)
        {
            // The tab handler is called directly; it ignores both of its arguments, so the null
            // placeholders are never read. The dropdowns are then reloaded for the form.
            ShowPanel(panelEmployees, "Employees");
            BtnTabAddStaff_Click(null!, null!);
            await LoadDrawerDropdowns();
        }

        private async void ShortcutGrades_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(panelEmployees, "Employees");
            // Works like ShortcutAddStaff_Click, but opens the grades tab.
            BtnTabGrades_Click(null!, null!);
            await LoadDrawerDropdowns();
        }

        private void ShortcutWorkforce_Click(object sender, RoutedEventArgs e)
        {
            // Uses a case-sensitive substring match and takes the first hit. Setting SelectedItem
            // triggers LstPlugins_SelectionChanged, which opens the plugin panel.
            var wfPlugin = _loadedPlugins.FirstOrDefault(x => x.Name.Contains("Workforce"));
            if (wfPlugin != null)
            {
                lstPlugins.SelectedItem = wfPlugin;
            }
            else
            {
                // The message carries the recorded load error and the log folder, so the user can
                // see why the plugin is missing.
                MessageBox.Show(GetPluginUnavailableMessage("Workforce Manager"), "Action Unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ShortcutPayroll_Click(object sender, RoutedEventArgs e)
        {
            var payPlugin = _loadedPlugins.FirstOrDefault(x => x.Name.Contains("Payroll"));
            if (payPlugin != null)
            {
                lstPlugins.SelectedItem = payPlugin;
            }
            else
            {
                MessageBox.Show(GetPluginUnavailableMessage("Payroll Manager"), "Action Unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // EMPLOYEES DATA GRID
        private async Task RefreshEmployees()
        {
            // No page size is passed, so the grid shows only the items of the page the API returns
            // for this query.
            try
            {
                var pagedEmps = await ApiClient.GetAsync<PagedResultDto<EmployeeDto>>($"api/employees?companyId={AppConfig.CompanyId}");
                if (pagedEmps != null && pagedEmps.Items != null)
                {
                    // ToList builds a new list, so assigning it replaces the grid's rows
                    // completely.
                    dgEmployees.ItemsSource = pagedEmps.Items.ToList();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load employee directory:\n" + ex.Message, "API Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void BtnRefreshEmployees_Click(object sender, RoutedEventArgs e)
        {
            await RefreshEmployees();
        }

        // PLUGIN MANAGER EVENTS
        private async void BtnUpdatePlugins_Click(object sender, RoutedEventArgs e)
        {
            // The original caption is captured before "Updating..." is set, so the failure path
            // can restore the caption the button had before the click.
            btnUpdatePlugins.IsEnabled = false;
            var originalContent = btnUpdatePlugins.Content;
            btnUpdatePlugins.Content = "Updating...";

            try
            {
                // throwOnError true lets failures reach the catch below. After a success,
                // CheckForUpdatesSilent sets the caption to "Up to Date" or "Update Available".
                await SyncAndLoadPlugins(throwOnError: true);
                MessageBox.Show("Dynamic DLL tools synchronized successfully!", "Plugin Manager", MessageBoxButton.OK, MessageBoxImage.Information);
                await CheckForUpdatesSilent();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Update failed:\n" + ex.Message, "Plugin Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // SyncAndLoadPlugins has already set "Plugin Error" and a red background. This
                // line puts back the earlier caption text, while the background stays red.
                btnUpdatePlugins.Content = originalContent;
            }
            finally
            {
                btnUpdatePlugins.IsEnabled = true;
            }
        }

        /// <summary>
        /// Builds the text shown when a shortcut's plugin is missing. It falls back to a fixed
        /// reason when no load error was recorded.
        /// </summary>
        private string GetPluginUnavailableMessage(string pluginName)
        {
            var reason = string.IsNullOrWhiteSpace(_pluginLoadError)
                ? "No trusted plugin was returned by the API."
                : _pluginLoadError;

            return pluginName + " plugin is not loaded.\n\nReason: " + reason +
                   "\n\nLog folder: " + ClientLog.LogDirectory;
        }

        // POLLING UPDATE HOOK
        private async Task CheckForUpdatesSilent()
        {
            // Reports the loaded plugin assemblies to the API and shows the answer on the update
            // button.
            try
            {
                var currentLocals = _loadedPlugins.Select(x => new 
                {
                    Name = x.GetType().Assembly.GetName().Name,
                    Version = x.GetType().Assembly.GetName().Version?.ToString() ?? x.Version
                }).GroupBy(x => x.Name)
                  .Select(g => new { Name = g.Key, Version = g.First().Version })
                  .ToList();

                // The API answers a plain boolean; true marks the button as having an update
                // available.
                bool updateAvailable = await ApiClient.PostAsync<bool>("api/plugins/check", currentLocals);
                
                if (updateAvailable)
                {
                    btnUpdatePlugins.Content = "Update Available";
                    btnUpdatePlugins.Background = new SolidColorBrush(Color.FromRgb(59, 130, 246));
                }
                else
                {
                    btnUpdatePlugins.Content = "Up to Date";
                    btnUpdatePlugins.Background = new SolidColorBrush(Color.FromRgb(71, 85, 105));
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and its message stored, so later shortcut messages can
                // show it, and the button turns red.
                ClientLog.Write(ex, "Plugin update check failed");
                _pluginLoadError = ex.Message;
                btnUpdatePlugins.Content = "Update Check Failed";
                btnUpdatePlugins.Background = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            }
        }

        /// <summary>
        /// Accepts only non-blank names made of letters, digits, '.', '-' and '_'. Such a name
        /// cannot hold a path separator, so name + ".dll" stays inside the plugin folder.
        /// </summary>
        private static bool IsSafePluginName(string? name)
        {
            return !string.IsNullOrWhiteSpace(name) &&
                   name.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_');
        }

        /// <summary>
        /// Keeps only hex digits and uppercases them; for example, "ab:cd 12" becomes "ABCD12", and
        /// null becomes an empty string.
        /// </summary>
        private static string NormalizeThumbprint(string? value)
        {
            return new string((value ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        }

        /// <summary>
        /// Splits the configured list on ',' or ';', normalises each piece, and drops pieces with
        /// no hex digits. For example, "aa bb; ,cc" gives {"AABB", "CC"}.
        /// </summary>
        private static HashSet<string> GetAllowedPluginThumbprints()
        {
            return new HashSet<string>(
                (AppConfig.PluginSigningThumbprints ?? string.Empty)
                    .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(NormalizeThumbprint)
                    .Where(x => x.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true only if every check passes: an expected hash is given, the allowlist is not
        /// empty, the file's SHA-256 matches, and the signature passes the pinned Authenticode
        /// check. The cheaper checks run first.
        /// </summary>
        private static bool VerifyPluginFile(string path, string? expectedSha256)
        {
            if (string.IsNullOrWhiteSpace(expectedSha256)) return false;

            var allowedThumbprints = GetAllowedPluginThumbprints();
            if (allowedThumbprints.Count == 0) return false;

            string actualSha256;
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                // Convert.ToHexString gives uppercase hex. The comparison below ignores case, so a
                // lowercase hash from the API also matches.
                actualSha256 = Convert.ToHexString(sha.ComputeHash(stream));
            }
            if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The last decision is the signature check against the pinned certificate thumbprints.
            return AuthenticodeVerifier.VerifyPinned(path, allowedThumbprints);
        }

        /// <summary>
        /// Fetches plugin metadata, makes sure each plugin DLL is current and verified (downloading
        /// it if needed), loads it from bytes, and instantiates every concrete IToolPlugin type.
        /// Any failure is recorded in _pluginLoadError and on the update button, and it is rethrown
        /// only when throwOnError is true.
        /// </summary>
        private async Task SyncAndLoadPlugins(bool throwOnError)
        {
            try
            {
                var serverPlugins = await ApiClient.GetAsync<List<PluginMetaDto>>("api/plugins");
                // A null or empty list throws. With throwOnError false, the catch below records
                // the message instead.
                if (serverPlugins == null || serverPlugins.Count == 0)
                {
                    throw new InvalidOperationException("The API returned no trusted plugins. Confirm the API thumbprint and signed plugin DLL.");
                }

                // With no thumbprints configured, every call to VerifyPluginFile would fail. The
                // method therefore stops early with an explicit message.
                if (GetAllowedPluginThumbprints().Count == 0)
                {
                    throw new InvalidOperationException("Plugin loading is disabled until PluginSigningThumbprints is configured.");
                }

                // The list is cleared before the loop. A later exception leaves only the plugins
                // loaded so far, and the rebind at the end is skipped.
                _loadedPlugins.Clear();
                // Plugins live in a per-user folder under local application data. CreateDirectory
                // does nothing when the folder already exists.
                var localPluginFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PririRo", "Plugins");
                Directory.CreateDirectory(localPluginFolder);
                
                // Null entries and names rejected by IsSafePluginName are skipped without any
                // message.
                foreach (var meta in serverPlugins.Where(x => x != null && IsSafePluginName(x.Name)))
                {
                    var localPath = Path.Combine(localPluginFolder, meta.Name + ".dll");

                    bool pluginReady = File.Exists(localPath) && VerifyPluginFile(localPath, meta.Sha256);
                    if (pluginReady)
                    {
                        try
                        {
                            // GetAssemblyName throws for files that are not .NET assemblies; that
                            // case counts as not ready and leads to a download.
                            pluginReady = AssemblyName.GetAssemblyName(localPath).Version?.ToString() == meta.Version;
                        }
                        catch
                        {
                            pluginReady = false;
                        }
                    }
                    if (!pluginReady)
                    {
                        // Downloads to a sibling temp file, so a failed download or a failed check
                        // never replaces the existing DLL.
                        var tempPath = localPath + ".download";
                        try
                        {
                            var dllBytes = await ApiClient.DownloadBytesAsync("api/plugins/" + Uri.EscapeDataString(meta.Name) + "/download");
                            File.WriteAllBytes(tempPath, dllBytes);
                            // The temp file must pass the hash and signature check before it may
                            // replace the current DLL.
                            if (!VerifyPluginFile(tempPath, meta.Sha256))
                            {
                                throw new InvalidDataException("Plugin '" + meta.Name + "' failed signature or hash verification.");
                            }
                            // After a successful move the temp file is gone. After any failure it
                            // is still there, and the finally block deletes it.
                            File.Move(tempPath, localPath, overwrite: true);
                        }
                        finally
                        {
                            if (File.Exists(tempPath)) File.Delete(tempPath);
                        }
                    }

                    // Verifies again right before loading. This covers both the reused file and
                    // the freshly moved one.
                    if (!VerifyPluginFile(localPath, meta.Sha256))
                    {
                        throw new InvalidDataException("Plugin '" + meta.Name + "' is not trusted.");
                    }

                    // Dynamic Reflection Load!
                    var bytes = File.ReadAllBytes(localPath);
                    // Loading from a byte array keeps the runtime from holding the DLL file open,
                    // so a later sync can overwrite it.
                    var assembly = Assembly.Load(bytes);
                    // Only concrete types that implement IToolPlugin are instantiated; interfaces
                    // and abstract classes are skipped.
                    foreach (var type in assembly.GetTypes().Where(t => typeof(IToolPlugin).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract))
                    {
                        // CreateInstance needs a public parameterless constructor. A type without
                        // one throws, and the whole sync then ends in the catch block.
                        if (Activator.CreateInstance(type) is IToolPlugin plugin)
                        {
                            _loadedPlugins.Add(plugin);
                        }
                    }
                }
                
                // If none of the verified packages held a plugin type, the sync counts as failed.
                if (_loadedPlugins.Count == 0)
                {
                    throw new InvalidOperationException("No IToolPlugin implementation was found in the trusted plugin package.");
                }

                _pluginLoadError = null;
                // The list box is bound to the same List instance, which raises no change
                // notifications. Setting null first forces the list box to rebuild its items.
                lstPlugins.ItemsSource = null;
                lstPlugins.ItemsSource = _loadedPlugins;
            }
            catch (Exception ex)
            {
                // Records the message, logs it, and marks the button red. The plain throw keeps
                // the original stack trace when the caller asked for errors.
                _pluginLoadError = ex.Message;
                ClientLog.Write(ex, "Plugin synchronization and loading failed");
                btnUpdatePlugins.Content = "Plugin Error";
                btnUpdatePlugins.Background = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                if (throwOnError) throw;
            }
        }


        /// <summary>
        /// Reacts only when the selection is a plugin. A cleared selection leaves the current view
        /// as it is.
        /// </summary>
        private void LstPlugins_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstPlugins.SelectedItem is IToolPlugin selectedPlugin)
            {
                txtPluginName.Text = selectedPlugin.Name;
                // Shows the description with the version appended, for example "Payroll tools
                // (v1.0)".
                txtPluginDesc.Text = selectedPlugin.Description + " (v" + selectedPlugin.Version + ")";
                
                try
                {
                    // The plugin builds its view with this window passed in. The panel switches
                    // only after the view exists, so a failing plugin leaves the current panel in
                    // place.
                    var pluginView = selectedPlugin.GetView(this);
                    ccPluginHost.Content = pluginView;
                    ShowPanel(panelPlugins, selectedPlugin.Name);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to load tool interface:\n" + ex.Message, "Plugin Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        // TAB SWITCHING
        private void BtnTabAddStaff_Click(object sender, RoutedEventArgs e)
        {
            // Only one of the three drawer forms is visible at a time, and the active tab gets the
            // darker colour.
            formAddStaff.Visibility = Visibility.Visible;
            formGrades.Visibility = Visibility.Collapsed;
            formAssign.Visibility = Visibility.Collapsed;

            btnTabAddStaff.Background = new SolidColorBrush(Color.FromRgb(30, 41, 59));
            btnTabGrades.Background = new SolidColorBrush(Color.FromRgb(71, 85, 105));
            btnTabAssign.Background = new SolidColorBrush(Color.FromRgb(71, 85, 105));
        }

        private void BtnEditEmployee_Click(object sender, RoutedEventArgs e)
        {
            // Each grid row's edit button carries its EmployeeDto in Tag; any other sender is
            // ignored.
            if (sender is Button btn && btn.Tag is EmployeeDto emp)
            {
                // Switch to Add Staff tab
                BtnTabAddStaff_Click(null!, null!);
                // A non-null row switches the save button into update mode until ResetStaffForm
                // sets it back to null. It is kept whole so that an update sends back the hire
                // date and employment type the form does not show.
                _editingEmployee = emp;

                // Update UI headers & badges
                txtStaffFormTitle.Text = "Edit Employee: " + emp.FirstName + " " + emp.LastName;
                // The badge, button caption, colour and cancel button make edit mode visible until
                // ResetStaffForm.
                badgeEditingMode.Visibility = Visibility.Visible;
                txtEditingBadge.Text = $"Editing #{emp.EmployeeNumber} ({emp.FullName})";
                btnSaveStaff.Content = "💾 Save Employee Changes";
                btnSaveStaff.Background = new SolidColorBrush(Color.FromRgb(37, 99, 235));
                btnCancelEditStaff.Visibility = Visibility.Visible;

                // Populate inputs
                txtEmpNumber.Text = emp.EmployeeNumber ?? "";
                // Null text fields become empty strings, so no value from an earlier edit remains
                // in the box.
                txtEmpFirstName.Text = emp.FirstName ?? "";
                txtEmpMiddleName.Text = emp.MiddleName ?? "";
                txtEmpLastName.Text = emp.LastName ?? "";
                txtEmpEmail.Text = emp.Email ?? "";
                txtEmpPhone.Text = emp.Phone ?? "";
                // F2 gives two decimals, so a salary of 250000 shows as "250000.00".
                txtEmpSalary.Text = emp.BaseSalary.ToString("F2");
                txtEmpAccount.Text = emp.BankAccountNumber ?? "";

                // Select dropdown indexes
                if (emp.DepartmentId > 0)
                {
                    // A DepartmentId of zero or less leaves the current department selection
                    // unchanged.
                    cmbEmpDepartment.SelectedValue = emp.DepartmentId;
                }

                if (!string.IsNullOrWhiteSpace(emp.JobTitle))
                {
                    // The title is set as text, so a title that matches no grade still shows.
                    cmbEmpJobTitle.Text = emp.JobTitle;
                }

                if (!string.IsNullOrWhiteSpace(emp.BankName))
                {
                    // The bank list holds plain strings, so SelectedValue matches by name. An
                    // unknown bank leaves SelectedValue null, and the name is put into the combo
                    // text instead.
                    cmbEmpBank.SelectedValue = emp.BankName;
                    if (cmbEmpBank.SelectedValue == null)
                    {
                        cmbEmpBank.Text = emp.BankName;
                    }
                }
            }
        }

        private void BtnCancelEditStaff_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling an edit only resets the form; nothing is sent to the API.
            ResetStaffForm();
        }

        private void ResetStaffForm()
        {
            // Returns to add mode. Text boxes are cleared but the combos are not, so department,
            // job title and bank keep their last selection. The grade card is hidden.
            _editingEmployee = null;
            txtStaffFormTitle.Text = "Add New Employee";
            badgeEditingMode.Visibility = Visibility.Collapsed;
            btnSaveStaff.Content = "Add Employee to Payroll";
            btnSaveStaff.Background = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            btnCancelEditStaff.Visibility = Visibility.Collapsed;

            txtEmpFirstName.Clear();
            txtEmpMiddleName.Clear();
            txtEmpLastName.Clear();
            txtEmpEmail.Clear();
            txtEmpPhone.Clear();
            txtEmpAccount.Clear();
            txtEmpSalary.Clear();
            txtEmpNumber.Clear();
            cardStaffGradeDetails.Visibility = Visibility.Collapsed;
        }

        private void BtnTabGrades_Click(object sender, RoutedEventArgs e)
        {
            // Shows the grades form, using the same one-visible-form pattern as the other tab
            // handlers.
            formAddStaff.Visibility = Visibility.Collapsed;
            formGrades.Visibility = Visibility.Visible;
            formAssign.Visibility = Visibility.Collapsed;

            btnTabAddStaff.Background = new SolidColorBrush(Color.FromRgb(71, 85, 105));
            btnTabGrades.Background = new SolidColorBrush(Color.FromRgb(30, 41, 59));
            btnTabAssign.Background = new SolidColorBrush(Color.FromRgb(71, 85, 105));
        }

        private void BtnTabAssign_Click(object sender, RoutedEventArgs e)
        {
            // Shows the assignment form and highlights its tab in the same way.
            formAddStaff.Visibility = Visibility.Collapsed;
            formGrades.Visibility = Visibility.Collapsed;
            formAssign.Visibility = Visibility.Visible;

            btnTabAddStaff.Background = new SolidColorBrush(Color.FromRgb(71, 85, 105));
            btnTabGrades.Background = new SolidColorBrush(Color.FromRgb(71, 85, 105));
            btnTabAssign.Background = new SolidColorBrush(Color.FromRgb(30, 41, 59));
        }

        // LOAD DROPDOWNS
        private async Task LoadDrawerDropdowns()
        {
            // Sends three requests one after another inside one try block, so the first failure
            // skips the remaining loads.
            try
            {
                var depts = await ApiClient.GetAsync<List<DepartmentDto>>($"api/departments?companyId={AppConfig.CompanyId}");
                if (depts != null)
                {
                    cmbEmpDepartment.ItemsSource = depts;
                    // Selects the first item only when nothing is selected, so the user's choice
                    // survives later reloads.
                    if (depts.Count > 0 && cmbEmpDepartment.SelectedIndex < 0) cmbEmpDepartment.SelectedIndex = 0;
                }

                // Asks for up to 200 employees, which limits the assignment combo to that many
                // entries.
                var empsResult = await ApiClient.GetAsync<PagedResultDto<EmployeeDto>>($"api/employees?pageSize=200&companyId={AppConfig.CompanyId}");
                if (empsResult != null && empsResult.Items != null)
                {
                    // Each pair has the employee Id as key and a display text of full name plus
                    // number; for example, key 7 with text "full name (E007)".
                    var empList = empsResult.Items.Select(x => new KeyValuePair<int, string>(x.Id, x.FullName + " (" + x.EmployeeNumber + ")")).ToList();
                    cmbAssignEmployee.ItemsSource = empList;
                    if (empList.Count > 0 && cmbAssignEmployee.SelectedIndex < 0) cmbAssignEmployee.SelectedIndex = 0;
                }

                var grades = await ApiClient.GetAsync<List<PaymentStructureDto>>($"api/payment-structures?companyId={AppConfig.CompanyId}");
                if (grades != null)
                {
                    // The job-title and assignment combos receive the same list instance.
                    _gradesList = grades;
                    cmbEmpJobTitle.ItemsSource = _gradesList;
                    cmbAssignStructure.ItemsSource = _gradesList;

                    if (_gradesList.Count > 0 && cmbAssignStructure.SelectedIndex < 0) cmbAssignStructure.SelectedIndex = 0;

                    // An entry with Id 0 is placed first as the "create new" choice.
                    // CmbGradeSelector_SelectionChanged and BtnSaveGrade_Click both treat Id 0 as
                    // a new structure.
                    var gradeSelectorList = new List<PaymentStructureDto>();
                    gradeSelectorList.Add(new PaymentStructureDto { Id = 0, GradeName = "[Create New Structure]" });
                    gradeSelectorList.AddRange(_gradesList);
                    cmbGradeSelector.ItemsSource = gradeSelectorList;
                    if (cmbGradeSelector.SelectedIndex < 0) cmbGradeSelector.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load departments, employees and grades:\n" + ex.Message, "API Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CmbEmpJobTitle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Choosing a grade replaces the salary with its basic pay; for example, BasicSalary
            // 150000 gives "150000.00" and overwrites any typed salary. A title that is not a
            // grade hides the card.
            if (cmbEmpJobTitle.SelectedItem is PaymentStructureDto grade)
            {
                txtEmpSalary.Text = grade.BasicSalary.ToString("F2");
                cardStaffGradeDetails.Visibility = Visibility.Visible;
                txtGradeCardTitle.Text = "⭐ " + grade.GradeName;
                txtGradeCardNet.Text = $"Net: NGN {grade.NetSalary:N2}";
                // The tax rate uses one decimal, so 7.5 shows as "7.5%".
                txtGradeCardSummary.Text = $"Basic: NGN {grade.BasicSalary:N2} | Inc: NGN {grade.Incentive:N2} | Bonus: NGN {grade.Bonus:N2} | Deductions: NGN {grade.Deduction:N2} (Tax: {grade.TaxRate:F1}%)";
            }
            else
            {
                cardStaffGradeDetails.Visibility = Visibility.Collapsed;
            }
        }

        private void CmbGradeSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Id 0 clears all ten fields for a new structure. Any other grade fills them with
            // two-decimal values, and the button caption shows the mode.
            if (cmbGradeSelector.SelectedItem is PaymentStructureDto grade)
            {
                if (grade.Id == 0)
                {
                    txtGradeName.Clear();
                    txtGradeBasic.Clear();
                    txtGradeNet.Clear();
                    txtGradeIncentive.Clear();
                    txtGradeTax.Clear();
                    txtGradeBonus.Clear();
                    txtGradeCommission.Clear();
                    txtGradeBirthday.Clear();
                    txtGradeChild.Clear();
                    txtGradeDeduction.Clear();
                    btnSaveGrade.Content = "Save Grade Template";
                }
                else
                {
                    txtGradeName.Text = grade.GradeName;
                    txtGradeBasic.Text = grade.BasicSalary.ToString("F2");
                    txtGradeNet.Text = grade.NetSalary.ToString("F2");
                    txtGradeIncentive.Text = grade.Incentive.ToString("F2");
                    txtGradeTax.Text = grade.TaxRate.ToString("F2");
                    txtGradeBonus.Text = grade.Bonus.ToString("F2");
                    txtGradeCommission.Text = grade.Commission.ToString("F2");
                    txtGradeBirthday.Text = grade.BirthdayPayment.ToString("F2");
                    txtGradeChild.Text = grade.ChildBirthPayment.ToString("F2");
                    txtGradeDeduction.Text = grade.Deduction.ToString("F2");
                    btnSaveGrade.Content = "Update Grade Template";
                }
            }
        }

        // FORM SUBMITS
        private async void BtnSaveStaff_Click(object sender, RoutedEventArgs e)
        {
            // Inputs are trimmed. The grade name is taken without trimming, either from the combo
            // text or from the selected grade.
            var number = txtEmpNumber.Text.Trim();
            var first = txtEmpFirstName.Text.Trim();
            var middle = txtEmpMiddleName.Text.Trim();
            var last = txtEmpLastName.Text.Trim();
            var email = txtEmpEmail.Text.Trim();
            var phone = txtEmpPhone.Text.Trim();
            var gradeName = cmbEmpJobTitle.Text;

            // A selected grade's GradeName overrides the typed job title.
            if (cmbEmpJobTitle.SelectedItem is PaymentStructureDto selectedGrade)
            {
                gradeName = selectedGrade.GradeName;
            }

            // The cast gives null when nothing is selected or when the value is not an int, and
            // validation then rejects the form.
            var deptId = cmbEmpDepartment.SelectedValue as int?;
            // A selected bank string wins; otherwise the typed combo text is used.
            var bankName = cmbEmpBank.SelectedValue as string ?? cmbEmpBank.Text;

            // Number, first and last name, department, grade name and a salary that parses in the
            // current culture are required. Middle name, email, phone and account may be empty.
            if (string.IsNullOrEmpty(number) || string.IsNullOrEmpty(first) || string.IsNullOrEmpty(last) || 
                deptId == null || string.IsNullOrEmpty(gradeName) || !decimal.TryParse(txtEmpSalary.Text, out decimal salary))
            {
                MessageBox.Show("Please fill out Employee Number, First/Last Name, Department, Job Title/Grade and enter a valid salary amount.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btnSaveStaff.IsEnabled = false;
            try
            {
                // The edit state decides between a PUT for the edited employee and a POST for a
                // new one.
                if (_editingEmployee != null)
                {
                    // UPDATE EXISTING EMPLOYEE
                    var upd = new { Id = _editingEmployee.Id, CompanyId = AppConfig.CompanyId, DepartmentId = deptId.Value, EmployeeNumber = number, FirstName = first, MiddleName = middle, LastName = last, Email = email, Phone = phone, JobTitle = gradeName, DateOfHire = _editingEmployee.DateOfHire, EmploymentType = _editingEmployee.EmploymentType, BaseSalary = salary, BankName = !string.IsNullOrWhiteSpace(bankName) ? bankName : "Access Bank", BankAccountNumber = txtEmpAccount.Text.Trim() };
                    // The update sends back the hire date and employment type taken from the
                    // edited row.
                    await ApiClient.PutAsync<object>($"api/employees/{_editingEmployee.Id}", upd);

                    MessageBox.Show($"Employee '{first} {last}' details updated successfully!", "Employee Updated", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // CREATE NEW EMPLOYEE
                    var req = new { CompanyId = AppConfig.CompanyId, DepartmentId = deptId.Value, EmployeeNumber = number, FirstName = first, MiddleName = middle, LastName = last, Email = email, Phone = phone, JobTitle = gradeName, DateOfHire = DateTime.Today, EmploymentType = 0, BaseSalary = salary, BankName = !string.IsNullOrWhiteSpace(bankName) ? bankName : "Access Bank", BankAccountNumber = txtEmpAccount.Text.Trim() };
                    // A new employee gets today's date as hire date and employment type 0.
                    await ApiClient.PostAsync<object>("api/employees", req);

                    MessageBox.Show($"Employee '{first} {last}' added to payroll successfully!", "Employee Onboarded", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // Leaves edit mode, then reloads the grid and dropdowns so the saved employee
                // appears in the assignment combo. On a failure the form keeps its values and its
                // mode.
                ResetStaffForm();
                await RefreshEmployees();
                await LoadDrawerDropdowns();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save employee changes:\n" + ex.Message, "API Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnSaveStaff.IsEnabled = true;
            }
        }

        private async void BtnSaveGrade_Click(object sender, RoutedEventArgs e)
        {
            var name = txtGradeName.Text.Trim();
            // The name and all nine amounts must be valid, and the first failing parse stops the
            // save. For example, "abc" in Bonus shows the warning and sends nothing.
            if (string.IsNullOrEmpty(name) || !decimal.TryParse(txtGradeBasic.Text, out decimal basic) || !decimal.TryParse(txtGradeNet.Text, out decimal net) || 
                !decimal.TryParse(txtGradeIncentive.Text, out decimal inc) || !decimal.TryParse(txtGradeTax.Text, out decimal tax) || 
                !decimal.TryParse(txtGradeBonus.Text, out decimal bonus) || !decimal.TryParse(txtGradeCommission.Text, out decimal comm) || 
                !decimal.TryParse(txtGradeBirthday.Text, out decimal bday) || !decimal.TryParse(txtGradeChild.Text, out decimal child) || 
                !decimal.TryParse(txtGradeDeduction.Text, out decimal ded))
            {
                MessageBox.Show("Please enter valid decimal values for all payment components.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btnSaveGrade.IsEnabled = false;
            try
            {
                // Create and update send the same body; only the method and URL differ.
                var req = new { GradeName = name, BasicSalary = basic, NetSalary = net, Incentive = inc, TaxRate = tax, Bonus = bonus, Commission = comm, BirthdayPayment = bday, ChildBirthPayment = child, Deduction = ded };
                var selectedGrade = cmbGradeSelector.SelectedItem as PaymentStructureDto;
                
                // An Id above zero updates that structure. The Id-0 entry or an empty selection
                // creates a new one.
                if (selectedGrade != null && selectedGrade.Id > 0)
                {
                    await ApiClient.PutAsync<object>($"api/payment-structures/{selectedGrade.Id}", req);
                }
                else
                {
                    await ApiClient.PostAsync<object>("api/payment-structures", req);
                }
                MessageBox.Show("Grade structure saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                // Reloads the dropdowns so the saved grade appears in all three grade combos.
                await LoadDrawerDropdowns(); 
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save grade structure:\n" + ex.Message, "API Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnSaveGrade.IsEnabled = true;
            }
        }

        private async void BtnApplyStructure_Click(object sender, RoutedEventArgs e)
        {
            // Both ids come from SelectedValue as ints; a missing selection gives null and
            // triggers the warning.
            var empId = cmbAssignEmployee.SelectedValue as int?;
            var structId = cmbAssignStructure.SelectedValue as int?;

            if (empId == null || structId == null)
            {
                MessageBox.Show("Please select an Employee and a Payment Structure Grade.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btnApplyStructure.IsEnabled = false;
            try
            {
                var req = new { StructureId = structId.Value };
                // Posts the chosen structure id for the employee, then reloads the grid so changes
                // made by the server show.
                await ApiClient.PostAsync<object>($"api/employees/{empId.Value}/apply-structure", req);
                MessageBox.Show("Payment structure applied and salary components successfully synchronized!", "Structure Linked", MessageBoxButton.OK, MessageBoxImage.Information);

                await RefreshEmployees();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to apply structure:\n" + ex.Message, "API Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnApplyStructure.IsEnabled = true;
            }
        }
    }
}
