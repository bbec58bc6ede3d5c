/*
 * Drives a sign-in window that talks to an authentication API through JSON POST requests. Once a
 * response carries a token and a company id, it stores the session in AppConfig, passes the token
 * to ApiClient and replaces itself with MainWindow. Three panels share the window: the
 * username/password form, a 2FA code form and a two-step forgot-password form, and the navigation
 * handlers show one panel while collapsing the others. A password login either finishes at once
 * or, when the server asks for 2FA, keeps a temporary session token that the verify and resend
 * handlers send back. Both paths end in CompleteSuccessfulLogin, the one place in this window that
 * writes session state.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace PririRo
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Temporary token from a login response that required 2FA. It stays empty until such a
        /// response arrives, and the verify and resend requests send it back.
        /// </summary>
        private string _tempSessionToken = "";
        /// <summary>
        /// Username from the same 2FA response, written together with the temporary token.
        /// </summary>
        private string _pendingUsername = "";

        public LoginWindow()
        {
            InitializeComponent();
        }

        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            string username = txtUsername.Text.Trim();
            string password = txtPassword.Password;

            // The username is trimmed but the password is taken exactly as typed. An empty or
            // whitespace-only value in either box stops here, before any request is made.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                MessageBox.Show("Please enter username and password.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The button stays disabled while the request runs, so a second click can't start
            // another login. The finally block restores it on every exit, including the returns
            // inside try.
            btnLogin.IsEnabled = false;
            btnLogin.Content = "Authenticating...";

            try
            {
                using var client = new HttpClient();
                // TrimEnd keeps a base URL that ends in '/' from producing a double slash before
                // "api/auth/login".
                string endpoint = AppConfig.ApiUrl.TrimEnd('/') + "/api/auth/login";
                var requestBody = new { username, password };
                var payload = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");

                var response = await client.PostAsync(endpoint, payload);
                if (response.IsSuccessStatusCode)
                {
                    string responseJson = await response.Content.ReadAsStringAsync();
                    // Case-insensitive matching lets camelCase JSON fields such as requires2FA
                    // fill the PascalCase properties of the DTO.
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var result = JsonSerializer.Deserialize<LoginResponseDto>(responseJson, options);

                    // If the body deserializes to null, no message is shown and control falls
                    // through to finally, leaving the login form as it was.
                    if (result != null)
                    {
                        // This exact, case-sensitive role is turned away before any 2FA step or
                        // session state, and the button is restored right here.
                        if (result.Role == "SuperAdmin")
                        {
                            MessageBox.Show("Please use the QuadeRen Factory Admin portal to log in as SuperAdmin.", "Access Denied", MessageBoxButton.OK, MessageBoxImage.Error);
                            btnLogin.IsEnabled = true;
                            btnLogin.Content = "Log In";
                            return;
                        }

                        // Switches to the 2FA panel and keeps the temporary token for the verify
                        // and resend handlers. No session state is written yet.
                        if (result.Requires2FA)
                        {
                            _tempSessionToken = result.TempSessionToken;
                            _pendingUsername = result.Username;
                            // The ?? fallback only replaces a null. A response that omits
                            // emailMasked leaves the DTO default, an empty string, in the label.
                            lbl2FAEmail.Text = result.EmailMasked ?? "your registered email";

                            txt2FACode.Clear();
                            panelLoginForm.Visibility = Visibility.Collapsed;
                            panelForgotPasswordForm.Visibility = Visibility.Collapsed;
                            panel2FAForm.Visibility = Visibility.Visible;
                            txt2FACode.Focus();
                        }
                        else
                        {
                            // If CompleteSuccessfulLogin throws, the catch below shows its message
                            // after the connection-error text.
                            CompleteSuccessfulLogin(result);
                        }
                        return;
                    }
                }
                else
                {
                    string errorMsg = "Invalid username or password.";
                    // Only a 403 body is read for a server message. Any other failure status, or a
                    // 403 body that isn't JSON with a non-blank message, shows the generic text.
                    if (response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        string errorJson = await response.Content.ReadAsStringAsync();
                        try
                        {
                            var errorResponse = JsonSerializer.Deserialize<ErrorResponseDto>(errorJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                            if (errorResponse != null && !string.IsNullOrWhiteSpace(errorResponse.Message))
                            {
                                errorMsg = errorResponse.Message;
                            }
                        }
                        catch { }
                    }
                    MessageBox.Show(errorMsg, "Login Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to connect to authentication service:\n" + ex.Message, "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnLogin.IsEnabled = true;
                btnLogin.Content = "Log In";
            }
        }

        /// <summary>
        /// Commits an authenticated response to AppConfig and ApiClient, then swaps windows.
        /// UpdateTenantHeader is called only after CompanyId has been stored.
        /// </summary>
        private void CompleteSuccessfulLogin(LoginResponseDto result)
        {
            // CompanyId must be present and positive. A null or zero-or-negative id throws before
            // any sign-in state is stored, and the caller's catch shows it in a message box and
            // re-enables its button. No main window is opened in that case.
            if (result.CompanyId == null || result.CompanyId <= 0)
            {
                throw new InvalidOperationException("The authenticated account is not assigned to a company.");
            }

            AppConfig.AuthUser = result.Username;
            AppConfig.AuthToken = result.Token;
            AppConfig.CompanyId = result.CompanyId.Value;

            ApiClient.SetAuthToken(result.Token);
            ApiClient.UpdateTenantHeader();

            // The main window is opened before this one closes, so at least one window stays open
            // throughout the swap.
            var mainWindow = new MainWindow();
            mainWindow.Show();
            this.Close();
        }

        private async void BtnVerify2FA_Click(object sender, RoutedEventArgs e)
        {
            string code = txt2FACode.Text.Trim();
            // Rejects input shorter than six characters after trimming: "12345" stops here, while
            // "123456" goes on. Longer input is passed through to the server.
            if (string.IsNullOrWhiteSpace(code) || code.Length < 6)
            {
                MessageBox.Show("Please enter the 6-digit verification code sent to your email.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btnVerify2FA.IsEnabled = false;
            btnVerify2FA.Content = "Verifying...";

            try
            {
                using var client = new HttpClient();
                string endpoint = AppConfig.ApiUrl.TrimEnd('/') + "/api/auth/2fa/verify";
                // Pairs the code with the temporary token from the earlier login response, so the
                // server can tie the code to that login attempt.
                var req = new { tempSessionToken = _tempSessionToken, code };
                var payload = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");

                var response = await client.PostAsync(endpoint, payload);
                if (response.IsSuccessStatusCode)
                {
                    string responseJson = await response.Content.ReadAsStringAsync();
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var result = JsonSerializer.Deserialize<LoginResponseDto>(responseJson, options);
                    // A body that deserializes to null falls through to finally with no message,
                    // and the 2FA panel stays open.
                    if (result != null)
                    {
                        CompleteSuccessfulLogin(result);
                        return;
                    }
                }
                else
                {
                    // Every non-success status gets this same text, whatever the server sent back.
                    MessageBox.Show("Invalid or expired 6-digit verification code. Please check your email or click 'Resend Code'.", "Verification Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Verification error:\n" + ex.Message, "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnVerify2FA.IsEnabled = true;
                btnVerify2FA.Content = "✓ Verify Code & Sign In";
            }
        }

        /// <summary>
        /// Asks the server for a new code for the same temporary session. Only a success status
        /// gives feedback: a failure status or an exception shows no message, and finally
        /// re-enables the button either way.
        /// </summary>
        private async void BtnResend2FA_Click(object sender, RoutedEventArgs e)
        {
            btnResend2FA.IsEnabled = false;
            try
            {
                using var client = new HttpClient();
                string endpoint = AppConfig.ApiUrl.TrimEnd('/') + "/api/auth/2fa/resend";
                var req = new { tempSessionToken = _tempSessionToken };
                var payload = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");

                var response = await client.PostAsync(endpoint, payload);
                if (response.IsSuccessStatusCode)
                {
                    MessageBox.Show("A fresh 6-digit verification code has been dispatched to your email.", "Code Sent", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch { }
            finally
            {
                btnResend2FA.IsEnabled = true;
            }
        }

        // ====================================================================
        // 🔑 FORGOT PASSWORD WITH 6-DIGIT EMAIL VERIFICATION
        // ====================================================================
        private void BtnForgotLink_Click(object sender, RoutedEventArgs e)
        {
            // Step 1 is made visible on every entry, so coming back after an earlier attempt
            // restarts at the identifier step.
            panelLoginForm.Visibility = Visibility.Collapsed;
            panel2FAForm.Visibility = Visibility.Collapsed;
            panelForgotPasswordForm.Visibility = Visibility.Visible;
            panelForgotStep1.Visibility = Visibility.Visible;
            panelForgotStep2.Visibility = Visibility.Collapsed;

            // Prefills the box with whatever is already in the username field, trimmed.
            txtForgotUserOrEmail.Text = txtUsername.Text.Trim();
            txtForgotUserOrEmail.Focus();
        }

        private async void BtnSendResetCode_Click(object sender, RoutedEventArgs e)
        {
            string identifier = txtForgotUserOrEmail.Text.Trim();
            if (string.IsNullOrWhiteSpace(identifier))
            {
                MessageBox.Show("Please enter your username or registered email.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btnSendResetCode.IsEnabled = false;
            btnSendResetCode.Content = "Sending Code...";

            try
            {
                using var client = new HttpClient();
                string endpoint = AppConfig.ApiUrl.TrimEnd('/') + "/api/auth/forgot-password";
                // The identifier is sent as typed, either a username or an email, and the server
                // decides which one it is.
                var reqPayload = new { identifier };
                var payload = new StringContent(JsonSerializer.Serialize(reqPayload), Encoding.UTF8, "application/json");

                var response = await client.PostAsync(endpoint, payload);
                if (response.IsSuccessStatusCode)
                {
                    string responseJson = await response.Content.ReadAsStringAsync();
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var result = JsonSerializer.Deserialize<ForgotPasswordResponseDto>(responseJson, options);

                    // As with the 2FA label, the fallback text appears only when result is null or
                    // the field is explicitly null.
                    lblForgotMaskedEmail.Text = $"6-digit reset code sent to {result?.EmailMasked ?? "your email"}.";
                    // Moves to step 2 only on success. On failure step 1 stays visible so the
                    // identifier can be corrected.
                    panelForgotStep1.Visibility = Visibility.Collapsed;
                    panelForgotStep2.Visibility = Visibility.Visible;

                    // Clear input boxes
                    txtResetCode.Clear();
                    // All three step-2 inputs are cleared so values from an earlier attempt don't
                    // carry over.
                    txtResetNewPassword.Clear();
                    txtResetConfirmPassword.Clear();
                    txtResetCode.Focus();
                }
                else
                {
                    MessageBox.Show("Unable to initiate password reset. Please verify your account information.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to request reset code:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnSendResetCode.IsEnabled = true;
                btnSendResetCode.Content = "📧 Send 6-Digit Reset Code";
            }
        }

        /// <summary>
        /// Checks run in order (code, length, match), and the first failing check shows its message
        /// and returns.
        /// </summary>
        private async void BtnSubmitResetPassword_Click(object sender, RoutedEventArgs e)
        {
            // Reuses the identifier from the step-1 box, which is hidden by now, so it is the same
            // value the reset code was requested for.
            string identifier = txtForgotUserOrEmail.Text.Trim();
            string code = txtResetCode.Text.Trim();
            string newPass = txtResetNewPassword.Password;
            string confirmPass = txtResetConfirmPassword.Password;

            if (string.IsNullOrWhiteSpace(code) || code.Length < 6)
            {
                MessageBox.Show("Please enter the 6-digit reset code received in your email.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // An 11-character password stops here, while 12 characters pass. A whitespace-only
            // password is rejected whatever its length.
            if (string.IsNullOrWhiteSpace(newPass) || newPass.Length < 12)
            {
                MessageBox.Show("New password must be at least 12 characters long.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Plain string inequality, so the comparison is case-sensitive and exact.
            if (newPass != confirmPass)
            {
                MessageBox.Show("New password and confirm password do not match.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btnSubmitResetPassword.IsEnabled = false;
            btnSubmitResetPassword.Content = "Saving Password...";

            try
            {
                using var client = new HttpClient();
                string endpoint = AppConfig.ApiUrl.TrimEnd('/') + "/api/auth/reset-password";
                var reqPayload = new { identifier, code, newPassword = newPass };
                var payload = new StringContent(JsonSerializer.Serialize(reqPayload), Encoding.UTF8, "application/json");

                var response = await client.PostAsync(endpoint, payload);
                if (response.IsSuccessStatusCode)
                {
                    MessageBox.Show("Your password has been successfully reset! You can now sign in with your new password.", "Password Reset Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Reuses the back handler only to switch panels back to the login form.
                    BtnBackToLogin_Click(sender, e);
                }
                else
                {
                    MessageBox.Show("Failed to reset password. The 6-digit code may be invalid or expired.", "Reset Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Password reset error:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnSubmitResetPassword.IsEnabled = true;
                btnSubmitResetPassword.Content = "💾 Update & Save Password";
            }
        }

        /// <summary>
        /// Only the three top-level panels are switched. The forgot-password step panels and the
        /// temporary 2FA token are left as they are; BtnForgotLink_Click resets the steps on its
        /// next use.
        /// </summary>
        private void BtnBackToLogin_Click(object sender, RoutedEventArgs e)
        {
            panel2FAForm.Visibility = Visibility.Collapsed;
            panelForgotPasswordForm.Visibility = Visibility.Collapsed;
            panelLoginForm.Visibility = Visibility.Visible;
        }
    }

    // --- DTOs ---
    public class LoginResponseDto
    {
        /// <summary>
        /// Shape of both the login response and the 2FA verify response. When Requires2FA is true,
        /// TempSessionToken is used; otherwise Token and CompanyId complete the sign-in.
        /// </summary>
        public bool Requires2FA { get; set; }
        public string TempSessionToken { get; set; } = "";
        /// <summary>
        /// Nullable, so a response without companyId arrives as null and is caught by the check in
        /// CompleteSuccessfulLogin.
        /// </summary>
        public int? CompanyId { get; set; }
        public string Token { get; set; } = "";
        public string Role { get; set; } = "";
        public string Username { get; set; } = "";
        public string EmailMasked { get; set; } = "";
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Body of a successful forgot-password request. This window reads only EmailMasked, for the
    /// step-2 label.
    /// </summary>
    public class ForgotPasswordResponseDto
    {
        public bool Success { get; set; }
        public string Username { get; set; } = "";
        public string EmailMasked { get; set; } = "";
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Body read from a 403 login response. Its Message replaces the generic error text when it
    /// isn't blank.
    /// </summary>
    public class ErrorResponseDto
    {
        public string Message { get; set; } = "";
    }
}
