/*
 * A WPF control that drives a payment provider sandbox through the API client. It reads and
 * switches the company's provider mode, checks account activation, shows the virtual account and
 * wallet balance, and runs name enquiry, a test transfer and a transfer status requery. On load,
 * four loaders run in sequence (environment, virtual account, banks, history), and each catches
 * its own errors so the next one still runs. The environment status alone decides whether the
 * test-transfer button is enabled, so the mode switch, activation and transfer handlers all end by
 * reloading it. History is fetched into a cached list and filtered locally whenever the search
 * text or type filter changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PririRo.Tools;

public partial class PaymentSandboxControl : UserControl
{
    /// <summary>
    /// Shared by both bank combo boxes as their ItemsSource. LoadBanks replaces it as a whole and
    /// never changes it in place.
    /// </summary>
    private List<BankItemDto> _banks = new List<BankItemDto>();
    /// <summary>
    /// Unfiltered history cache read by ApplyHistoryFilter. Only LoadHistoryAsync replaces it, and
    /// it is never null.
    /// </summary>
    private List<TransactionAuditItemDto> _allHistory = new List<TransactionAuditItemDto>();
    /// <summary>
    /// True while LoadProviderEnvironmentAsync writes cmbProviderMode.SelectedIndex. The
    /// SelectionChanged handler checks it, so that write is not sent back to the server as a mode
    /// switch that would reload the environment again.
    /// </summary>
    private bool _loadingProviderEnvironment;

    public PaymentSandboxControl()
    {
        InitializeComponent();
        // Loaded can fire again each time the control re-enters the visual tree, and every time it
        // reloads all four data sets.
        Loaded += PaymentSandboxControl_Loaded;
    }

    /// <summary>
    /// The loaders are awaited one after another in this order. None of them rethrows, so a failing
    /// endpoint does not stop the loaders after it.
    /// </summary>
    private async void PaymentSandboxControl_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadProviderEnvironmentAsync();
        await LoadVirtualAccountAndWallet();
        await LoadBanks();
        await LoadHistoryAsync();
    }

    private async Task LoadProviderEnvironmentAsync()
    {
        try
        {
            // Set before the await, so the flag is already on when the SelectedIndex write runs
            // after the response arrives.
            _loadingProviderEnvironment = true;
            var status = await ApiClient.GetAsync<ProvidusEnvironmentStatusViewModel>("api/providus/environment");
            // A null status leaves every control as it was. The finally block still clears the
            // flag.
            if (status == null) return;

            // "Live", in any letter case, selects index 1, and any other mode selects index 0.
            cmbProviderMode.SelectedIndex = string.Equals(status.Mode, "Live", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            lblProviderModeBadge.Text = status.Mode.ToUpperInvariant() + " MODE";
            lblProviderActivation.Text = status.IsActivated ? "Account active" : "Activation required";
            lblProviderStatusMessage.Text = status.StatusMessage;
            btnActivateProvider.Content = status.IsActivated ? "Re-check account" : "Activate account";
            // Enabled only when the server reports CanTransfer and Mode is exactly "Test"
            // (ordinal, case-sensitive). Any other mode value leaves the button disabled.
            btnExecuteTestTransfer.IsEnabled = status.CanTransfer && status.Mode == "Test";
            btnExecuteTestTransfer.Content = status.Mode == "Test"
                ? "Send Test NIP Wire Transfer"
                : "Live transfer uses approved payroll";
        }
        catch (Exception ex)
        {
            // On failure, the mode combo and badge keep their previous values. Only the activation
            // text, message and transfer button change.
            lblProviderActivation.Text = "Configuration unavailable";
            lblProviderStatusMessage.Text = ex.Message;
            btnExecuteTestTransfer.IsEnabled = false;
        }
        finally
        {
            _loadingProviderEnvironment = false;
        }
    }

    private async void CmbProviderMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made by the environment loader itself and any raised before
        // the control has loaded.
        if (_loadingProviderEnvironment || !IsLoaded) return;
        var selected = cmbProviderMode.SelectedItem as ComboBoxItem;
        // The mode comes from the selected item's Tag, and "Test" is used when nothing is
        // selected.
        string? mode = selected == null ? "Test" : Convert.ToString(selected.Tag);
        // Only a switch to Live asks for confirmation. Declining reloads the environment, which
        // moves the combo back to the mode the server holds.
        if (mode == "Live" && MessageBox.Show("Switch this company to LIVE Providus mode? Real transfers remain blocked until the live account is activated and ProvidusLiveEnableTransfers is true.", "Switch to live mode", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            await LoadProviderEnvironmentAsync();
            return;
        }

        try
        {
            // The PUT result is discarded. The new state is read back through the GET in the
            // loaders that follow.
            await ApiClient.PutAsync<ProvidusEnvironmentStatusViewModel>("api/providus/environment", new { mode });
            await LoadProviderEnvironmentAsync();
            await LoadVirtualAccountAndWallet();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not switch Providus mode: " + ex.Message, "Mode switch failed", MessageBoxButton.OK, MessageBoxImage.Error);
            // Reloading after a failed switch returns the combo to the server's current mode.
            await LoadProviderEnvironmentAsync();
        }
    }

    private async void BtnActivateProvider_Click(object sender, RoutedEventArgs e)
    {
        var selected = cmbProviderMode.SelectedItem as ComboBoxItem;
        // Activation targets the mode shown in the combo, with the same Tag rule and "Test"
        // fallback as the mode switch.
        string? mode = selected == null ? "Test" : Convert.ToString(selected.Tag);
        // Disabled while the request runs so it cannot be sent twice at once. The finally block
        // re-enables it.
        btnActivateProvider.IsEnabled = false;
        try
        {
            var result = await ApiClient.PostAsync<ProvidusActivationViewModel>("api/providus/environment/activate", new { mode });
            // Three outcomes: success when Activated is true, a fixed text when the response is
            // null, or otherwise the server's ResponseMessage with a warning icon.
            MessageBox.Show(result != null && result.Activated
                ? mode + " account activated successfully."
                : result == null ? "No activation response was returned." : result.ResponseMessage,
                "Providus activation",
                MessageBoxButton.OK,
                result != null && result.Activated ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Activation check failed: " + ex.Message, "Providus activation", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            btnActivateProvider.IsEnabled = true;
            // Runs after both success and failure, so the badge, activation label and transfer
            // button reflect whatever the server now reports.
            await LoadProviderEnvironmentAsync();
        }
    }

    private async Task LoadVirtualAccountAndWallet()
    {
        try
        {
            var data = await ApiClient.GetAsync<TenantVirtualAccountDto>("api/providus/virtual-account");
            // A null response leaves the labels unchanged.
            if (data != null)
            {
                // Each label gets a fallback text. The account number falls back when empty or
                // whitespace, but the bank and name fall back only when null.
                lblBankName.Text = data.VirtualAccountBank ?? "Providus Bank";
                lblAccountNo.Text = string.IsNullOrWhiteSpace(data.VirtualAccountNumber) ? "Not configured" : data.VirtualAccountNumber;
                lblAccountName.Text = data.VirtualAccountName ?? ("QuadeRen - " + data.CompanyName);
                // N2 uses the current culture. For example, 1234567.5 shows as "NGN 1,234,567.50"
                // under en-US.
                lblWalletBalance.Text = $"NGN {data.WalletBalance:N2}";
            }
        }
        catch (Exception ex)
        {
            // Errors are written to the inflow log box, and the account labels keep their previous
            // text.
            txtInflowLog.Text = "Failed to load virtual account: " + ex.Message;
        }
    }

    private async Task LoadBanks()
    {
        try
        {
            var response = await ApiClient.GetAsync<BankCatalogResponseDto>("api/providus/banks");
            // A null response or null Banks leaves the previous list and both selections
            // untouched.
            if (response != null && response.Banks != null)
            {
                _banks = response.Banks;
                cmbNipBanks.ItemsSource = _banks;
                cmbTransferBank.ItemsSource = _banks;
                // The first bank is preselected in both combos, so validation and transfer have a
                // bank unless the list is empty.
                if (_banks.Count > 0) { cmbNipBanks.SelectedIndex = 0; cmbTransferBank.SelectedIndex = 0; }
            }
        }
        catch (Exception ex)
        {
            // On failure both combos are emptied. SelectedItem then becomes null, and validation
            // and transfer both stop at their "Bank Required" check.
            _banks = new List<BankItemDto>();
            cmbNipBanks.ItemsSource = _banks;
            cmbTransferBank.ItemsSource = _banks;
            txtValidateLog.Text = "Bank list unavailable: " + ex.Message;
            txtTransferLog.Text = "Bank list unavailable: " + ex.Message;
        }
    }

    private void BtnCopyAccount_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Copies whatever the label shows, including the "Not configured" placeholder. The
            // call is wrapped because clipboard access can throw when another process holds the
            // clipboard.
            Clipboard.SetText(lblAccountNo.Text);
            MessageBox.Show($"Dedicated Virtual Account Number ({lblAccountNo.Text}) copied to clipboard!\n\nUse this number to test incoming bank transfers.", "Account Copied", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not copy the account number:\n" + ex.Message, "Copy Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadVirtualAccountAndWallet();
    }

    private void BtnSimulateInflow_Click(object sender, RoutedEventArgs e)
    {
        // Only shows a notice. No request is sent and the wallet is not changed.
        MessageBox.Show("Synthetic wallet credits are disabled. Test settlement webhooks only from Providus using the server-held webhook secret in an isolated non-production environment.",
            "Simulation Disabled", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void BtnValidateAccount_Click(object sender, RoutedEventArgs e)
    {
        string accountNumber = txtValidateAccNo.Text.Trim();
        // Only the trimmed length is checked: any input of ten or more characters, digits or not,
        // is sent on.
        if (string.IsNullOrEmpty(accountNumber) || accountNumber.Length < 10)
        {
            MessageBox.Show("Please enter a valid 10-digit account number.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var selectedBank = cmbNipBanks.SelectedItem as BankItemDto;
        if (selectedBank == null)
        {
            MessageBox.Show("Select a bank returned by the Providus bank API.", "Bank Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        string bankCode = selectedBank.BankCode;
        string bankName = selectedBank.BankName;

        btnValidateAccount.IsEnabled = false;
        // The log is replaced at the start of each enquiry, and the response or error is appended
        // below it.
        txtValidateLog.Text = $"[NIP QUERY]\nResolving account {accountNumber} at {bankName} (Code: {bankCode})...\nEndpoint: POST /api/providus/validate-account\n";

        try
        {
            var request = new { accountNumber, bankCode };
            var response = await ApiClient.PostAsync<NameEnquiryResponseDto>("api/providus/validate-account", request);

            var options = new JsonSerializerOptions { WriteIndented = true };
            // A null response serializes to the text "null", and the summary lines then print
            // empty values, with "N/A" for the BVN.
            string json = JsonSerializer.Serialize(response, options);
            txtValidateLog.Text += $"[NIP RESPONSE]\n{json}\n\n" +
                                   $"========================================\n" +
                                   $"Account Name: {response?.AccountName}\n" +
                                   $"Account Number: {response?.AccountNumber}\n" +
                                   $"Bank Code: {response?.BankCode}\n" +
                                   $"BVN: {response?.Bvn ?? "N/A"}\n" +
                                   $"Response Code: {response?.ResponseCode} ({response?.ResponseMessage})\n" +
                                   $"========================================";
        }
        catch (Exception ex)
        {
            txtValidateLog.Text += "\n[ERROR]\nName enquiry failed:\n" + ex.Message;
        }
        finally
        {
            // Re-enabled whether the enquiry succeeded or threw.
            btnValidateAccount.IsEnabled = true;
        }
    }

    private async void BtnExecuteTestTransfer_Click(object sender, RoutedEventArgs e)
    {
        // The amount is parsed with the current culture and sent with a dot whatever the culture;
        // "1500" is sent as "1500.00" because of the F2 format.
        if (!decimal.TryParse(txtTransferAmount.Text.Trim(), out decimal amount) || amount <= 0)
        {
            MessageBox.Show("Please enter a valid transfer amount.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var selectedBank = cmbTransferBank.SelectedItem as BankItemDto;
        if (selectedBank == null)
        {
            MessageBox.Show("Select a bank returned by the Providus bank API.", "Bank Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        string bankCode = selectedBank.BankCode;
        string bankName = selectedBank.BankName;

        // Not re-enabled here. The environment reload in finally decides its state.
        btnExecuteTestTransfer.IsEnabled = false;
        // The log shows the trimmed account, name and narration exactly as they go into the
        // request below.
        txtTransferLog.Text = $"[OUTGOING NIP TRANSFER]\n" +
                              $"Initiating single trial wire transfer to {bankName}...\n" +
                              $"Account: {txtTransferAccNo.Text.Trim()}\n" +
                              $"Name: {txtTransferAccName.Text.Trim()}\n" +
                              $"Amount: NGN {amount:N2}\n" +
                              $"Narration: {txtTransferNarration.Text.Trim()}\n\n" +
                              $"Calling Providus NIPFundTransfer...";

        try
        {
            var request = new
            {
                receiverName = txtTransferAccName.Text.Trim(),
                amount = amount.ToString("F2", CultureInfo.InvariantCulture),
                currency = "NGN",
                narration = txtTransferNarration.Text.Trim(),
                senderName = lblAccountName.Text,
                receiverAccountNumber = txtTransferAccNo.Text.Trim(),
                bankCode,
                transactionReference = "CPAY-TEST-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss")
            };

            var response = await ApiClient.PostAsync<SingleTransferResponseDto>("api/providus/test-transfer", request);

            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(response, options);
            txtTransferLog.Text += $"\n\n[TRANSFER DISPATCH RESULT]\n{json}\n\n" +
                                   $"========================================\n" +
                                   $"Transaction Ref: {response?.TransactionReference}\n" +
                                   $"NIP Session ID: {response?.SessionId}\n" +
                                   $"Response Code: {response?.ResponseCode}\n" +
                                   $"Status: {response?.ResponseMessage}\n" +
                                   $"========================================";

            // Copies the returned reference into the requery box for a follow-up check. A null
            // response keeps the existing text, but a response without a reference carries the DTO
            // default "" and clears the box.
            txtRequeryRef.Text = response?.TransactionReference ?? txtRequeryRef.Text;
        }
        catch (Exception ex)
        {
            txtTransferLog.Text += "\n[ERROR]\nTransfer failed:\n" + ex.Message;
        }
        finally
        {
            // The environment reload enables the button only in Test mode with transfers allowed,
            // so a switch to live mode during the transfer keeps it disabled.
            await LoadProviderEnvironmentAsync();
        }
    }

    private async void BtnRequery_Click(object sender, RoutedEventArgs e)
    {
        // The reference is trimmed, and blank input stops before any request.
        string reference = txtRequeryRef.Text.Trim();
        if (string.IsNullOrEmpty(reference))
        {
            MessageBox.Show("Please enter a transaction reference.", "Reference Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Disabled for the duration of the requery and re-enabled in finally, whatever the
        // outcome.
        btnRequery.IsEnabled = false;
        txtRequeryLog.Text = $"[REQUERY QUERY]\nChecking Providus NIP status for Reference: {reference}...\nEndpoint: POST /api/providus/requery\n";

        try
        {
            var request = new { transactionReference = reference };
            var response = await ApiClient.PostAsync<RequeryResponseDto>("api/providus/requery", request);

            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(response, options);
            // Same layout as the name enquiry log: indented JSON, then the key fields, which are
            // empty when the response is null.
            txtRequeryLog.Text += $"[REQUERY RESPONSE]\n{json}\n\n" +
                                  $"========================================\n" +
                                  $"Transaction Reference: {response?.TransactionReference}\n" +
                                  $"NIP Session ID: {response?.SessionId}\n" +
                                  $"Response Code: {response?.ResponseCode}\n" +
                                  $"Response Message: {response?.ResponseMessage}\n" +
                                  $"========================================";
        }
        catch (Exception ex)
        {
            txtRequeryLog.Text += "\n[ERROR]\nRequery failed:\n" + ex.Message;
        }
        finally
        {
            btnRequery.IsEnabled = true;
        }
    }

    private async Task LoadHistoryAsync()
    {
        try
        {
            var data = await ApiClient.GetAsync<List<TransactionAuditItemDto>>("api/providus/history");
            // A null result counts as an empty history, so the grid clears and shows "0 Records".
            _allHistory = data ?? new List<TransactionAuditItemDto>();
            ApplyHistoryFilter();
        }
        catch (Exception)
        {
            // On failure the cache and grid keep their previous contents, and only the count label
            // changes.
            lblHistoryCount.Text = "Error loading logs";
        }
    }

    private void ApplyHistoryFilter()
    {
        // The filters are built lazily over the cache, and the single ToList at the end evaluates
        // them once.
        IEnumerable<TransactionAuditItemDto> filtered = _allHistory.AsEnumerable();

        string search = txtHistoryFilter.Text.Trim();
        if (!string.IsNullOrEmpty(search))
        {
            // Case-insensitive substring match: a record is kept when any of these four fields
            // contains the search text. The null checks cover fields that JSON set to null despite
            // their defaults.
            filtered = filtered.Where(x =>
                (x.TransactionReference != null && x.TransactionReference.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (x.SessionId != null && x.SessionId.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (x.CounterpartyName != null && x.CounterpartyName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (x.Narration != null && x.Narration.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
            );
        }

        var selectedType = cmbTypeFilter.SelectedItem as ComboBoxItem;
        // The type is taken from the item's visible Content text, so only the exact labels "Salary
        // Outflows" and "Virtual Account Inflows" filter. Any other label, or no selection, keeps
        // both directions.
        string typeFilter = selectedType != null ? selectedType.Content.ToString() ?? "All Transactions" : "All Transactions";

        if (typeFilter == "Salary Outflows")
        {
            // Direction is compared exactly, so "OUTFLOW" must arrive in upper case to match.
            filtered = filtered.Where(x => x.Direction == "OUTFLOW");
        }
        else if (typeFilter == "Virtual Account Inflows")
        {
            filtered = filtered.Where(x => x.Direction == "INFLOW");
        }

        var finalList = filtered.ToList();
        dgHistory.ItemsSource = finalList;
        // The count is of the filtered rows, not of the whole cache.
        lblHistoryCount.Text = $"{finalList.Count} Records";
    }

    private void TxtHistoryFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Filters the cached list on every keystroke without calling the server.
        ApplyHistoryFilter();
    }

    private void CmbTypeFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skipped until the control has loaded. The Loaded sequence applies the filter itself
        // through LoadHistoryAsync.
        if (IsLoaded)
        {
            ApplyHistoryFilter();
        }
    }

    private async void BtnRefreshHistory_Click(object sender, RoutedEventArgs e)
    {
        // Refetches from the server, and the current search text and type filter are applied to
        // the new list.
        await LoadHistoryAsync();
    }
}

/// <summary>
/// Status returned by the environment endpoint for GET and PUT. The control reads only Mode,
/// IsActivated, CanTransfer and StatusMessage.
/// </summary>
public class ProvidusEnvironmentStatusViewModel
{
    public int CompanyId { get; set; }
    /// <summary>
    /// Stays "Test" when the JSON omits the mode.
    /// </summary>
    public string Mode { get; set; } = "Test";
    public bool IsActivated { get; set; }
    public bool TestActivated { get; set; }
    public bool LiveActivated { get; set; }
    public string Endpoint { get; set; } = "";
    public string SourceAccount { get; set; } = "";
    public bool CredentialsConfigured { get; set; }
    public bool TransfersEnabled { get; set; }
    public bool CanTransfer { get; set; }
    public string StatusMessage { get; set; } = "";
}

/// <summary>
/// Result of the activation check. The control reads only Activated and ResponseMessage.
/// </summary>
public class ProvidusActivationViewModel
{
    public bool Activated { get; set; }
    public string Mode { get; set; } = "Test";
    public string AccountStatus { get; set; } = "";
    public string AccountNumber { get; set; } = "";
    public string AccountName { get; set; } = "";
    public string ResponseCode { get; set; } = "";
    public string ResponseMessage { get; set; } = "";
}

public class BankCatalogResponseDto
{
    /// <summary>
    /// Defaults to an empty list, but LoadBanks also checks for null because JSON may set it
    /// explicitly.
    /// </summary>
    public List<BankItemDto> Banks { get; set; } = new List<BankItemDto>();
    public string ResponseCode { get; set; } = "";
    public string ResponseMessage { get; set; } = "";
}

/// <summary>
/// One bank in both combos. BankCode goes into the requests, and BankName appears only in the logs.
/// </summary>
public class BankItemDto
{
    public string BankCode { get; set; } = "";
    public string BankName { get; set; } = "";
}

public class WebhookResponseDto
{
    public bool RequestSuccessful { get; set; }
    public string SessionId { get; set; } = "";
    public string ResponseMessage { get; set; } = "";
    public string ResponseCode { get; set; } = "";
}

/// <summary>
/// Name enquiry result, serialized back to indented JSON for the log before its fields are printed.
/// </summary>
public class NameEnquiryResponseDto
{
    public string AccountName { get; set; } = "";
    public string AccountNumber { get; set; } = "";
    public string BankCode { get; set; } = "";
    public string Bvn { get; set; } = "";
    public string ResponseCode { get; set; } = "";
    public string ResponseMessage { get; set; } = "";
}

/// <summary>
/// Test transfer result. Its TransactionReference feeds the requery box.
/// </summary>
public class SingleTransferResponseDto
{
    public string TransactionReference { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string ResponseCode { get; set; } = "";
    public string ResponseMessage { get; set; } = "";
}

public class RequeryResponseDto
{
    public string TransactionReference { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string ResponseCode { get; set; } = "";
    public string ResponseMessage { get; set; } = "";
}

/// <summary>
/// One row of the history grid. Direction drives the type filter, and the reference, session,
/// counterparty name and narration are the fields the search matches.
/// </summary>
public class TransactionAuditItemDto
{
    public int Id { get; set; }
    public string TransactionType { get; set; } = "";
    public string Direction { get; set; } = "";
    public string TransactionReference { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string CounterpartyName { get; set; } = "";
    public string CounterpartyBank { get; set; } = "";
    public string CounterpartyAccount { get; set; } = "";
    public decimal Amount { get; set; }
    public string Narration { get; set; } = "";
    public DateTime TimestampUtc { get; set; }
    public string ResponseCode { get; set; } = "";
    public string Status { get; set; } = "";

    /// <summary>
    /// Joins bank and account with " - ": bank "B" and account "1" give "B - 1", and two empty
    /// fields give " - ".
    /// </summary>
    public string CounterpartyAccountDisplay => CounterpartyBank + " - " + CounterpartyAccount;
}
