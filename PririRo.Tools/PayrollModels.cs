/*
 * Plain data shapes for payroll runs, per-employee pay lines, payment batches, disbursement
 * summaries, payment schedules and a tenant's virtual account. Only PayrollLineDto holds logic.
 * Its fee, fee text and outflow properties are recomputed on every read from BankName and NetPay,
 * through the static helpers IsProvidusBank and GetTransferFee, so changing either input updates
 * all three at once.
 */
using System;
using System.Collections.Generic;

namespace PririRo.Tools;

public class PayrollRunRequestDto
{
    public int PeriodId { get; set; }
    public string RequestedBy { get; set; } = "";
}

public class PayrollRunSummaryDto
{
    public int Id { get; set; }
    public int PeriodId { get; set; }
    public string Status { get; set; } = "";
}

public class PayrollRunDto
{
    public int Id { get; set; }
    public string Status { get; set; } = "";
    public List<PayrollLineDto> Lines { get; set; } = new();
}

public class PayrollLineDto
{
    public bool IsSelected { get; set; }
    public int EmployeeId { get; set; }
    public string EmployeeNumber { get; set; } = "";
    public string EmployeeName { get; set; } = "";
    
    /// <summary>
    /// Because this default does not contain "Providus", a line whose bank is never set is charged
    /// a NIP fee.
    /// </summary>
    public string BankName { get; set; } = "Access Bank";
    public string BankAccountNumber { get; set; } = "";
    public string PaymentStatus { get; set; } = "Pending";
    
    public decimal BaseSalary { get; set; }
    public decimal GrossPay { get; set; }
    public decimal IncomeTax { get; set; }
    public decimal EmployeePension { get; set; }
    public decimal NetPay { get; set; }

    // Transfer fee by NIP amount tier; transfers to Providus are free
    public decimal TransferFee => GetTransferFee(BankName, NetPay);
    /// <summary>
    /// Uses the same Providus test as the fee, so the text and the amount always agree; a
    /// non-Providus line with NetPay 30000 reads "NGN 26.88 (NIP Fee)".
    /// </summary>
    public string TransferFeeDisplay => IsProvidusBank(BankName) ? "NGN 0.00 (Providus Free)" : $"NGN {TransferFee:N2} (NIP Fee)";
    /// <summary>
    /// Example: NetPay 30000 to a non-Providus bank gives 30000 + 26.88 = 30026.88.
    /// </summary>
    public decimal TotalOutflow => NetPay + TransferFee;

    /// <summary>
    /// Matches "Providus" anywhere in the name, ignoring case, so "Providus Bank" and "PROVIDUS"
    /// both count; null, empty or blank names are treated as other banks.
    /// </summary>
    public static bool IsProvidusBank(string bankName)
    {
        if (string.IsNullOrWhiteSpace(bankName)) return false;
        return bankName.IndexOf("Providus", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Each tier includes its upper bound: 5000.00 costs 10.75, 5000.01 costs 26.88, 50000.00 costs
    /// 26.88, and anything above costs 53.75. Zero or negative amounts fall into the lowest tier
    /// and still cost 10.75 unless the bank is Providus.
    /// </summary>
    public static decimal GetTransferFee(string bankName, decimal amount)
    {
        if (IsProvidusBank(bankName))
        {
            return 0.00m;
        }

        if (amount <= 5000.00m)
        {
            return 10.75m;
        }
        else if (amount <= 50000.00m)
        {
            return 26.88m;
        }
        else
        {
            return 53.75m;
        }
    }
}

public class PaymentBatchDto
{
    public int Id { get; set; }
    public string Status { get; set; } = "";
    public List<PaymentInstructionDto> Instructions { get; set; } = new();
}

public class PaymentInstructionDto
{
    public int EmployeeId { get; set; }
    public string Status { get; set; } = "";
}

public class BatchDisbursementSummaryDto
{
    public int BatchId { get; set; }
    public int PayrollRunId { get; set; }
    public decimal TotalDisbursedAmount { get; set; }
    public int TotalEmployeesSelected { get; set; }
    public int SuccessfulTransfers { get; set; }
    public int FailedTransfers { get; set; }
    public string Reference { get; set; } = "";
    public string Status { get; set; } = "";
    public List<EmployeeDisbursementResultItemDto> Details { get; set; } = new();
}

/// <summary>
/// One employee's outcome in a disbursement batch, as the payroll screen's log prints it.
/// </summary>
public class EmployeeDisbursementResultItemDto
{
    public string EmployeeName { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal TransferFee { get; set; }
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
}

public class CreatePayrollScheduleDto
{
    /// <summary>
    /// Nullable ids let a schedule be created without a company, run or period, while
    /// PayrollScheduleDto keeps CompanyId as a plain int.
    /// </summary>
    public int? CompanyId { get; set; }
    public int? PayrollRunId { get; set; }
    public int? PeriodId { get; set; }
    public string ScheduleName { get; set; } = "";
    public DateTime ScheduledDateUtc { get; set; }
    public string PaymentMode { get; set; } = "FULL_BATCH";
    public List<int> SelectedStaffIds { get; set; } = new();
    public decimal TargetAmount { get; set; }
    public int StaffCount { get; set; }
    public string Narration { get; set; } = "SALARY PAYMENT";
}

public class PayrollScheduleDto
{
    public int Id { get; set; }
    public int CompanyId { get; set; }
    public int? PayrollRunId { get; set; }
    public int? PeriodId { get; set; }
    public string ScheduleName { get; set; } = "";
    public DateTime ScheduledDateUtc { get; set; }
    public string PaymentMode { get; set; } = "";
    /// <summary>
    /// Holds the selected staff ids as one string, unlike the List&lt;int&gt; used when creating a
    /// schedule.
    /// </summary>
    public string SelectedStaffIds { get; set; } = "";
    public decimal TargetAmount { get; set; }
    public int StaffCount { get; set; }
    public string Narration { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime? ExecutedAtUtc { get; set; }
    public string CreatedBy { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
}

public class ExecuteScheduleResultDto
{
    public bool Success { get; set; }
    public int ScheduleId { get; set; }
    public int DisbursedCount { get; set; }
    public decimal TotalDisbursed { get; set; }
    public string Message { get; set; } = "";
    public DateTime ExecutedAtUtc { get; set; }
}

public class TenantVirtualAccountDto
{
    public int CompanyId { get; set; }
    public string CompanyName { get; set; } = "";
    public string VirtualAccountNumber { get; set; } = "";
    public string VirtualAccountName { get; set; } = "";
    /// <summary>
    /// These defaults describe a Basic Plan tenant with a Providus virtual account, room for 15
    /// employees and a zero disbursement fee percentage.
    /// </summary>
    public string VirtualAccountBank { get; set; } = "Providus Bank";
    public decimal WalletBalance { get; set; }
    public string PlanName { get; set; } = "Basic Plan";
    public int MaxEmployees { get; set; } = 15;
    public decimal DisbursementFeePercent { get; set; } = 0.00m;
}
