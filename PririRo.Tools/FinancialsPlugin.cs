using System;
using System.Windows.Controls;
using PririRo.Contracts;

namespace PririRo.Tools;

public class FinancialsPlugin : IToolPlugin
{
    public string Name => "Financials Manager";
    public string Description => "Manage employee loans and approve business expenses.";
    public string Version => GetType().Assembly.GetName().Version?.ToString() ?? "1.0.0.0";

    public UserControl GetView(object? context)
    {
        return new FinancialsControl();
    }
}

public class ExpenseDto
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public decimal Amount { get; set; }
    public string Category { get; set; } = "";
    public string Status { get; set; } = "";
    public string Description { get; set; } = "";
}

/// <summary>
/// Balance, not Principal, becomes the row's Amount in the grid.
/// </summary>
public class LoanDto
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public decimal Principal { get; set; }
    public decimal MonthlyDeduction { get; set; }
    public decimal Balance { get; set; }
    public bool IsActive { get; set; }
}
