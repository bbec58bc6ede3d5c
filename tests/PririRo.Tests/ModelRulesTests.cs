/*
 * Checks plain rules on the PririRo.Tools models and on ClientLog: the tiers of the transfer fee,
 * the free bank and the total outflow, which sender roles count as support staff, and appending
 * errors to the daily client log file.
 */
using System;
using System.IO;
using PririRo.Tools;
using Xunit;

namespace PririRo.Tests
{
    public class ModelRulesTests
    {
        /// <summary>
        /// The tiers are 10.75 up to 5000, 26.88 up to 50000 and 53.75 above that, with each upper
        /// boundary inclusive; doubles are used because attribute arguments cannot be decimal.
        /// </summary>
        [Theory]
        [InlineData(0.00, 10.75)]
        [InlineData(5000.00, 10.75)]
        [InlineData(5000.01, 26.88)]
        [InlineData(50000.00, 26.88)]
        [InlineData(50000.01, 53.75)]
        public void NipTransferFeeFollowsTheAmountTiers(double amount, double fee)
        {
            Assert.Equal((decimal)fee, PayrollLineDto.GetTransferFee("Access Bank", (decimal)amount));
        }

        [Fact]
        public void ProvidusTransfersAreFreeAndTotalOutflowAddsTheFee()
        {
            // The free bank name matches regardless of case or amount, and an empty bank name
            // falls into the normal tiers.
            Assert.Equal(0.00m, PayrollLineDto.GetTransferFee("providus bank", 900000.00m));
            Assert.Equal(10.75m, PayrollLineDto.GetTransferFee("", 100.00m));

            var providus = new PayrollLineDto { BankName = "Providus Bank", NetPay = 30000.00m };
            var other = new PayrollLineDto { BankName = "Zenith Bank", NetPay = 30000.00m };
            // 30000 plus no fee gives 30000, while 30000 plus the middle-tier fee of 26.88 gives
            // 30026.88.
            Assert.Equal((30000.00m, "NGN 0.00 (Providus Free)"), (providus.TotalOutflow, providus.TransferFeeDisplay));
            Assert.Equal(30026.88m, other.TotalOutflow);
        }

        [Fact]
        public void SupportStaffAreAdminRolesOtherThanTheEmployersOwn()
        {
            // The exact role "TenantAdmin" is excluded, but a differently cased spelling still
            // counts as support staff.
            Assert.True(new SupportMessageSummaryDto { SenderRole = "SuperAdmin" }.IsFromSupportStaff);
            Assert.True(new SupportMessageSummaryDto { SenderRole = "tenantadmin" }.IsFromSupportStaff);
            Assert.False(new SupportMessageSummaryDto { SenderRole = "TenantAdmin" }.IsFromSupportStaff);
            Assert.False(new SupportMessageSummaryDto { SenderRole = "Employer" }.IsFromSupportStaff);
            Assert.False(SupportMessageSummaryDto.IsSupportStaffRole(null));
        }

        [Fact]
        public void ClientLogAppendsALineToTheLogFolder()
        {
            // A unique marker keeps lines left in today's file by earlier runs from satisfying the
            // assertion.
            var marker = Guid.NewGuid().ToString();

            ClientLog.Write(new InvalidOperationException(marker), "Plugin synchronization and loading failed");

            var file = Path.Combine(ClientLog.LogDirectory, $"client-{DateTime.UtcNow:yyyyMMdd}.log");
            Assert.Contains("Plugin synchronization and loading failed: InvalidOperationException: " + marker, File.ReadAllText(file));
        }
    }
}
