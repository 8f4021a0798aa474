/*
 * Records an ECN's type change by a user in public fields, which property-based model binding and
 * reflection skip.
 */
namespace Fab2ApprovalSystem.Models
{
    public class ECNTypeChangeLog
    {
        public int ECNNumber;
        public int UserID;
        public string ECNTypeFrom;
        public string ECNTypeTo;
    }
}
