using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace PririRo
{
    /// <summary>
    /// Polls the company's support tickets and offers to open the support desk when support staff
    /// have replied since the last poll.
    /// </summary>
    public sealed class NotificationService
    {
        public static NotificationService Instance { get; } = new NotificationService();

        public event Action? OnNavigateToSupport;

        private DispatcherTimer? _pollTimer;
        /// <summary>
        /// Null until the first poll, which only records the staff messages already there.
        /// </summary>
        private HashSet<int>? _seenStaffMessageIds;
        private bool _polling;

        private NotificationService()
        {
        }

        /// <summary>
        /// Starts polling once; later calls do nothing until Stop.
        /// </summary>
        public void Start()
        {
            if (_pollTimer != null) return;

            _pollTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(15)
            };
            _pollTimer.Tick += async (s, ev) => await PollAsync();
            _pollTimer.Start();
            _ = PollAsync();
        }

        /// <summary>
        /// Stops polling and forgets the replies seen, so the next Start records afresh.
        /// </summary>
        public void Stop()
        {
            _pollTimer?.Stop();
            _pollTimer = null;
            _seenStaffMessageIds = null;
        }

        private async Task PollAsync()
        {
            // The prompt below keeps the dispatcher pumping, so ticks that arrive while it is open
            // are skipped instead of stacking further prompts.
            if (_polling) return;
            _polling = true;
            try
            {
                var tickets = await ApiClient.GetAsync<List<SupportTicketSummaryDto>>($"api/platform/support/tickets?companyId={AppConfig.CompanyId}");
                var staffMessageIds = (tickets ?? new List<SupportTicketSummaryDto>())
                    .SelectMany(t => t.Messages ?? new List<SupportMessageSummaryDto>())
                    .Where(m => m.IsFromSupportStaff)
                    .Select(m => m.Id)
                    .ToList();

                bool firstPoll = _seenStaffMessageIds == null;
                _seenStaffMessageIds ??= new HashSet<int>();
                // Add runs for every id, so all are recorded even when an earlier one was new.
                bool hasNewReply = staffMessageIds.Count(id => _seenStaffMessageIds.Add(id)) > 0;

                if (!firstPoll && hasNewReply &&
                    MessageBox.Show("Support has replied to your ticket. Open the support desk?", "New Support Reply", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    OnNavigateToSupport?.Invoke();
                }
            }
            catch (Exception ex)
            {
                ClientLog.Write(ex, "Support notification poll failed");
            }
            finally
            {
                _polling = false;
            }
        }
    }
}
