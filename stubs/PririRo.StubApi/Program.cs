// Stand-in for the payroll HTTP API that the desktop client and its tool plugins call. It holds
// one company in memory, loaded from seed.json at start; what it is told to change stays changed
// until it stops. E-mails are printed to the console instead of being sent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using PririRo;
using PririRo.Tools;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var contentRoot = builder.Environment.ContentRootPath;
var seedPath = Path.Combine(contentRoot, builder.Configuration["SeedFile"] ?? "seed.json");
var data = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), new JsonSerializerOptions(JsonSerializerDefaults.Web))
           ?? throw new InvalidOperationException("The seed file is empty: " + seedPath);
var pluginFiles = (builder.Configuration.GetSection("PluginFiles").Get<string[]>() ?? Array.Empty<string>())
    .Select(p => Path.GetFullPath(Path.Combine(contentRoot, p))).ToList();
bool liveTransfersEnabled = builder.Configuration.GetValue<bool>("ProvidusLiveEnableTransfers");

var company = data.Company;
var wallet = data.Wallet;
var sessions = new Dictionary<string, StubUser>();
var signInCodes = new Dictionary<string, PendingCode>();
var resetCodes = new Dictionary<string, PendingCode>();
var runs = new List<StoredRun>();
var tickets = new List<Ticket>();
var provider = new ProviderState();
int batchCount = 0;

var anonymousPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
{
    "/api/auth/login", "/api/auth/2fa/verify", "/api/auth/2fa/resend", "/api/auth/forgot-password", "/api/auth/reset-password"
};

// One request at a time, so the in-memory data needs no further locking.
var gate = new SemaphoreSlim(1, 1);
app.Use(async (ctx, next) =>
{
    await gate.WaitAsync();
    try { await next(); }
    finally { gate.Release(); }
});

// Every call but sign-in needs a bearer token, and works on that user's company.
app.Use(async (ctx, next) =>
{
    if (!anonymousPaths.Contains(ctx.Request.Path.Value ?? ""))
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        if (!sessions.TryGetValue(token, out var user))
        {
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await ctx.Response.WriteAsJsonAsync(new { message = "Sign in first: a valid bearer token is required." });
            return;
        }
        if (user.CompanyId != company.Id)
        {
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            await ctx.Response.WriteAsJsonAsync(new { message = "This account is not assigned to a company." });
            return;
        }
        ctx.Items["user"] = user;
    }
    await next();
});

StubUser CurrentUser(HttpContext ctx) => (StubUser)ctx.Items["user"]!;

// ---------------------------------------------------------------- auth
object StartSession(StubUser user)
{
    var token = NewToken();
    sessions[token] = user;
    return new { requires2FA = false, token, role = user.Role, username = user.Username, companyId = user.CompanyId };
}

PendingCode MailCode(StubUser user, string subject, TimeSpan lifetime)
{
    var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    Mail(user.Email, subject, $"Your 6-digit code is {code}. It expires in {lifetime.TotalMinutes:0} minutes.");
    return new PendingCode(user, code, DateTime.UtcNow + lifetime);
}

StubUser? FindUser(string? identifier) => data.Users.FirstOrDefault(u =>
    string.Equals(u.Username, identifier?.Trim(), StringComparison.OrdinalIgnoreCase) ||
    string.Equals(u.Email, identifier?.Trim(), StringComparison.OrdinalIgnoreCase));

app.MapPost("/api/auth/login", (LoginRequest req) =>
{
    var user = data.Users.FirstOrDefault(u => string.Equals(u.Username, req.Username?.Trim(), StringComparison.OrdinalIgnoreCase));
    if (user == null || user.Password != req.Password) return Fail(401, "Invalid username or password.");
    if (user.Disabled) return Fail(403, "This account has been disabled. Contact your company administrator.");
    if (!user.TwoFactorEnabled) return Results.Ok(StartSession(user));

    var temp = NewToken();
    signInCodes[temp] = MailCode(user, "Your sign-in verification code", TimeSpan.FromMinutes(10));
    return Results.Ok(new { requires2FA = true, tempSessionToken = temp, role = user.Role, username = user.Username, emailMasked = MaskEmail(user.Email) });
});

app.MapPost("/api/auth/2fa/verify", (VerifyRequest req) =>
{
    if (!signInCodes.TryGetValue(req.TempSessionToken ?? "", out var pending) || !pending.Matches(req.Code))
        return Fail(401, "Invalid or expired verification code.");
    signInCodes.Remove(req.TempSessionToken!);
    return Results.Ok(StartSession(pending.User));
});

app.MapPost("/api/auth/2fa/resend", (ResendRequest req) =>
{
    if (!signInCodes.TryGetValue(req.TempSessionToken ?? "", out var pending))
        return Fail(404, "No sign-in is waiting for a code. Log in again.");
    signInCodes[req.TempSessionToken!] = MailCode(pending.User, "Your sign-in verification code", TimeSpan.FromMinutes(10));
    return Results.Ok(new { message = "A new code was sent." });
});

app.MapPost("/api/auth/forgot-password", (ForgotRequest req) =>
{
    var user = FindUser(req.Identifier);
    if (user == null) return Fail(404, "No account matches that username or e-mail.");
    resetCodes[user.Username] = MailCode(user, "Your password reset code", TimeSpan.FromMinutes(15));
    return Results.Ok(new { success = true, username = user.Username, emailMasked = MaskEmail(user.Email), message = "A reset code was sent." });
});

app.MapPost("/api/auth/reset-password", (ResetRequest req) =>
{
    var user = FindUser(req.Identifier);
    if (user == null || !resetCodes.TryGetValue(user.Username, out var pending) || !pending.Matches(req.Code))
        return Fail(400, "The reset code is invalid or expired.");
    if ((req.NewPassword ?? "").Length < 12) return Fail(400, "New password must be at least 12 characters long.");
    user.Password = req.NewPassword!;
    resetCodes.Remove(user.Username);
    return Results.Ok(new { success = true, message = "Password reset." });
});

app.MapGet("/api/auth/2fa/status", (HttpContext ctx) =>
{
    var user = CurrentUser(ctx);
    return Results.Ok(new TwoFactorStatusResponse { TwoFactorEnabled = user.TwoFactorEnabled, Email = user.Email });
});

app.MapPost("/api/auth/2fa/toggle", (HttpContext ctx, Toggle2FARequest req) =>
{
    var user = CurrentUser(ctx);
    user.TwoFactorEnabled = req.Enable;
    return Results.Ok(new TwoFactorStatusResponse { TwoFactorEnabled = user.TwoFactorEnabled, Email = user.Email });
});

app.MapPost("/api/auth/change-password", (HttpContext ctx, ChangePasswordRequest req) =>
{
    var user = CurrentUser(ctx);
    if (user.Password != req.CurrentPassword) return Results.Ok(new AuthActionResponse { Success = false, Message = "Current password is incorrect." });
    if ((req.NewPassword ?? "").Length < 12) return Results.Ok(new AuthActionResponse { Success = false, Message = "New password must be at least 12 characters long." });
    user.Password = req.NewPassword!;
    return Results.Ok(new AuthActionResponse { Success = true, Message = "Password updated." });
});

// ---------------------------------------------------------------- company
CompanyProfileDto Profile()
{
    company.VirtualAccountNumber = wallet.VirtualAccountNumber;
    company.VirtualAccountBank = wallet.VirtualAccountBank;
    company.WalletBalance = wallet.WalletBalance;
    return company;
}

app.MapGet("/api/companies/profile", () => Results.Ok(Profile()));

app.MapPut("/api/companies/profile", (CompanyProfileUpdateDto req) =>
{
    if (new[] { req.Name, req.RegistrationNumber, req.ContactPerson, req.ContactPhone, req.ContactEmail }.Any(string.IsNullOrWhiteSpace))
        return Fail(400, "Company name, RC number, contact person, phone and e-mail are required.");
    company.Name = req.Name.Trim();
    company.RegistrationNumber = req.RegistrationNumber.Trim();
    company.TaxNumber = (req.TaxNumber ?? "").Trim();
    company.ContactPerson = req.ContactPerson.Trim();
    company.ContactPhone = req.ContactPhone.Trim();
    company.ContactEmail = req.ContactEmail.Trim();
    company.Address = (req.Address ?? "").Trim();
    company.Currency = (req.Currency ?? "").Trim();
    company.Country = (req.Country ?? "").Trim();
    wallet.CompanyName = company.Name;
    return Results.Ok(Profile());
});

app.MapPost("/api/companies/profile/logo", (LogoRequest req) =>
{
    byte[] bytes;
    try { bytes = Convert.FromBase64String(req.Base64 ?? ""); }
    catch (FormatException) { return Fail(400, "The logo is not valid base64."); }
    if (bytes.Length == 0 || bytes.Length > 512 * 1024) return Fail(400, "Company logo must not exceed 512 KB.");

    bool isPng = bytes.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
    bool isJpeg = bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8, 0xFF });
    if (!(req.ContentType == "image/png" && isPng) && !(req.ContentType == "image/jpeg" && isJpeg))
        return Fail(400, "Company logo must be a PNG or JPEG image.");

    company.LogoDataUrl = $"data:{req.ContentType};base64,{Convert.ToBase64String(bytes)}";
    return Results.Ok(new CompanyLogoResponse { LogoDataUrl = company.LogoDataUrl });
});

app.MapDelete("/api/companies/profile/logo", () =>
{
    company.LogoDataUrl = null;
    return Results.Ok(new CompanyLogoResponse());
});

// ---------------------------------------------------------------- dashboard
app.MapGet("/api/dashboard/{companyId:int}", (int companyId) =>
{
    if (companyId != company.Id) return Fail(403, "That company is not yours.");
    var latest = runs.LastOrDefault();
    return Results.Ok(new DashboardDto
    {
        Headcount = data.Employees.Count,
        MonthlyBasePayroll = data.Employees.Sum(e => e.BaseSalary),
        OpenLoans = data.Loans.Where(l => l.IsActive).Sum(l => l.Balance),
        PendingLeave = 0,
        PendingExpenses = data.Expenses.Count(x => x.Status == "Pending"),
        LatestPeriod = data.Periods.LastOrDefault(),
        LatestPayroll = latest == null ? null : new DashboardPayrollDto
        {
            GrossPay = latest.Lines.Sum(l => l.GrossPay),
            NetPay = latest.Lines.Sum(l => l.NetPay),
            EmployeeDeductions = latest.Lines.Sum(l => l.GrossPay - l.NetPay),
            EmployerContributions = latest.Lines.Sum(l => Money(l.GrossPay * EmployerPensionRate))
        }
    });
});

// ---------------------------------------------------------------- employees and grades
string? CheckEmployee(EmployeeDto req, int id)
{
    if (string.IsNullOrWhiteSpace(req.EmployeeNumber) || string.IsNullOrWhiteSpace(req.FirstName) || string.IsNullOrWhiteSpace(req.LastName))
        return "Employee number, first name and last name are required.";
    if (data.Departments.All(d => d.Id != req.DepartmentId)) return "Unknown department.";
    if (req.BaseSalary < 0) return "Base salary cannot be negative.";
    if (data.Employees.Any(e => e.Id != id && string.Equals(e.EmployeeNumber, req.EmployeeNumber.Trim(), StringComparison.OrdinalIgnoreCase)))
        return $"Employee number {req.EmployeeNumber.Trim()} is already in use.";
    return null;
}

void CopyEmployee(EmployeeDto from, EmployeeDto to)
{
    to.DepartmentId = from.DepartmentId;
    to.EmployeeNumber = from.EmployeeNumber.Trim();
    to.FirstName = from.FirstName.Trim();
    to.MiddleName = (from.MiddleName ?? "").Trim();
    to.LastName = from.LastName.Trim();
    to.Email = (from.Email ?? "").Trim();
    to.Phone = (from.Phone ?? "").Trim();
    to.JobTitle = (from.JobTitle ?? "").Trim();
    to.DateOfHire = from.DateOfHire;
    to.EmploymentType = from.EmploymentType;
    to.BaseSalary = from.BaseSalary;
    to.BankName = string.IsNullOrWhiteSpace(from.BankName) ? "Access Bank" : from.BankName.Trim();
    to.BankAccountNumber = (from.BankAccountNumber ?? "").Trim();
}

app.MapGet("/api/employees", (int? page, int? pageSize) =>
{
    int size = Math.Clamp(pageSize ?? 25, 1, 500);
    int skip = (Math.Max(page ?? 1, 1) - 1) * size;
    return Results.Ok(new PagedResultDto<EmployeeDto> { Items = data.Employees.Skip(skip).Take(size).ToList() });
});

app.MapPost("/api/employees", (EmployeeDto req) =>
{
    var error = CheckEmployee(req, 0);
    if (error != null) return Fail(400, error);
    var employee = new EmployeeDto { Id = NextId(data.Employees.Select(e => e.Id)) };
    CopyEmployee(req, employee);
    data.Employees.Add(employee);
    return Results.Ok(employee);
});

app.MapPut("/api/employees/{id:int}", (int id, EmployeeDto req) =>
{
    var employee = data.Employees.FirstOrDefault(e => e.Id == id);
    if (employee == null) return Fail(404, "Employee not found.");
    var error = CheckEmployee(req, id);
    if (error != null) return Fail(400, error);
    CopyEmployee(req, employee);
    return Results.Ok(employee);
});

app.MapPost("/api/employees/{id:int}/apply-structure", (int id, StructureRequest req) =>
{
    var employee = data.Employees.FirstOrDefault(e => e.Id == id);
    var grade = data.PaymentStructures.FirstOrDefault(s => s.Id == req.StructureId);
    if (employee == null || grade == null) return Fail(404, "Employee or payment structure not found.");
    employee.JobTitle = grade.GradeName;
    employee.BaseSalary = grade.BasicSalary;
    data.StructureLinks[employee.Id] = grade.Id;
    return Results.Ok(employee);
});

app.MapGet("/api/departments", () => Results.Ok(data.Departments));

app.MapGet("/api/payment-structures", () => Results.Ok(data.PaymentStructures));

app.MapPost("/api/payment-structures", (PaymentStructureDto req) =>
{
    if (string.IsNullOrWhiteSpace(req.GradeName)) return Fail(400, "Grade name is required.");
    req.Id = NextId(data.PaymentStructures.Select(s => s.Id));
    req.GradeName = req.GradeName.Trim();
    data.PaymentStructures.Add(req);
    return Results.Ok(req);
});

app.MapPut("/api/payment-structures/{id:int}", (int id, PaymentStructureDto req) =>
{
    int index = data.PaymentStructures.FindIndex(s => s.Id == id);
    if (index < 0) return Fail(404, "Payment structure not found.");
    if (string.IsNullOrWhiteSpace(req.GradeName)) return Fail(400, "Grade name is required.");
    req.Id = id;
    req.GradeName = req.GradeName.Trim();
    data.PaymentStructures[index] = req;
    return Results.Ok(req);
});

// ---------------------------------------------------------------- plugins
List<PluginMetaDto> ServedPlugins() => pluginFiles.Where(File.Exists).Select(path => new PluginMetaDto
{
    Name = Path.GetFileNameWithoutExtension(path),
    Version = AssemblyName.GetAssemblyName(path).Version?.ToString() ?? "",
    Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)))
}).ToList();

app.MapGet("/api/plugins", () => Results.Ok(ServedPlugins()));

app.MapGet("/api/plugins/{name}/download", (string name) =>
{
    var path = pluginFiles.FirstOrDefault(p => File.Exists(p) && Path.GetFileNameWithoutExtension(p) == name);
    return path == null ? Fail(404, "No such plugin.") : Results.File(File.ReadAllBytes(path), "application/octet-stream", Path.GetFileName(path));
});

app.MapPost("/api/plugins/check", (List<PluginVersion> local) =>
    Results.Ok(ServedPlugins().Any(served => !local.Any(l => l.Name == served.Name && l.Version == served.Version))));

// ---------------------------------------------------------------- financials
app.MapGet("/api/expenses", () => Results.Ok(data.Expenses));

app.MapPost("/api/expenses/{id:int}/approve", (int id) =>
{
    var expense = data.Expenses.FirstOrDefault(x => x.Id == id);
    if (expense == null) return Fail(404, "Expense claim not found.");
    if (expense.Status != "Pending") return Fail(409, $"Only pending claims can be approved; this one is {expense.Status}.");
    expense.Status = "Approved";
    return Results.Ok(expense);
});

app.MapGet("/api/loans", () => Results.Ok(data.Loans));

// ---------------------------------------------------------------- payroll
string? BankCode(string? bankName) =>
    data.Banks.FirstOrDefault(b => string.Equals(b.BankName, bankName?.Trim(), StringComparison.OrdinalIgnoreCase))?.BankCode;

// Pay rule, per employee: gross = base salary plus the applied structure's recurring components
// (incentive, bonus, commission; birthday and child-birth payments are one-off and left out);
// income tax = gross x the structure's tax rate, none without a structure; employee pension = 8%
// of gross; net = gross - tax - pension - the structure's fixed deduction, never below zero.
// The employer adds 10% of gross as its pension contribution (the dashboard's figure).
PayrollLineDto ComputeLine(EmployeeDto employee)
{
    var grade = data.StructureLinks.TryGetValue(employee.Id, out var gradeId) ? data.PaymentStructures.FirstOrDefault(s => s.Id == gradeId) : null;
    decimal gross = employee.BaseSalary + (grade == null ? 0 : grade.Incentive + grade.Bonus + grade.Commission);
    decimal tax = Money(gross * (grade?.TaxRate ?? 0) / 100m);
    decimal pension = Money(gross * EmployeePensionRate);
    return new PayrollLineDto
    {
        EmployeeId = employee.Id,
        EmployeeNumber = employee.EmployeeNumber,
        EmployeeName = employee.FullName,
        BankName = employee.BankName,
        BankAccountNumber = employee.BankAccountNumber,
        BaseSalary = employee.BaseSalary,
        GrossPay = gross,
        IncomeTax = tax,
        EmployeePension = pension,
        NetPay = Math.Max(0, gross - tax - pension - (grade?.Deduction ?? 0))
    };
}

PayrollRunSummaryDto Summary(StoredRun run) => new PayrollRunSummaryDto { Id = run.Id, PeriodId = run.PeriodId, Status = run.Status };

Transaction Record(string type, string direction, string reference, string name, string bank, string account, decimal amount, decimal fee, string narration, string responseCode)
{
    bool ok = responseCode == "00";
    var transaction = new Transaction
    {
        Id = NextId(data.History.Select(t => t.Id)),
        TransactionType = type,
        Direction = direction,
        TransactionReference = reference,
        SessionId = NewSessionId(),
        CounterpartyName = name,
        CounterpartyBank = bank,
        CounterpartyAccount = account,
        Amount = amount,
        Fee = fee,
        Narration = narration,
        TimestampUtc = DateTime.UtcNow,
        ResponseCode = responseCode,
        Status = ok ? "Successful" : "Failed"
    };
    if (ok) wallet.WalletBalance -= amount + fee;
    data.History.Add(transaction);
    return transaction;
}

app.MapGet("/api/payroll/periods", () => Results.Ok(data.Periods));

app.MapPost("/api/payroll/runs", (PayrollRunRequestDto req) =>
{
    if (data.Periods.All(p => p.Id != req.PeriodId)) return Fail(404, "Pay period not found.");
    if (data.Employees.Count == 0) return Fail(400, "There are no employees to pay.");
    var run = new StoredRun
    {
        Id = runs.Count + 1,
        PeriodId = req.PeriodId,
        RequestedBy = req.RequestedBy,
        Status = "Calculated",
        Lines = data.Employees.Select(ComputeLine).ToList()
    };
    runs.Add(run);
    return Results.Ok(Summary(run));
});

app.MapGet("/api/payroll/runs", () => Results.Ok(runs.AsEnumerable().Reverse().Select(Summary)));

app.MapGet("/api/payroll/runs/{id:int}", (int id) =>
{
    var run = runs.FirstOrDefault(r => r.Id == id);
    return run == null ? Fail(404, "Payroll run not found.") : Results.Ok(run);
});

// Pays each selected unpaid line its net pay plus transfer fee from the wallet, in line order,
// while funds last; a bank with no NIP code cannot be paid.
app.MapPost("/api/payroll/runs/{id:int}/disburse", (int id, DisburseRequest req) =>
{
    var run = runs.FirstOrDefault(r => r.Id == id);
    if (run == null) return Fail(404, "Payroll run not found.");
    var selected = req.EmployeeIds ?? new List<int>();
    if (selected.Count == 0) return Fail(400, "Select at least one employee to pay.");

    var period = data.Periods.FirstOrDefault(p => p.Id == run.PeriodId);
    var summary = new BatchDisbursementSummaryDto { BatchId = ++batchCount, PayrollRunId = run.Id, TotalEmployeesSelected = selected.Count };
    summary.Reference = $"PAYRUN-{run.Id}-B{summary.BatchId}";
    foreach (var line in run.Lines.Where(l => selected.Contains(l.EmployeeId) && l.PaymentStatus != "Paid"))
    {
        var (failure, responseCode) = BankCode(line.BankName) == null ? ("Bank has no NIP code.", "07")
            : wallet.WalletBalance < line.TotalOutflow ? ("Insufficient wallet balance.", "51")
            : ((string?)null, "00");
        Record("PAYROLL_DISBURSEMENT", "OUTFLOW", $"{summary.Reference}-E{line.EmployeeId}", line.EmployeeName, line.BankName, line.BankAccountNumber,
            line.NetPay, line.TransferFee, $"Salary {period?.Name}", responseCode);
        line.PaymentStatus = failure == null ? "Paid" : "Failed";
        if (failure == null)
        {
            summary.SuccessfulTransfers++;
            summary.TotalDisbursedAmount += line.TotalOutflow;
        }
        else
        {
            summary.FailedTransfers++;
        }
        summary.Details.Add(new EmployeeDisbursementResultItemDto
        {
            EmployeeName = line.EmployeeName, Amount = line.NetPay, TransferFee = line.TransferFee,
            Status = line.PaymentStatus, Message = failure ?? "Transfer successful."
        });
    }

    summary.Status = summary.Details.Count == 0 ? "Nothing To Pay"
        : summary.FailedTransfers == 0 ? "Completed"
        : summary.SuccessfulTransfers == 0 ? "Failed" : "Partially Completed";
    if (run.Lines.All(l => l.PaymentStatus == "Paid")) run.Status = "Paid";
    else if (run.Lines.Any(l => l.PaymentStatus == "Paid")) run.Status = "Partially Paid";
    return Results.Ok(summary);
});

// ---------------------------------------------------------------- payment sandbox
object EnvironmentStatus()
{
    bool activated = provider.Mode == "Live" ? provider.LiveActivated : provider.TestActivated;
    bool transfersEnabled = provider.Mode == "Test" || liveTransfersEnabled;
    string message = !activated ? $"{provider.Mode} account is not activated; activate it to enable transfers."
        : !transfersEnabled ? "Live account is active, but live transfers are off (ProvidusLiveEnableTransfers is false)."
        : $"{provider.Mode} transfers are enabled.";
    return new
    {
        companyId = company.Id, mode = provider.Mode, isActivated = activated, testActivated = provider.TestActivated,
        liveActivated = provider.LiveActivated, sourceAccount = wallet.VirtualAccountNumber, transfersEnabled,
        canTransfer = activated && transfersEnabled, statusMessage = message
    };
}

string? NormalizeMode(string? mode) =>
    string.Equals(mode, "Test", StringComparison.OrdinalIgnoreCase) ? "Test" : string.Equals(mode, "Live", StringComparison.OrdinalIgnoreCase) ? "Live" : null;

app.MapGet("/api/providus/environment", () => Results.Ok(EnvironmentStatus()));

app.MapPut("/api/providus/environment", (ModeRequest req) =>
{
    var mode = NormalizeMode(req.Mode);
    if (mode == null) return Fail(400, "Mode must be Test or Live.");
    provider.Mode = mode;
    return Results.Ok(EnvironmentStatus());
});

app.MapPost("/api/providus/environment/activate", (ModeRequest req) =>
{
    var mode = NormalizeMode(req.Mode);
    if (mode == null) return Fail(400, "Mode must be Test or Live.");
    if (string.IsNullOrWhiteSpace(wallet.VirtualAccountNumber))
        return Results.Ok(new { activated = false, mode, accountStatus = "MISSING", responseCode = "07", responseMessage = "No virtual account is configured for this company." });
    if (mode == "Live") provider.LiveActivated = true; else provider.TestActivated = true;
    return Results.Ok(new
    {
        activated = true, mode, accountStatus = "ACTIVE", accountNumber = wallet.VirtualAccountNumber,
        accountName = wallet.VirtualAccountName, responseCode = "00", responseMessage = "Account is active."
    });
});

app.MapGet("/api/providus/virtual-account", () => Results.Ok(wallet));

app.MapGet("/api/providus/banks", () => Results.Ok(new { banks = data.Banks, responseCode = "00", responseMessage = "SUCCESS" }));

app.MapPost("/api/providus/validate-account", (ValidateRequest req) =>
{
    var outside = data.OutsideAccounts.FirstOrDefault(a => a.AccountNumber == req.AccountNumber && a.BankCode == req.BankCode);
    var employee = data.Employees.FirstOrDefault(e => e.BankAccountNumber == req.AccountNumber && BankCode(e.BankName) == req.BankCode);
    var name = outside?.AccountName ?? employee?.FullName.ToUpperInvariant();
    return Results.Ok(name == null
        ? new { accountName = "", accountNumber = req.AccountNumber, bankCode = req.BankCode, bvn = "", responseCode = "07", responseMessage = "Invalid account: no such account at that bank." }
        : new { accountName = name, accountNumber = req.AccountNumber, bankCode = req.BankCode, bvn = outside?.Bvn ?? "", responseCode = "00", responseMessage = "SUCCESS" });
});

app.MapPost("/api/providus/test-transfer", (TransferRequest req) =>
{
    if (provider.Mode != "Test") return Fail(400, "Test transfers are only allowed in Test mode.");
    if (!provider.TestActivated) return Fail(400, "Activate the Test account before sending transfers.");
    if (!decimal.TryParse(req.Amount, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        return Fail(400, "Amount must be a positive number.");
    var bank = data.Banks.FirstOrDefault(b => b.BankCode == req.BankCode);
    if (bank == null) return Fail(400, "Unknown bank code.");
    if (req.ReceiverAccountNumber?.Length != 10 || !req.ReceiverAccountNumber.All(char.IsDigit)) return Fail(400, "Receiver account number must be 10 digits.");
    if (string.IsNullOrWhiteSpace(req.TransactionReference)) return Fail(400, "A transaction reference is required.");
    if (data.History.Any(t => t.TransactionReference == req.TransactionReference)) return Fail(409, "Duplicate transaction reference.");

    decimal fee = PayrollLineDto.GetTransferFee(bank.BankName, amount);
    bool funded = wallet.WalletBalance >= amount + fee;
    var transaction = Record("NIP_TRANSFER", "OUTFLOW", req.TransactionReference, req.ReceiverName ?? "", bank.BankName, req.ReceiverAccountNumber,
        amount, fee, req.Narration ?? "", funded ? "00" : "51");
    return Results.Ok(new
    {
        transactionReference = transaction.TransactionReference, sessionId = transaction.SessionId, responseCode = transaction.ResponseCode,
        responseMessage = funded ? "Transaction successful" : "Insufficient funds"
    });
});

app.MapPost("/api/providus/requery", (RequeryRequest req) =>
{
    var transaction = data.History.FirstOrDefault(t => t.TransactionReference == req.TransactionReference);
    return Results.Ok(transaction == null
        ? new { transactionReference = req.TransactionReference ?? "", sessionId = "", responseCode = "25", responseMessage = "Unable to locate record" }
        : new { transactionReference = transaction.TransactionReference, sessionId = transaction.SessionId, responseCode = transaction.ResponseCode, responseMessage = transaction.Status });
});

app.MapGet("/api/providus/history", () => Results.Ok(data.History.AsEnumerable().Reverse()));

// ---------------------------------------------------------------- support desk
Ticket? FindTicket(int id) => tickets.FirstOrDefault(t => t.Id == id);

// Message ids are numbered across all tickets, as a database would, so no two messages share one.
int NextMessageId() => NextId(tickets.SelectMany(t => t.Messages).Select(m => m.Id));

app.MapGet("/api/platform/support/tickets", (int? companyId) =>
    companyId != null && companyId != company.Id ? Fail(403, "That company is not yours.") : Results.Ok(tickets.AsEnumerable().Reverse()));

app.MapGet("/api/platform/support/tickets/{id:int}", (int id) =>
    FindTicket(id) is { } ticket ? Results.Ok(ticket) : Fail(404, "Ticket not found."));

app.MapPost("/api/platform/support/tickets", (HttpContext ctx, NewTicketRequest req) =>
{
    if (string.IsNullOrWhiteSpace(req.Subject) || string.IsNullOrWhiteSpace(req.InitialMessage)) return Fail(400, "Subject and message are required.");
    var user = CurrentUser(ctx);
    var ticket = new Ticket
    {
        Id = tickets.Count + 1, CompanyId = company.Id, CompanyName = company.Name, Subject = req.Subject.Trim(),
        Category = string.IsNullOrWhiteSpace(req.Category) ? "General" : req.Category, Priority = string.IsNullOrWhiteSpace(req.Priority) ? "Normal" : req.Priority,
        Status = "Open", CreatedBy = user.Username, CreatedAtUtc = DateTime.UtcNow
    };
    ticket.AddMessage(NextMessageId(), "TenantAdmin", user.Username, req.InitialMessage.Trim());
    tickets.Add(ticket);
    return Results.Ok(ticket);
});

app.MapPost("/api/platform/support/tickets/{id:int}/reply", (int id, ReplyRequest req) =>
{
    var ticket = FindTicket(id);
    if (ticket == null) return Fail(404, "Ticket not found.");
    if (string.IsNullOrWhiteSpace(req.Message) || string.IsNullOrWhiteSpace(req.SenderRole)) return Fail(400, "Sender role and message are required.");
    ticket.AddMessage(NextMessageId(), req.SenderRole, req.SenderName ?? "", req.Message.Trim());
    return Results.Ok(ticket);
});

app.MapPost("/api/platform/support/tickets/{id:int}/status", (int id, StatusRequest req) =>
{
    var ticket = FindTicket(id);
    if (ticket == null) return Fail(404, "Ticket not found.");
    var status = new[] { "Open", "In Progress", "Resolved", "Closed" }.FirstOrDefault(s => string.Equals(s, req.Status, StringComparison.OrdinalIgnoreCase));
    if (status == null) return Fail(400, "Status must be Open, In Progress, Resolved or Closed.");
    ticket.Status = status;
    ticket.ResolvedAtUtc = status is "Resolved" or "Closed" ? DateTime.UtcNow : null;
    return Results.Ok(ticket);
});

// The ledger is what the history says the wallet holds: successful inflows less successful
// outflows with their fees.
decimal Ledger() => data.History.Where(t => t.Status == "Successful").Sum(t => t.Direction == "INFLOW" ? t.Amount : -(t.Amount + t.Fee));

app.MapPost("/api/platform/diagnostics/inspect/{companyId:int}", (int companyId) =>
{
    if (companyId != company.Id) return Fail(403, "That company is not yours.");
    var missing = data.Employees.Where(e => BankCode(e.BankName) == null).ToList();
    var pending = data.History.Count(t => t.Status == "Pending");
    var ledger = Ledger();
    var issues = new List<string>();
    var actions = new List<string>();
    if (missing.Count > 0)
    {
        issues.Add($"{missing.Count} employee(s) have a bank with no NIP code: " + string.Join(", ", missing.Select(e => $"{e.FullName} ({e.BankName})")));
        actions.Add("Run auto-repair to map bank names to the NIP bank list, or correct them under Employees.");
    }
    if (pending > 0)
    {
        issues.Add($"{pending} transfer(s) stuck in Pending.");
        actions.Add("Run auto-repair to close stuck transfers.");
    }
    if (wallet.WalletBalance != ledger)
    {
        issues.Add($"Wallet balance differs from the transaction ledger by NGN {wallet.WalletBalance - ledger:N2}.");
        actions.Add("Run auto-repair to resync the wallet with the ledger.");
    }
    return Results.Ok(new
    {
        companyId = company.Id, companyName = company.Name, isActive = true, walletBalance = wallet.WalletBalance,
        calculatedWalletLedgerTotal = ledger, walletVariance = wallet.WalletBalance - ledger, virtualAccountNumber = wallet.VirtualAccountNumber,
        totalEmployees = data.Employees.Count, employeesMissingBankCode = missing.Count, totalPayrollBatches = batchCount,
        pendingStuckTransactions = pending, failedTransactionsCount = data.History.Count(t => t.Status == "Failed"),
        detectedIssues = issues, recommendedActions = actions, diagnosticTimestampUtc = DateTime.UtcNow
    });
});

// Repair maps a bank name, on the employee and on unpaid payroll lines, to the NIP bank whose
// name it contains (or is contained in), closes stuck transfers as failed (they never left the
// wallet), and sets the wallet to the ledger.
app.MapPost("/api/platform/diagnostics/repair/{companyId:int}", (int companyId) =>
{
    if (companyId != company.Id) return Fail(403, "That company is not yours.");
    int fixedBanks = 0, unmatched = 0;
    foreach (var employee in data.Employees.Where(e => BankCode(e.BankName) == null))
    {
        var bank = string.IsNullOrWhiteSpace(employee.BankName) ? null : data.Banks.FirstOrDefault(b =>
            employee.BankName.Contains(b.BankName, StringComparison.OrdinalIgnoreCase) || b.BankName.Contains(employee.BankName.Trim(), StringComparison.OrdinalIgnoreCase));
        if (bank == null) { unmatched++; continue; }
        employee.BankName = bank.BankName;
        foreach (var line in runs.SelectMany(r => r.Lines).Where(l => l.EmployeeId == employee.Id && l.PaymentStatus != "Paid"))
        {
            line.BankName = bank.BankName;
        }
        fixedBanks++;
    }
    var stuck = data.History.Where(t => t.Status == "Pending").ToList();
    foreach (var transaction in stuck)
    {
        transaction.Status = "Failed";
        transaction.ResponseCode = "97";
    }
    var ledger = Ledger();
    bool resynced = wallet.WalletBalance != ledger;
    wallet.WalletBalance = ledger;

    var summary = $"Mapped {fixedBanks} bank name(s) to NIP banks; closed {stuck.Count} stuck transfer(s) as failed; " +
                  (resynced ? $"wallet resynced to the ledger (NGN {ledger:N2})." : "wallet already matched the ledger.") +
                  (unmatched > 0 ? $" {unmatched} bank name(s) matched no NIP bank: correct them under Employees." : "");
    return Results.Ok(new
    {
        companyId = company.Id, success = unmatched == 0, bankCodesRepaired = fixedBanks, stuckTransactionsReconciled = stuck.Count,
        walletResynced = resynced, summaryMessage = summary, repairedAtUtc = DateTime.UtcNow
    });
});

app.MapPost("/api/platform/reports/email-audit", (AuditRequest req) =>
{
    if (string.IsNullOrWhiteSpace(req.Recipient) || !req.Recipient.Contains('@')) return Fail(400, "A valid recipient e-mail is required.");
    var successful = data.History.Where(t => t.Status == "Successful").ToList();
    var report = new StringBuilder()
        .AppendLine($"SETTLEMENT AND TRANSACTION AUDIT - {company.Name} (Employer ID {company.Id})")
        .AppendLine($"Generated (UTC): {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}")
        .AppendLine($"Virtual account: {wallet.VirtualAccountNumber} ({wallet.VirtualAccountBank})")
        .AppendLine($"Wallet balance: NGN {wallet.WalletBalance:N2}   Ledger balance: NGN {Ledger():N2}")
        .AppendLine($"Inflows: {successful.Count(t => t.Direction == "INFLOW")}, NGN {successful.Where(t => t.Direction == "INFLOW").Sum(t => t.Amount):N2}")
        .AppendLine($"Outflows: {successful.Count(t => t.Direction == "OUTFLOW")}, NGN {successful.Where(t => t.Direction == "OUTFLOW").Sum(t => t.Amount):N2} plus fees NGN {successful.Sum(t => t.Fee):N2}")
        .AppendLine($"Failed: {data.History.Count(t => t.Status == "Failed")}   Pending: {data.History.Count(t => t.Status == "Pending")}")
        .AppendLine()
        .AppendLine("Transactions:");
    foreach (var t in data.History)
    {
        report.AppendLine($"  {t.TimestampUtc:yyyy-MM-dd HH:mm}  {t.Direction,-7}  {t.TransactionReference}  {t.CounterpartyName}  NGN {t.Amount:N2}  {t.Status}");
    }
    if (!string.IsNullOrWhiteSpace(req.SupportNotes)) report.AppendLine().AppendLine("Notes: " + req.SupportNotes.Trim());

    var subject = string.IsNullOrWhiteSpace(req.Subject) ? $"Settlement audit - {company.Name}" : req.Subject.Trim();
    Mail(req.Recipient.Trim(), subject, report.ToString());
    return Results.Ok(new { sent = true, recipient = req.Recipient.Trim(), message = "Audit report sent.", sentAtUtc = DateTime.UtcNow, reportContentPreview = report.ToString() });
});

app.Run();

// ---------------------------------------------------------------- helpers
static IResult Fail(int status, string message) => Results.Json(new { message }, statusCode: status);

static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

static int NextId(IEnumerable<int> ids) => ids.DefaultIfEmpty().Max() + 1;

static decimal Money(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

// A NIP session id is 30 digits: the sending bank's code, the time, then a random part.
static string NewSessionId() =>
    "000023" + DateTime.UtcNow.ToString("yyMMddHHmmss") + string.Concat(Enumerable.Range(0, 12).Select(_ => RandomNumberGenerator.GetInt32(10)));

static string MaskEmail(string email)
{
    int at = email.IndexOf('@');
    return at <= 1 ? email : email[0] + new string('*', at - 2) + email[at - 1] + email[at..];
}

static void Mail(string to, string subject, string body) =>
    Console.WriteLine($"===== MAIL to {to} =====\nSubject: {subject}\n\n{body}\n===== END MAIL =====");

partial class Program
{
    const decimal EmployeePensionRate = 0.08m;
    const decimal EmployerPensionRate = 0.10m;
}

class Seed
{
    public CompanyProfileDto Company { get; set; } = new();
    public TenantVirtualAccountDto Wallet { get; set; } = new();
    public List<StubUser> Users { get; set; } = new();
    public List<DepartmentDto> Departments { get; set; } = new();
    public List<PaymentStructureDto> PaymentStructures { get; set; } = new();
    public List<EmployeeDto> Employees { get; set; } = new();
    /// <summary>Employee id to the payment structure applied to that employee.</summary>
    public Dictionary<int, int> StructureLinks { get; set; } = new();
    public List<Expense> Expenses { get; set; } = new();
    public List<Loan> Loans { get; set; } = new();
    public List<PayrollPeriodDto> Periods { get; set; } = new();
    public List<Bank> Banks { get; set; } = new();
    public List<OutsideAccount> OutsideAccounts { get; set; } = new();
    public List<Transaction> History { get; set; } = new();
}

class StubUser
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Email { get; set; } = "";
    public string Role { get; set; } = "";
    public int? CompanyId { get; set; }
    public bool Disabled { get; set; }
    public bool TwoFactorEnabled { get; set; }
}

record PendingCode(StubUser User, string Code, DateTime ExpiresUtc)
{
    public bool Matches(string? code) => code?.Trim() == Code && DateTime.UtcNow <= ExpiresUtc;
}

class ProviderState
{
    public string Mode { get; set; } = "Test";
    public bool TestActivated { get; set; }
    public bool LiveActivated { get; set; }
}

class StoredRun : PayrollRunDto
{
    public int PeriodId { get; set; }
    public string RequestedBy { get; set; } = "";
}

class Expense
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public decimal Amount { get; set; }
    public string Category { get; set; } = "";
    public string Status { get; set; } = "";
    public string Description { get; set; } = "";
}

class Loan
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public decimal Principal { get; set; }
    public decimal MonthlyDeduction { get; set; }
    public decimal Balance { get; set; }
    public bool IsActive { get; set; }
}

class Bank
{
    public string BankCode { get; set; } = "";
    public string BankName { get; set; } = "";
}

class OutsideAccount
{
    public string AccountNumber { get; set; } = "";
    public string BankCode { get; set; } = "";
    public string AccountName { get; set; } = "";
    public string Bvn { get; set; } = "";
}

class Transaction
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
    public decimal Fee { get; set; }
    public string Narration { get; set; } = "";
    public DateTime TimestampUtc { get; set; }
    public string ResponseCode { get; set; } = "";
    public string Status { get; set; } = "";
}

class Ticket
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
    public List<TicketMessage> Messages { get; set; } = new();

    public void AddMessage(int id, string role, string name, string text) => Messages.Add(new TicketMessage
    {
        Id = id, TicketId = Id, SenderRole = role, SenderName = name, MessageText = text, SentAtUtc = DateTime.UtcNow
    });
}

class TicketMessage
{
    public int Id { get; set; }
    public int TicketId { get; set; }
    public string SenderRole { get; set; } = "";
    public string SenderName { get; set; } = "";
    public string MessageText { get; set; } = "";
    public DateTime SentAtUtc { get; set; }
}

record LoginRequest(string? Username, string? Password);
record VerifyRequest(string? TempSessionToken, string? Code);
record ResendRequest(string? TempSessionToken);
record ForgotRequest(string? Identifier);
record ResetRequest(string? Identifier, string? Code, string? NewPassword);
record LogoRequest(string? ContentType, string? Base64);
record StructureRequest(int StructureId);
record PluginVersion(string? Name, string? Version);
record DisburseRequest(List<int>? EmployeeIds);
record ModeRequest(string? Mode);
record ValidateRequest(string? AccountNumber, string? BankCode);
record TransferRequest(string? ReceiverName, string? Amount, string? Currency, string? Narration, string? SenderName, string? ReceiverAccountNumber, string? BankCode, string? TransactionReference);
record RequeryRequest(string? TransactionReference);
record NewTicketRequest(string? Subject, string? Category, string? Priority, string? InitialMessage);
record ReplyRequest(string? SenderRole, string? SenderName, string? Message);
record StatusRequest(string? Status);
record AuditRequest(string? Recipient, string? Subject, string? SupportNotes);
