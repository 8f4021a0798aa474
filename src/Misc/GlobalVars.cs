/*
 * Holds application-wide constants, mutable static settings and the enums shared by the other
 * classes. The const strings are key names, for example for session values. The static fields are
 * single values shared by every request in the process; DBConnection is one of them and decides
 * which attachment folder Functions uses. The enums give the numeric codes that Functions turns
 * into strings in CASectionMapper and DocumentTypeMapper.
 */
using System.Web;

namespace Fab2ApprovalSystem.Misc
{
    public class GlobalVars
    {
        /// <summary>
        /// Because this field is static, one value is shared by the whole process rather than kept
        /// per user.
        /// </summary>
        public static bool USER_ISADMIN = false;
        /// <summary>
        /// This is an instance field, unlike the static members around it, so it is only reachable
        /// through a GlobalVars object.
        /// </summary>
        public int USER_ID;
        public const string SESSION_USERNAME = "UserName";
        public const string ApplicationName = "LotDisposition";
        public const string SESSION_USERID = "UserID";
        public static string hostURL = "";
        public static string DBConnection = "TEST";
        public static string AttachmentUrl = "";
        public static string NDriveURL = "";
        public static string WSR_URL = "";
        public static string CA_BlankFormsLocation = "";
        public static string LOT_NO = "LotNo";
        public static string LOCATION = "Location";
        public const string ECN_VIEW_OPTION = "ECN_ViewOption";
        public const string IS_ADMIN = "IsAdmin";
        public static string SENDER_EMAIL = "approval.notifications@fab.example";
        public const string OOO = "OOO";
        public const string SUCCESS = "Success";
        public const string CAN_CREATE_PARTS_REQUEST = "CanCreatePartsRequest";

        /// <summary>
        /// Numbering starts at 1, so the members run from 1 to 10 in order. Inserting a member
        /// shifts the value of every member after it.
        /// </summary>
        public enum DocumentType
        {
            LotDisposition = 1,
            MRB,
            ECN,
            EECN,
            TECNCancelledExpired,
            LotTraveler,
            ChangeControl,
            Audit,
            CorrectiveAction,
            PartsRequest
        }

        /// <summary>
        /// Pending is 0, so it is also the default value of an uninitialised ApprovalOption.
        /// </summary>
        public enum ApprovalOption 
        {
            Pending = 0,
            Approved,
            Denied,
            Waiting,
            Skipped,
            ReAssigned,
            Terminated,
            Closed
        }

        public enum TECNExpirationCancellation
        {
            Cancellation = 1,
            Expiration
        }

        public enum WorkFLowStepNumber
        {
            Step1 = 1,
            Step2,
            Step3
        }

        public enum LotStatusOption
        {
            Release = 1,
            Scrap,
            NotAvailable,
            M_Suffix,
            Select_Wafers,
            CloseToQDB,
            SplitOffHold
        }

        public enum NotificationType
        {
            WorkRequest = 1,
            LotTraveler
        }

        /// <summary>
        /// Each color is a distinct bit, so values can be combined: Red | Blue gives 5.
        /// </summary>
        public enum Colors
        {
            None = 0,
            Red = 1,
            Green = 2,
            Blue = 4
        }

        /// <summary>
        /// D1 is 0 and CF is 8. CASectionMapper turns each of these into its short text name.
        /// </summary>
        public enum CASection
        {
            D1 = 0,
            D2,
            D3,
            D4,
            D5,
            D6,
            D7,
            D8,
            CF
        }
    }
}
