/*
 * A WPF user control for a support desk that, on load, reads the tenant's account summary and then
 * its support tickets; the order matters because the ticket query uses the company id stored by
 * the account call. Selecting a ticket fetches it again by id and maps its messages into chat view
 * models whose badge and colors depend on whether the sender is support staff. Replying, opening a
 * ticket and resolving one each post through ApiClient and then reload the chat or the ticket
 * list. The diagnostic, auto-repair and audit-report buttons post for the stored company id and
 * write their results into log text boxes. A plugin class exposes the control as a tool view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PririRo.Contracts;

namespace PririRo.Tools
{
    public partial class SupportDeskControl : UserControl
    {
        /// <summary>
        /// The ticket shown in the detail pane. The reply and resolve handlers read it, and
        /// RefreshTicketMessagesAsync compares against it to discard stale responses.
        /// </summary>
        private SupportTicketDto? _selectedTicket;
        /// <summary>
        /// Stays 0 until LoadAccountSummaryAsync receives a non-null account. Until then, every
        /// ticket, diagnostic, repair and audit call sends 0 as the company id.
        /// </summary>
        private int _currentCompanyId = 0;
        /// <summary>
        /// Replaced as a whole on each load and bound directly as the list box's items source.
        /// </summary>
        private List<SupportTicketDto> _tickets = new();

        public SupportDeskControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Both calls are awaited in sequence so the ticket query runs after _currentCompanyId is
        /// set. An account failure is only logged, so the tickets still load, using whatever id was
        /// stored before.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadAccountSummaryAsync();
            await LoadTicketsAsync();
        }

        /// <summary>
        /// A null account leaves every label unchanged. An exception is written only to the
        /// diagnostic log, with no dialog, so callers carry on normally.
        /// </summary>
        private async Task LoadAccountSummaryAsync()
        {
            try
            {
                var account = await ApiClient.GetAsync<TenantVirtualAccountDto>("api/providus/virtual-account");
                if (account != null)
                {
                    _currentCompanyId = account.CompanyId;
                    lblHeaderCompanyId.Text = account.CompanyId.ToString();
                    // Blank or whitespace names fall back to fixed placeholder text. The same
                    // pattern is used for the account number below.
                    lblTenantName.Text = string.IsNullOrWhiteSpace(account.CompanyName) ? "Unavailable" : account.CompanyName;
                    lblVirtualAccount.Text = string.IsNullOrWhiteSpace(account.VirtualAccountNumber) ? "Not configured" : account.VirtualAccountNumber;
                    // Only null falls back here, so an empty bank string shows as blank.
                    lblVirtualBank.Text = account.VirtualAccountBank ?? "Providus Bank";
                    // N2 formats with two decimals and group separators in the current culture;
                    // for example, 1234.5 shows as "NGN 1,234.50" under an English culture.
                    lblWalletBalance.Text = $"NGN {account.WalletBalance:N2}";

                    // Populate diagnostics banner
                    txtDiagCompanyId.Text = account.CompanyId.ToString();
                    txtDiagVA.Text = string.IsNullOrWhiteSpace(account.VirtualAccountNumber) ? "Not configured" : account.VirtualAccountNumber;
                    txtDiagLedger.Text = $"NGN {account.WalletBalance:N2}";
                }
            }
            catch (Exception ex)
            {
                txtDiagnosticLog.Text = $"[ERROR] Failed to load account details: {ex.Message}";
            }
        }

        /// <summary>
        /// Refreshes only the header and diagnostics banner; the ticket list is left as it is.
        /// </summary>
        private async void BtnQuickRefresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadAccountSummaryAsync();
        }

        private async Task LoadTicketsAsync()
        {
            try
            {
                // Filters by the stored company id passed as a query parameter.
                var tickets = await ApiClient.GetAsync<List<SupportTicketDto>>($"api/platform/support/tickets?companyId={_currentCompanyId}");
                // A null response becomes an empty list so the count check below and the binding
                // never see null.
                _tickets = tickets ?? new List<SupportTicketDto>();
                lstTickets.ItemsSource = _tickets;

                if (_tickets.Count > 0)
                {
                    // Setting the index goes through LstTickets_SelectionChanged, which fills the
                    // detail pane and loads that ticket's chat.
                    lstTickets.SelectedIndex = 0;
                }
                else
                {
                    txtActiveTicketSubject.Text = "No active support tickets found.";
                    txtActiveTicketStatus.Text = "-";
                    txtActiveTicketPriority.Text = "-";
                    txtActiveTicketCategory.Text = "-";
                    icChatMessages.ItemsSource = null;
                }
            }
            catch (Exception ex)
            {
                // On failure, the previous list and detail pane stay as they were.
                MessageBox.Show($"Failed to load support tickets:\n{ex.Message}", "Support Desk Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void BtnRefreshTickets_Click(object sender, RoutedEventArgs e)
        {
            await LoadTicketsAsync();
        }

        /// <summary>
        /// Also raised when the selection is cleared; the pattern match skips a null item, so the
        /// pane keeps its last values.
        /// </summary>
        private async void LstTickets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstTickets.SelectedItem is SupportTicketDto ticket)
            {
                _selectedTicket = ticket;
                txtActiveTicketSubject.Text = ticket.Subject;
                txtActiveTicketId.Text = $"(Ticket #{ticket.Id})";
                txtActiveTicketStatus.Text = ticket.Status;
                txtActiveTicketPriority.Text = ticket.Priority;
                txtActiveTicketCategory.Text = ticket.Category;
                // The comparison is exact and case-sensitive: only "Resolved" or "Closed" hides
                // the button, so "resolved" would still show it.
                btnResolveTicket.Visibility = ticket.Status != "Resolved" && ticket.Status != "Closed" ? Visibility.Visible : Visibility.Collapsed;

                // Awaited without blocking the UI, so another ticket can be selected before this
                // returns.
                await RefreshTicketMessagesAsync(ticket.Id);
            }
        }

        /// <summary>
        /// Fetches the ticket again by id, because the list entries are not relied on for messages.
        /// A null response or null Messages leaves the current chat as it is. A failure clears the
        /// chat and is shown. A response for a ticket no longer selected is dropped.
        /// </summary>
        private async Task RefreshTicketMessagesAsync(int ticketId)
        {
            try
            {
                var detail = await ApiClient.GetAsync<SupportTicketDto>($"api/platform/support/tickets/{ticketId}");
                // For example, if ticket 5 is selected and then ticket 7, the late response for 5
                // finds _selectedTicket.Id equal to 7 and returns here without touching the chat.
                if (_selectedTicket?.Id != ticketId) return;
                if (detail != null && detail.Messages != null)
                {
                    var viewModels = detail.Messages.Select(m => 
                    {
                        // The role check alone decides the look: staff messages get the blue badge
                        // and palette, and every other role gets the green employer styling.
                        var isFactoryAdmin = SupportMessageSummaryDto.IsSupportStaffRole(m.SenderRole);
                        return new ChatMessageViewModel
                        {
                            Id = m.Id,
                            SenderRole = m.SenderRole,
                            SenderName = m.SenderName,
                            MessageText = m.MessageText,
                            SentAtUtc = m.SentAtUtc,
                            SenderBadge = isFactoryAdmin ? "🛡️ FACTORY SUPPORT" : "👤 YOU (EMPLOYER)",
                            SenderColor = isFactoryAdmin ? "#2563EB" : "#15803D",
                            MessageBackground = isFactoryAdmin ? "#EFF6FF" : "#F0FDF4",
                            MessageBorder = isFactoryAdmin ? "#BFDBFE" : "#BBF7D0"
                        };
                    }).ToList();

                    icChatMessages.ItemsSource = viewModels;
                    // Scrolls so the last message in the list is in view after the items are
                    // replaced.
                    scrollMessages.ScrollToBottom();
                }
            }
            catch (Exception ex)
            {
                // The same staleness check as above, so a failed fetch for an old ticket does not
                // clear the chat of the ticket now selected.
                if (_selectedTicket?.Id != ticketId) return;
                icChatMessages.ItemsSource = null;
                MessageBox.Show($"Failed to load ticket messages:\n{ex.Message}", "Support Desk Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void BtnSendReply_Click(object sender, RoutedEventArgs e)
        {
            // Trimming first means a reply of only spaces is ignored silently, and the text is
            // sent without its outer whitespace.
            var msg = txtReplyMessage.Text.Trim();
            if (string.IsNullOrEmpty(msg)) return;

            if (_selectedTicket == null)
            {
                MessageBox.Show("Please select or open a ticket before sending a message.", "No Ticket Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disabling the button also blocks the Enter-key path in TxtReplyMessage_KeyDown until
            // the finally block enables it again.
            btnSendReply.IsEnabled = false;
            try
            {
                // The sender role and name are fixed values, not taken from the signed-in user.
                var payload = new
                {
                    SenderRole = "TenantAdmin",
                    SenderName = "Employer Admin",
                    Message = msg
                };

                await ApiClient.PostAsync<object>($"api/platform/support/tickets/{_selectedTicket.Id}/reply", payload);
                // The box is cleared only after the post succeeds; on failure the typed text stays
                // so it can be sent again.
                txtReplyMessage.Clear();
                await RefreshTicketMessagesAsync(_selectedTicket.Id);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to send message:\n{ex.Message}", "Transmission Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnSendReply.IsEnabled = true;
            }
        }

        private void TxtReplyMessage_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter sends only while the button is enabled, so pressing it again while a send is in
            // flight does not post the same text twice.
            if (e.Key == Key.Enter && btnSendReply.IsEnabled)
            {
                // KeyEventArgs derives from RoutedEventArgs, so the key event can be passed
                // straight to the click handler.
                BtnSendReply_Click(sender, e);
            }
        }

        private async void BtnNewTicket_Click(object sender, RoutedEventArgs e)
        {
            // InputBox returns an empty string when cancelled, so the whitespace check treats
            // cancel and a blank entry alike and stops without posting.
            var subject = Microsoft.VisualBasic.Interaction.InputBox("Enter the subject of your support inquiry / error inquiry:", "Open Support Ticket", "NIP Transfer / Payroll Assistance");
            if (string.IsNullOrWhiteSpace(subject)) return;

            var messageText = Microsoft.VisualBasic.Interaction.InputBox("Enter details / describe the error or request:", "Describe Issue", "Please assist with payroll disbursement verification.");
            if (string.IsNullOrWhiteSpace(messageText)) return;

            try
            {
                // Category and priority are fixed for every ticket opened here; only the subject
                // and first message come from the user.
                var payload = new
                {
                    CompanyId = _currentCompanyId,
                    Subject = subject.Trim(),
                    Category = "Payroll_Disbursement",
                    Priority = "High",
                    InitialMessage = messageText.Trim()
                };

                await ApiClient.PostAsync<object>("api/platform/support/tickets", payload);
                MessageBox.Show("Support ticket dispatched directly to Factory SuperAdmin desk!", "Ticket Submitted", MessageBoxButton.OK, MessageBoxImage.Information);
                // The reload selects the first ticket in the returned list, which need not be the
                // one just created.
                await LoadTicketsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to create ticket:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnResolveTicket_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedTicket == null) return;
            // Nothing is posted unless the user answers Yes.
            var confirm = MessageBox.Show($"Are you sure you want to mark Ticket #{_selectedTicket.Id} as Resolved?", "Confirm Resolution", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                var payload = new { Status = "Resolved" };
                await ApiClient.PostAsync<object>($"api/platform/support/tickets/{_selectedTicket.Id}/status", payload);
                MessageBox.Show("Ticket marked as Resolved.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                // The reload rebinds the list and selects the first ticket, which re-evaluates the
                // resolve button's visibility.
                await LoadTicketsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to update ticket status:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnRunDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            btnRunDiagnostics.IsEnabled = false;
            // Assignment replaces the whole log, so each scan starts from a clean log. The repair
            // handler appends instead.
            txtDiagnosticLog.Text = $"[HEALTH SCAN INITIATED]\nScanning account health for Employer ID: {_currentCompanyId}...\n" +
                                    $"Calling: POST /api/platform/diagnostics/inspect/{_currentCompanyId}...\n";

            try
            {
                // An empty anonymous object is sent as the request body.
                var report = await ApiClient.PostAsync<TenantDiagnosticReportDto>($"api/platform/diagnostics/inspect/{_currentCompanyId}", new { });
                
                var options = new JsonSerializerOptions { WriteIndented = true };
                // The raw report is shown in full before the summary; a null report serializes as
                // "null".
                var rawJson = JsonSerializer.Serialize(report, options);
                
                // Null-conditional access makes a null report produce blank values instead of
                // throwing; a null decimal formatted with N2 prints nothing.
                txtDiagnosticLog.Text += $"[DIAGNOSTIC REPORT RECEIVED]\n{rawJson}\n\n" +
                                         $"========================================\n" +
                                         $"Company: {report?.CompanyName} (ID: {report?.CompanyId})\n" +
                                         $"Total Employees: {report?.TotalEmployees}\n" +
                                         $"Missing Bank Routing Codes: {report?.EmployeesMissingBankCode}\n" +
                                         $"Pending/Stuck Payment Batches: {report?.PendingStuckTransactions}\n" +
                                         $"Virtual Account: {report?.VirtualAccountNumber}\n" +
                                         $"Wallet Balance: NGN {report?.WalletBalance:N2}\n" +
                                         $"Reconciled Ledger Balance: NGN {report?.CalculatedWalletLedgerTotal:N2}\n" +
                                         $"Variance: NGN {report?.WalletVariance:N2}\n" +
                                         $"========================================\n";

                // Issues and recommended actions are listed only when at least one issue is
                // present.
                if (report != null && report.DetectedIssues != null && report.DetectedIssues.Count > 0)
                {
                    txtDiagnosticLog.Text += "DETECTED ISSUES & FINDINGS:\n";
                    foreach (var issue in report.DetectedIssues)
                    {
                        txtDiagnosticLog.Text += $" • {issue}\n";
                    }
                    
                    txtDiagnosticLog.Text += "\nRECOMMENDED ACTIONS:\n";
                    foreach (var action in report.RecommendedActions)
                    {
                        txtDiagnosticLog.Text += $" • {action}\n";
                    }
                }
            }
            catch (Exception ex)
            {
                txtDiagnosticLog.Text += $"\n[ERROR] Diagnostic scan failed:\n{ex.Message}";
            }
            finally
            {
                btnRunDiagnostics.IsEnabled = true;
            }
        }

        private async void BtnAutoRepair_Click(object sender, RoutedEventArgs e)
        {
            btnAutoRepair.IsEnabled = false;
            // Appended, so any earlier scan output stays above the repair results.
            txtDiagnosticLog.Text += $"\n\n[AUTO-REPAIR TRIGGERED]\nExecuting 1-click diagnostic repair pipeline for Employer ID: {_currentCompanyId}...\n" +
                                     $"Calling: POST /api/platform/diagnostics/repair/{_currentCompanyId}...\n";

            try
            {
                var result = await ApiClient.PostAsync<TenantRepairResultDto>($"api/platform/diagnostics/repair/{_currentCompanyId}", new { });
                
                var options = new JsonSerializerOptions { WriteIndented = true };
                var rawJson = JsonSerializer.Serialize(result, options);
                // A null result counts as a failure, the same as Success being false.
                bool repaired = result != null && result.Success;
                
                txtDiagnosticLog.Text += $"[REPAIR COMPLETED]\n{rawJson}\n\n" +
                                         $"========================================\n" +
                                         $"Status: {(repaired ? "SUCCESSFULLY REPAIRED" : "FAILED")}\n" +
                                         $"Bank Codes Fixed: {result?.BankCodesRepaired}\n" +
                                         $"Stuck Transactions Reconciled: {result?.StuckTransactionsReconciled}\n" +
                                         $"Summary: {result?.SummaryMessage}\n" +
                                         $"========================================\n";

                // The header is reloaded so a resynced wallet balance shows. This runs before the
                // dialog, whose title and icon follow the result's Success flag.
                await LoadAccountSummaryAsync();
                // The dialog text falls back to a fixed message when there is no result; the title
                // and icon follow the repaired flag computed above.
                MessageBox.Show(result?.SummaryMessage ?? "No repair result was returned.", repaired ? "Auto-Repair Success" : "Auto-Repair Incomplete", MessageBoxButton.OK, repaired ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Failures go to both the log and a dialog, while the scan handler only logs them.
                txtDiagnosticLog.Text += $"\n[ERROR] Auto-repair failed:\n{ex.Message}";
                MessageBox.Show($"Auto-repair failed:\n{ex.Message}", "Repair Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnAutoRepair.IsEnabled = true;
            }
        }

        private async void BtnSendAuditReport_Click(object sender, RoutedEventArgs e)
        {
            var recipient = txtAuditRecipient.Text.Trim();
            var subject = txtAuditSubject.Text.Trim();
            var notes = txtAuditNotes.Text.Trim();

            // The only format check is that an '@' is present; for example, "ops@" passes.
            if (string.IsNullOrEmpty(recipient) || !recipient.Contains("@"))
            {
                MessageBox.Show("Please enter a valid recipient email address.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btnSendAuditReport.IsEnabled = false;
            // Assignment replaces any earlier audit log before the new attempt starts.
            txtAuditLog.Text = $"[COMPILING AUDIT REPORT]\nCompiling transaction ledger and Providus settlement history for Employer ID {_currentCompanyId}...\nTarget Email: {recipient}\n\n" +
                               $"Calling: POST /api/platform/reports/email-audit...\n";

            try
            {
                var payload = new
                {
                    CompanyId = _currentCompanyId,
                    Recipient = recipient,
                    Subject = subject,
                    SupportNotes = notes
                };

                var response = await ApiClient.PostAsync<EmailAuditReportResponseDto>("api/platform/reports/email-audit", payload);
                // A report the server did not send is reported as a failure below.
                if (response == null || !response.Sent)
                {
                    // Throwing sends this case through the same catch as transport errors, so it
                    // is logged and shown the same way; the server's message is used when present.
                    throw new InvalidOperationException(response?.Message ?? "The server returned no dispatch confirmation.");
                }

                // Each value comes from the server response, not the form.
                txtAuditLog.Text += $"[REPORT DISPATCHED]\nRecipient: {response.Recipient}\nSent At (UTC): {response.SentAtUtc:yyyy-MM-dd HH:mm:ss}\n\n" +
                                    $"================================================================================\n" +
                                    $"{response.ReportContentPreview}\n";

                // The dialog names the recipient typed in the form, while the log above shows the
                // recipient returned by the server.
                MessageBox.Show($"Settlement and transaction audit report dispatched to {recipient}!", "Report Dispatched", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                txtAuditLog.Text += $"\n[ERROR] Failed to dispatch report:\n{ex.Message}";
                MessageBox.Show($"Failed to send audit report:\n{ex.Message}", "Email Dispatch Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnSendAuditReport.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Display model for one chat entry. The defaults match the staff palette until
    /// RefreshTicketMessagesAsync sets the colors from the sender role.
    /// </summary>
    public class ChatMessageViewModel
    {
        public int Id { get; set; }
        public string SenderRole { get; set; } = "";
        public string SenderName { get; set; } = "";
        public string MessageText { get; set; } = "";
        public DateTime SentAtUtc { get; set; }
        
        public string SenderBadge { get; set; } = "";
        /// <summary>
        /// Hex color strings for the XAML bindings to use.
        /// </summary>
        public string SenderColor { get; set; } = "#2563EB";
        public string MessageBackground { get; set; } = "#EFF6FF";
        public string MessageBorder { get; set; } = "#BFDBFE";
    }

    /// <summary>
    /// Both list entries and the single-ticket detail use this shape. Messages defaults to an empty
    /// list, but a JSON null can still set it to null, which RefreshTicketMessagesAsync checks for.
    /// </summary>
    public class SupportTicketDto
    {
        public int Id { get; set; }
        public int CompanyId { get; set; }
        public string CompanyName { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Category { get; set; } = "";
        public string Status { get; set; } = "";
        public string Priority { get; set; } = "";
        public string CreatedBy { get; set; } = "";
        public DateTime CreatedAtUtc { get; set; }
        public DateTime? ResolvedAtUtc { get; set; }
        public List<SupportMessageDto> Messages { get; set; } = new();
    }

    public class SupportMessageDto
    {
        public int Id { get; set; }
        public int TicketId { get; set; }
        public string SenderRole { get; set; } = "";
        public string SenderName { get; set; } = "";
        public string MessageText { get; set; } = "";
        public DateTime SentAtUtc { get; set; }
    }

    /// <summary>
    /// Result of the health scan. The scan handler prints a subset of these fields and serializes
    /// all of them as raw JSON.
    /// </summary>
    public class TenantDiagnosticReportDto
    {
        public int CompanyId { get; set; }
        public string CompanyName { get; set; } = "";
        public bool IsActive { get; set; }
        public decimal WalletBalance { get; set; }
        public decimal CalculatedWalletLedgerTotal { get; set; }
        public decimal WalletVariance { get; set; }
        public string VirtualAccountNumber { get; set; } = "";
        public int TotalEmployees { get; set; }
        public int EmployeesMissingBankCode { get; set; }
        public int TotalPayrollBatches { get; set; }
        public int PendingStuckTransactions { get; set; }
        public int FailedTransactionsCount { get; set; }
        /// <summary>
        /// Initialized to empty lists, but a JSON null response can still replace them.
        /// </summary>
        public List<string> DetectedIssues { get; set; } = new();
        public List<string> RecommendedActions { get; set; } = new();
        public DateTime DiagnosticTimestampUtc { get; set; }
    }

    /// <summary>
    /// Result of the repair call. The repair handler uses Success to pick the status text, dialog
    /// title and icon.
    /// </summary>
    public class TenantRepairResultDto
    {
        public int CompanyId { get; set; }
        public bool Success { get; set; }
        public int BankCodesRepaired { get; set; }
        public int StuckTransactionsReconciled { get; set; }
        public bool WalletResynced { get; set; }
        public string SummaryMessage { get; set; } = "";
        public DateTime RepairedAtUtc { get; set; }
    }

    /// <summary>
    /// Reply from the audit dispatch. Sent must be true for the report to be treated as delivered,
    /// and Message supplies the error text otherwise.
    /// </summary>
    public class EmailAuditReportResponseDto
    {
        public bool Sent { get; set; }
        public string Recipient { get; set; } = "";
        public string Message { get; set; } = "";
        public DateTime SentAtUtc { get; set; }
        public string ReportContentPreview { get; set; } = "";
    }

    /// <summary>
    /// Registers the support desk as a tool: GetView ignores its context and returns a new control
    /// on each call, so no state is shared between views.
    /// </summary>
    public class SupportDeskPlugin : IToolPlugin
    {
        public string Name => "💬 Help & Live Support Desk";
        public string Description => "Direct 2-way live chat with QuadeRen Factory SuperAdmin, automated payroll health diagnostics, and settlement audit reports.";
        /// <summary>
        /// Uses the assembly's version when there is one, and otherwise the fixed fallback string.
        /// </summary>
        public string Version => GetType().Assembly.GetName().Version?.ToString() ?? "1.0.0.0";

        public UserControl GetView(object? context)
        {
            return new SupportDeskControl();
        }
    }
}
