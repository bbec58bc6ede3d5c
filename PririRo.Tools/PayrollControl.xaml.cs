/*
 * Shows the company wallet, the pay periods and the payroll runs, and lets the user calculate a
 * run for a period, tick its lines and pay them. When the control is shown it loads the wallet,
 * then the periods, then the runs. Selecting a run, whether by hand or through LoadRunsAsync,
 * raises the selection change that loads that run's lines into the grid. Both actions reload the
 * run list with the affected run's id so it stays selected. After a disbursement the wallet is
 * reloaded as well, and _walletBalance, kept from the last wallet load, is only shown in the
 * confirmation prompt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PririRo.Tools;

public partial class PayrollControl : UserControl
{
    /// <summary>
    /// The balance of the last wallet load, shown in the confirmation before a disbursement.
    /// </summary>
    private decimal _walletBalance;

    public PayrollControl()
    {
        InitializeComponent();
        // Loaded can fire again when the control re-enters the visual tree, and each time all
        // three loads repeat.
        Loaded += PayrollControl_Loaded;
    }

    /// <summary>
    /// Each loader catches its own exceptions, so one failure never stops the later loads.
    /// </summary>
    private async void PayrollControl_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadWalletAsync();
        await LoadPeriodsAsync();
        // A null id never equals a run's int Id, so the first run the service lists is selected.
        await LoadRunsAsync(null);
    }

    private async Task LoadWalletAsync()
    {
        try
        {
            var wallet = await ApiClient.GetAsync<TenantVirtualAccountDto>("api/providus/virtual-account");
            // A null wallet leaves the labels and _walletBalance as they were, which is zero
            // before any successful load.
            if (wallet != null)
            {
                _walletBalance = wallet.WalletBalance;
                lblWalletBalance.Text = $"NGN {wallet.WalletBalance:N2}";
                lblPlanName.Text = wallet.PlanName;
            }
        }
        catch (Exception ex)
        {
            // _walletBalance keeps its previous value here, so the next confirmation shows the
            // last balance that loaded.
            lblWalletBalance.Text = "Unavailable";
            txtDisbursementLog.Text = "Failed to load wallet: " + ex.Message;
        }
    }

    private async void BtnRefreshWallet_Click(object sender, RoutedEventArgs e)
    {
        await LoadWalletAsync();
    }

    private async Task LoadPeriodsAsync()
    {
        try
        {
            // A null response becomes an empty list, so the picker is emptied instead of the count
            // check throwing.
            var periods = await ApiClient.GetAsync<List<PayrollPeriodDto>>("api/payroll/periods") ?? new List<PayrollPeriodDto>();
            cmbPeriods.ItemsSource = periods;
            // The last period in the list is the latest one.
            if (periods.Count > 0) cmbPeriods.SelectedIndex = periods.Count - 1;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to load pay periods:\n" + ex.Message, "API Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Rebinds the run picker and selects the run with the given id, or else the first run the
    /// service lists; the selection change then loads that run's lines.
    /// </summary>
    private async Task LoadRunsAsync(int? selectRunId)
    {
        try
        {
            var runs = await ApiClient.GetAsync<List<PayrollRunSummaryDto>>("api/payroll/runs") ?? new List<PayrollRunSummaryDto>();
            cmbRuns.ItemsSource = runs;
            // For example, with runs 3, 2 and 1 listed and id 7 asked for, no run matches and run
            // 3 is selected.
            cmbRuns.SelectedItem = runs.FirstOrDefault(x => x.Id == selectRunId) ?? runs.FirstOrDefault();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to load payroll runs:\n" + ex.Message, "API Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void CmbRuns_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Rebinding the picker can briefly leave no selection, and that case loads nothing.
        if (cmbRuns.SelectedItem is PayrollRunSummaryDto run)
        {
            await LoadRunAsync(run.Id);
        }
    }

    /// <summary>
    /// Cleared first, so the lines of another run never stay visible after a failed load.
    /// </summary>
    private async Task LoadRunAsync(int runId)
    {
        try
        {
            dgPayrollLines.ItemsSource = null;
            lblRunStatus.Text = "";
            var run = await ApiClient.GetAsync<PayrollRunDto>($"api/payroll/runs/{runId}");
            if (run != null)
            {
                dgPayrollLines.ItemsSource = run.Lines;
                lblRunStatus.Text = run.Status;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to load payroll run:\n" + ex.Message, "API Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void BtnRunPayroll_Click(object sender, RoutedEventArgs e)
    {
        if (cmbPeriods.SelectedItem is not PayrollPeriodDto period)
        {
            MessageBox.Show("Please select a pay period to run payroll for.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The button stays disabled while the call is pending, so a second click cannot start
        // another run for the same period; finally enables it again on success and on failure.
        btnRunPayroll.IsEnabled = false;
        try
        {
            var request = new PayrollRunRequestDto { PeriodId = period.Id, RequestedBy = AppConfig.AuthUser };
            var summary = await ApiClient.PostAsync<PayrollRunSummaryDto>("api/payroll/runs", request);
            // A null summary prints an empty run number, and the reload below then falls back to
            // the first listed run.
            MessageBox.Show($"Payroll run #{summary?.Id} calculated for {period.Name}.", "Payroll Calculated", MessageBoxButton.OK, MessageBoxImage.Information);
            await LoadRunsAsync(summary?.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Payroll run failed:\n" + ex.Message, "API Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            btnRunPayroll.IsEnabled = true;
        }
    }

    private async void BtnAuthorize_Click(object sender, RoutedEventArgs e)
    {
        var run = cmbRuns.SelectedItem as PayrollRunSummaryDto;
        // The ticked lines are read from the grid's current source, which is the loaded run's
        // Lines list. With no run loaded the cast gives null and the list is empty.
        var selected = (dgPayrollLines.ItemsSource as IEnumerable<PayrollLineDto>)?.Where(x => x.IsSelected).ToList() ?? new List<PayrollLineDto>();
        if (run == null || selected.Count == 0)
        {
            MessageBox.Show("Please tick at least one employee to pay.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The sum includes each line's transfer fee, since that is what leaves the wallet.
        decimal total = selected.Sum(x => x.TotalOutflow);
        // The balance is only shown here; the total is not compared with it before the call.
        if (MessageBox.Show($"Authorize {selected.Count} salary payment(s) totalling NGN {total:N2} (net pay plus transfer fees)?\n\nWallet balance: NGN {_walletBalance:N2}",
            "Confirm Disbursement", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        btnAuthorize.IsEnabled = false;
        // The log is replaced at the start of each disbursement, and everything below is appended
        // to it.
        txtDisbursementLog.Text = $"[DISBURSEMENT]\nPaying {selected.Count} employee(s) from payroll run #{run.Id}...\nEndpoint: POST /api/payroll/runs/{run.Id}/disburse\n";

        try
        {
            // Only the employee ids are sent, not the amounts shown in this prompt.
            var request = new { EmployeeIds = selected.Select(x => x.EmployeeId).ToList() };
            var result = await ApiClient.PostAsync<BatchDisbursementSummaryDto>($"api/payroll/runs/{run.Id}/disburse", request);

            txtDisbursementLog.Text += $"========================================\n" +
                                       $"Batch: #{result?.BatchId} ({result?.Reference})\n" +
                                       $"Status: {result?.Status}\n" +
                                       $"Selected: {result?.TotalEmployeesSelected}, Paid: {result?.SuccessfulTransfers}, Failed: {result?.FailedTransfers}\n" +
                                       $"Total Disbursed: NGN {result?.TotalDisbursedAmount:N2}\n" +
                                       $"========================================\n";
            // Null details give the summary block alone, with no per-employee rows.
            foreach (var item in result?.Details ?? new List<EmployeeDisbursementResultItemDto>())
            {
                txtDisbursementLog.Text += $" • {item.EmployeeName}: NGN {item.Amount:N2} + fee NGN {item.TransferFee:N2} - {item.Status} {item.Message}\n";
            }

            // Reloading the run shows the new payment statuses and run status, and reloading the
            // wallet brings the shown balance up to date.
            await LoadRunsAsync(run.Id);
            await LoadWalletAsync();
        }
        catch (Exception ex)
        {
            // The error goes after the header already written, so the log shows which batch was
            // being attempted.
            txtDisbursementLog.Text += "\n[ERROR]\nDisbursement failed:\n" + ex.Message;
            MessageBox.Show("Disbursement failed:\n" + ex.Message, "API Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            btnAuthorize.IsEnabled = true;
        }
    }
}
