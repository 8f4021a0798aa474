/*
 * Holds per-lot counts for an issue: scrap, release, split-of-hold, close-to-QDB and wafer totals,
 * followed by fifty byte state slots named Lot1State to Lot50State. The slots are separate
 * properties rather than an array, so code that reaches a slot by number must name each property
 * or use reflection. Each slot stays 0 until set.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class ScrapLot
    {
        public string LotNo { get; set; }
        public int IssueID { get; set; }
        public int ScrapCount { get; set; }
        public int ReleaseCount { get; set; }
        public int SplitOfHoldCount { get; set; }
        public int CloseToQDBCount { get; set; }
        public int WaferCount { get; set; }
        /// <summary>
        /// This is the first of fifty byte slots, and each holds 0 to 255. A slot that was never
        /// assigned stays 0, so it looks the same as one set to 0.
        /// </summary>
        public byte Lot1State { get; set; }
        public byte Lot2State { get; set; }
        public byte Lot3State { get; set; }
        public byte Lot4State { get; set; }
        public byte Lot5State { get; set; }
        public byte Lot6State { get; set; }
        public byte Lot7State { get; set; }
        public byte Lot8State { get; set; }
        public byte Lot9State { get; set; }
        public byte Lot10State { get; set; }
        public byte Lot11State { get; set; }
        public byte Lot12State { get; set; }
        public byte Lot13State { get; set; }
        public byte Lot14State { get; set; }
        public byte Lot15State { get; set; }
        public byte Lot16State { get; set; }
        public byte Lot17State { get; set; }
        public byte Lot18State { get; set; }
        public byte Lot19State { get; set; }
        public byte Lot20State { get; set; }
        public byte Lot21State { get; set; }
        public byte Lot22State { get; set; }
        public byte Lot23State { get; set; }
        public byte Lot24State { get; set; }
        public byte Lot25State { get; set; }
        public byte Lot26State { get; set; }
        public byte Lot27State { get; set; }
        public byte Lot28State { get; set; }
        public byte Lot29State { get; set; }
        public byte Lot30State { get; set; }
        public byte Lot31State { get; set; }
        public byte Lot32State { get; set; }
        public byte Lot33State { get; set; }
        public byte Lot34State { get; set; }
        public byte Lot35State { get; set; }
        public byte Lot36State { get; set; }
        public byte Lot37State { get; set; }
        public byte Lot38State { get; set; }
        public byte Lot39State { get; set; }
        public byte Lot40State { get; set; }
        public byte Lot41State { get; set; }
        public byte Lot42State { get; set; }
        public byte Lot43State { get; set; }
        public byte Lot44State { get; set; }
        public byte Lot45State { get; set; }
        public byte Lot46State { get; set; }
        public byte Lot47State { get; set; }
        public byte Lot48State { get; set; }
        public byte Lot49State { get; set; }
        /// <summary>
        /// This is the last slot. There is no Lot51State, so this type has no place for a state
        /// past fifty.
        /// </summary>
        public byte Lot50State { get; set; }

    }
}
