using System;
using System.Collections.Generic;
using System.Linq;

namespace PririRo
{
    // DTOs of the main window and the notification poll. No WPF here: the stub API and the
    // tests compile this file too.

    public class CompanyProfileUpdateDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string RegistrationNumber { get; set; } = "";
        public string TaxNumber { get; set; } = "";
        public string ContactPerson { get; set; } = "";
        public string ContactPhone { get; set; } = "";
        public string ContactEmail { get; set; } = "";
        public string Address { get; set; } = "";
        public string Currency { get; set; } = "";
        public string Country { get; set; } = "";
    }

    /// <summary>
    /// The saved profile: the editable fields plus the logo and the virtual account.
    /// </summary>
    public class CompanyProfileDto : CompanyProfileUpdateDto
    {
        public string? LogoDataUrl { get; set; }
        public string VirtualAccountNumber { get; set; } = "";
        public string VirtualAccountBank { get; set; } = "";
        public decimal WalletBalance { get; set; }
    }

    public class CompanyLogoResponse
    {
        public string? LogoDataUrl { get; set; }
    }

    public class TwoFactorStatusResponse
    {
        public bool TwoFactorEnabled { get; set; }
        public string Email { get; set; } = "";
    }

    public class Toggle2FARequest
    {
        public bool Enable { get; set; }
    }

    public class ChangePasswordRequest
    {
        public string CurrentPassword { get; set; } = "";
        public string NewPassword { get; set; } = "";
    }

    public class AuthActionResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
    }

    public class DashboardDto
    {
        public int Headcount { get; set; }
        public decimal MonthlyBasePayroll { get; set; }
        public decimal OpenLoans { get; set; }
        public int PendingLeave { get; set; }
        public int PendingExpenses { get; set; }
        public PayrollPeriodDto? LatestPeriod { get; set; }
        public DashboardPayrollDto? LatestPayroll { get; set; }
    }

    /// <summary>
    /// A pay period; the dashboard shows the open one and the payroll tool runs payroll for it.
    /// </summary>
    public class PayrollPeriodDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    /// <summary>
    /// Totals of the latest payroll run.
    /// </summary>
    public class DashboardPayrollDto
    {
        public decimal GrossPay { get; set; }
        public decimal NetPay { get; set; }
        public decimal EmployeeDeductions { get; set; }
        public decimal EmployerContributions { get; set; }
    }

    public class PagedResultDto<T>
    {
        public List<T> Items { get; set; } = new();
    }

    public class EmployeeDto
    {
        public int Id { get; set; }
        public int DepartmentId { get; set; }
        public string EmployeeNumber { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string MiddleName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string Email { get; set; } = "";
        public string Phone { get; set; } = "";
        public string JobTitle { get; set; } = "";
        public DateTime DateOfHire { get; set; }
        public int EmploymentType { get; set; }
        public decimal BaseSalary { get; set; }
        public string BankName { get; set; } = "";
        public string BankAccountNumber { get; set; } = "";

        /// <summary>
        /// First, middle and last name with the blank parts left out.
        /// </summary>
        public string FullName => string.Join(" ", new[] { FirstName, MiddleName, LastName }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    public class DepartmentDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// A grade template. TaxRate is a percentage, for example 7.5 for 7.5%.
    /// </summary>
    public class PaymentStructureDto
    {
        public int Id { get; set; }
        public string GradeName { get; set; } = "";
        public decimal BasicSalary { get; set; }
        public decimal NetSalary { get; set; }
        public decimal Incentive { get; set; }
        public decimal TaxRate { get; set; }
        public decimal Bonus { get; set; }
        public decimal Commission { get; set; }
        public decimal BirthdayPayment { get; set; }
        public decimal ChildBirthPayment { get; set; }
        public decimal Deduction { get; set; }
    }

    public class PluginMetaDto
    {
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public string Sha256 { get; set; } = "";
    }

    public class SupportTicketSummaryDto
    {
        public int Id { get; set; }
        public List<SupportMessageSummaryDto> Messages { get; set; } = new();
    }

    public class SupportMessageSummaryDto
    {
        public int Id { get; set; }
        public string SenderRole { get; set; } = "";

        public bool IsFromSupportStaff => IsSupportStaffRole(SenderRole);

        /// <summary>
        /// The rule this poll and the support desk share: a role containing "Admin" in any case is
        /// support staff, except the employer's own "TenantAdmin". A missing role is not.
        /// </summary>
        public static bool IsSupportStaffRole(string? senderRole) => senderRole?.IndexOf("Admin", StringComparison.OrdinalIgnoreCase) >= 0 && senderRole != "TenantAdmin";
    }
}
