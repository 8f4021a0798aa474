using Fab2ApprovalSystem.Misc;

namespace Fab2ApprovalSystem.Constants
{
    public enum WorkflowType
    {
        LotDisposition = (int)GlobalVars.DocumentType.LotDisposition
    }

    /// <summary>
    /// The LotStatusOption a lot is added with.
    /// </summary>
    public enum LotStatusOptions
    {
        Released = (int)GlobalVars.LotStatusOption.Release,
        QDB = (int)GlobalVars.LotStatusOption.CloseToQDB
    }

    /// <summary>
    /// The state of one wafer of a scrap / release lot, as the LotNState columns of ScrapLot hold it.
    /// </summary>
    public enum LotStatusStates : byte
    {
        Release = (byte)GlobalVars.LotStatusOption.Release,
        Scrap = (byte)GlobalVars.LotStatusOption.Scrap,
        CloseToQDB = (byte)GlobalVars.LotStatusOption.CloseToQDB,
        SplitOfHold = (byte)GlobalVars.LotStatusOption.SplitOffHold
    }
}
