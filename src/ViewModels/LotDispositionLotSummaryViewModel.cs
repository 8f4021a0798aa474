namespace Fab2ApprovalSystem.ViewModels
{
    /// <summary>
    /// Per-lot figures read from the database, and the totals of an issue's lots built from them.
    /// </summary>
    public class LotDispositionLotSummaryViewModel
    {
        public int TotalWaferCount { get; set; }
        public int TotalDieCount { get; set; }
        public double TotalCost { get; set; }
        public int LotStatusOption { get; set; }
        public int LotCount { get; set; }
        public int ScrapWaferCount { get; set; }
        public int ScrapDieCount { get; set; }
        public string ScrapCost { get; set; }
        public int ReleaseWaferCount { get; set; }
        public int ReleaseDieCount { get; set; }
        public string ReleaseCost { get; set; }
    }
}
