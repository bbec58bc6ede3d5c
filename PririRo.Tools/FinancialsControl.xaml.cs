/*
 * Shows either expense claims or employee loans in one grid, switched by two buttons that set a
 * mode flag and reload. RefreshList fetches the current mode's records through ApiClient and maps
 * each one into a common FinancialItem row. It binds the rows only if the mode has not changed
 * while the fetch was running. Approving an expense posts for the selected row and then reloads
 * the list, so the grid shows the new status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PririRo.Tools;

public partial class FinancialsControl : UserControl
{
    /// <summary>
    /// Read by both RefreshList and the approve handler; it starts true, so the approve check
    /// passes even before either load button is clicked.
    /// </summary>
    private bool _showingExpenses = true;

    public FinancialsControl()
    {
        InitializeComponent();
    }

    private async void BtnLoadExpenses_Click(object sender, RoutedEventArgs e)
    {
        _showingExpenses = true;
        // Only expenses have an approve call here, so the button is hidden in loan mode.
        btnApproveExpense.Visibility = Visibility.Visible;
        await RefreshList();
    }

    private async void BtnLoadLoans_Click(object sender, RoutedEventArgs e)
    {
        _showingExpenses = false;
        btnApproveExpense.Visibility = Visibility.Collapsed;
        await RefreshList();
    }

    private async Task RefreshList()
    {
        try
        {
            // Clearing first removes the old mode's rows while the fetch is pending, and the grid
            // stays empty if the fetch fails.
            dgFinancials.ItemsSource = null;
            var items = new List<FinancialItem>();
            // Captured before the await so the check after it can detect a mode switch made during
            // the fetch.
            bool loadingExpenses = _showingExpenses;

            if (loadingExpenses)
            {
                var expenses = await ApiClient.GetAsync<List<ExpenseDto>>("api/expenses");
                // A null response binds an empty list instead of failing.
                if (expenses != null)
                {
                    items.AddRange(expenses.Select(x => new FinancialItem
                    {
                        Id = x.Id,
                        EmployeeId = x.EmployeeId,
                        Detail = $"Expense Category: {x.Category} ({x.Description})",
                        Amount = x.Amount,
                        Status = x.Status
                    }));
                }
            }
            else
            {
                var loans = await ApiClient.GetAsync<List<LoanDto>>("api/loans");
                if (loans != null)
                {
                    // For loans, Amount holds the remaining Balance, and Status comes from
                    // IsActive; for example, principal 5000 and monthly 250 give "Active Loan
                    // (Principal: 5,000.00, Monthly: 250.00)", using the current culture's
                    // separators.
                    items.AddRange(loans.Select(x => new FinancialItem
                    {
                        Id = x.Id,
                        EmployeeId = x.EmployeeId,
                        Detail = $"{(x.IsActive ? "Active" : "Closed")} Loan (Principal: {x.Principal:N2}, Monthly: {x.MonthlyDeduction:N2})",
                        Amount = x.Balance,
                        Status = x.IsActive ? "Active" : "Closed"
                    }));
                }
            }

            // A fetch that finishes after the user switched to the other mode is dropped, so its
            // rows never show under the other mode's buttons.
            if (loadingExpenses == _showingExpenses) dgFinancials.ItemsSource = items;
        }
        catch (Exception ex)
        {
            // The grid was cleared before the fetch, so after this message it stays empty.
            MessageBox.Show("Failed to load financial records:\n" + ex.Message, "API Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void BtnApproveExpense_Click(object sender, RoutedEventArgs e)
    {
        // The mode check rejects a selection while loans are shown, even though the button is
        // hidden then.
        if (dgFinancials.SelectedItem is FinancialItem selected && _showingExpenses)
        {
            try
            {
                // Posts an empty body and ignores the response; the Id comes from the selected
                // row.
                await ApiClient.PostAsync<object>($"api/expenses/{selected.Id}/approve", new { });
                MessageBox.Show("Expense approved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                await RefreshList();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Approval failed:\n" + ex.Message, "API Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        else
        {
            MessageBox.Show("Please select an expense claim to approve.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}

/// <summary>
/// A single row shape for both modes, so the grid needs only one set of columns.
/// </summary>
public class FinancialItem
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public string Detail { get; set; } = "";
    public decimal Amount { get; set; }
    public string Status { get; set; } = "";
}
