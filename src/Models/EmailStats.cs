/*
 * Holds summary figures over stored emails: the total, the counts by direction and with
 * attachments, the account count, and nullable oldest and newest dates.
 */
using System;

namespace MyMailFinder.Models
{
    public class EmailStats
    {
        public long TotalEmails { get; set; }
        public long IncomingCount { get; set; }
        public long OutgoingCount { get; set; }
        public long WithAttachments { get; set; }
        public long AccountCount { get; set; }
        public DateTime? OldestDate { get; set; }
        public DateTime? NewestDate { get; set; }
    }
}
