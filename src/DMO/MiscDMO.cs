using Dapper;
using Fab2ApprovalSystem.Misc;
using Fab2ApprovalSystem.Models;
using Fab2ApprovalSystem.ViewModels;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace Fab2ApprovalSystem.DMO
{
    /// <summary>
    /// Static helpers that open a connection per call from the FabApprovalConnection string and
    /// return materialized lists, so callers can enumerate the results after the connection is
    /// released.
    /// </summary>
    public static class MiscDMO
    {
        /// <summary>
        /// List LTLots
        /// </summary>
        /// <param name="searchText">Text entered on search box</param>
        /// <param name="searchBy">Lot Number, Assembly Lot or Assembly Lot Location</param>
        /// <returns></returns>
        public static IEnumerable<Lot> SearchLots(string searchText, string searchBy)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);
            IEnumerable<Lot> lots;
            string sql = "";
            object parameters = null;

            // The display format of LotNumber depends on the configured connection. On TEST or
            // QUALITY both halves are WP_LOT_NO, e.g. "L123/L123". Elsewhere the second half is
            // the die lot, e.g. "L123/D456", and lot searches also match on the die lot.
            if (GlobalVars.DBConnection.ToUpper() == "TEST" || GlobalVars.DBConnection.ToUpper() == "QUALITY")
            {
                //Lot Number
                if (searchBy == GlobalVars.LOT_NO)
                {
                    sql = "SELECT WP_LOT_NO + '/' + ISNULL(WP_LOT_NO,'') AS LotNumber FROM SPNLot WHERE WP_LOT_NO LIKE '%' + @SearchText + '%' ";
                    // A null search text becomes "", so LIKE '%%' matches every lot.
                    parameters = new { SearchText = searchText ?? "" };
                } //Location
                else if (searchBy == GlobalVars.LOCATION)
                {
                    sql = "SELECT WP_LOT_NO + '/' + ISNULL(WP_LOT_NO,'') AS LotNumber FROM SPNLot WHERE WP_CURRENT_LOCATION = @SearchText AND WP_LOT_NO + '/' + ISNULL(WP_LOT_NO,'') IS NOT NULL";
                    // Location is an exact match, and Trim is called on the text, so a location
                    // search needs a non-null searchText.
                    parameters = new { SearchText = searchText.Trim() };
                }

                // ToList runs the query before Close, so the returned sequence does not depend on
                // the open connection.
                lots = db.Query<Lot>(sql, parameters).ToList();
                db.Close();
            }
            else
            {
                //Lot Number
                if (searchBy == GlobalVars.LOT_NO)
                {
                    sql = "SELECT WP_LOT_NO + '/' + ISNULL(DieLotNumber,'') AS LotNumber FROM SPNLot WHERE WP_LOT_NO LIKE '%' + @SearchText + '%' OR DieLotNumber LIKE '%' + @SearchText + '%' ";
                    parameters = new { SearchText = searchText ?? "" };
                } //Location
                else if (searchBy == GlobalVars.LOCATION)
                {
                    sql = "SELECT WP_LOT_NO + '/' + ISNULL(DieLotNumber,'') AS LotNumber FROM SPNLot WHERE WP_CURRENT_LOCATION = @SearchText AND WP_LOT_NO + '/' + ISNULL(DieLotNumber,'') IS NOT NULL";
                    parameters = new { SearchText = searchText.Trim() };
                }

                lots = db.Query<Lot>(sql, parameters).ToList();
                db.Close();
            }

            return lots;
        }

        /// <summary>
        /// List LTLots
        /// </summary>
        /// <param name="searchText">Text entered on search box</param>
        /// <param name="searchBy">Lot Number, Assembly Lot or Assembly Lot Location</param>
        /// <returns></returns>
        public static IEnumerable<Lot> SearchLTLots(string searchText, string searchBy)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);
            string sql = "";
            object parameters = null;

            //Lot Number
            if (searchBy == GlobalVars.LOT_NO)
            {
                // DISTINCT collapses repeated WP_LOT_NO values into a single entry each.
                sql = "SELECT  DISTINCT WP_LOT_NO AS LotNumber FROM vFAB2SPN_WP_RECORD WP WHERE WP_LOT_NO LIKE '%' + @SearchText + '%' ";
                parameters = new { SearchText = searchText.Trim() };
            } //Location
            else if (searchBy == GlobalVars.LOCATION)
            {
                sql = "SELECT  DISTINCT WP_LOT_NO AS LotNumber FROM vFAB2SPN_WP_RECORD WP WHERE WP_CURRENT_LOCATION = @SearchText";
                parameters = new { SearchText = searchText.Trim() };
            }

            List<Lot> lots = db.Query<Lot>(sql, parameters).ToList();
            db.Close();

            return lots;
        }

        /// <summary>
        /// List Fab2 Parts
        /// </summary>
        /// <param name="searchText">Text entered on search box</param>
        /// <returns></returns>
        public static IEnumerable<WIPPart> SearchLTParts(string searchText)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);
            StringBuilder sql = new StringBuilder();
            // The four fields are joined with '~' into one string, e.g. "P1~S2~F3~Desc", so
            // whoever reads WIPPartData must split on '~'. Under default SQL Server null
            // concatenation, one NULL column makes the whole value NULL.
            sql.Append("SELECT PartNumber + '~' + SiliconPart + '~' + ProcessFlow + '~' + PartDescription AS WIPPartData ");            
            sql.Append("FROM vWIPPartData WHERE PartNumber LIKE '%' + @SearchText + '%'  ORDER BY PartNumber");

            List<WIPPart> parts = db.Query<WIPPart>(sql.ToString(), new { SearchText = searchText ?? "" }).ToList();
            db.Close();

            return parts;
        }

        /// <summary>
        /// Get Lot Information
        /// </summary>
        /// <param name="lot"></param>
        public static void GetLotInformation(Lot lot)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);
            StringBuilder sql = new StringBuilder();
            
            sql.Append("SELECT WP_STATUS , WP_LOT_NO, WP_PART_NUMBER, MP_PRODUCT_FAMILY, MP_DESCRIPTION, ");            
            sql.Append("WP_CURRENT_QTY, WP_CURRENT_LOCATION, DieLotNumber, DiePartNo, DieCount, MP_QUALITY_CODE FROM SPNLot ");
            sql.Append("WHERE WP_Lot_No = @LotNumber ");

            string lotNo = "";
            // Search results can carry a "lot/die lot" pair. Only the text before the first '/' is
            // the WIP lot number used in the WHERE clause, e.g. "L123/D456" becomes "L123".
            if (lot.LotNumber.IndexOf('/') >= 0) //Remove the / (Assembly Lot No
            {
                lotNo = lot.LotNumber.Substring(0, lot.LotNumber.IndexOf('/'));
            }
            else
            {
                lotNo = lot.LotNumber;
            }

            // The caller's lot is updated in place. LotNumber is stripped even when the query
            // returns no rows.
            lot.LotNumber = lotNo;

            var lots = db.Query(sql.ToString(), new { LotNumber = lotNo }).ToList();

            // Every matching row is applied in turn, so with several rows the last one wins for
            // each field it sets.
            foreach(var l in lots)
            {                
                lot.LotNumber = l.WP_LOT_NO;

                // A die lot number already on the lot is kept. The row's value fills it in only
                // when it is null or empty.
                if (lot.DieLotNumber == null || lot.DieLotNumber == "")
                    lot.DieLotNumber = l.DieLotNumber;

                if(l.WP_PART_NUMBER != null)      
                    lot.WipPartNo = l.WP_PART_NUMBER.Trim();

                if (l.WP_CURRENT_LOCATION != null)
                {
                    // A lot already at QDB keeps QDB when the source reports 6600. Every other
                    // non-null location overwrites the lot's location.
                    if(lot.Location == "QDB" &&  l.WP_CURRENT_LOCATION == "6600") //to cover lots from stator/stator module and trans/trans module
                    {
                        lot.Location = "QDB"; //we won't update the location
                    }
                    else
                    {
                        lot.Location = l.WP_CURRENT_LOCATION;
                    }
                }

                if (l.MP_DESCRIPTION != null)
                {
                    lot.Description = l.MP_DESCRIPTION;

                    if (lot.Description.Length > 0) //String Parse
                    {
                        // Fields are expected as comma-separated positions: 0 is the product
                        // family, 2 is the generation and 6 is the hex size. Each read sits in its
                        // own try block, so a description with too few fields leaves the later
                        // fields unchanged instead of failing the lookup.
                        string[] descriptionFields = lot.Description.Split(',');
                        //0 - Product Family, 1 - GBP , 2 - Generation

                        if (descriptionFields.Length > 0)
                        {
                            try { lot.ProductFamily = descriptionFields[0]; } catch { }
                            try
                            {
                                // For "MA," descriptions the third field is the generation as
                                // written. For others its first character is dropped, e.g.
                                // "X,Y,G3" gives Gen "3".
                                if (lot.Description.StartsWith("MA,"))
                                {
                                    lot.Gen = descriptionFields[2];
                                }
                                else
                                {
                                    lot.Gen = descriptionFields[2].Substring(1, descriptionFields[2].Length - 1);
                                }
                            }
                            catch { }
                            try { lot.Hexsize = descriptionFields[6]; } catch { }
                        }
                    }
                }


                if (l.WP_STATUS != null)
                    lot.Status = l.WP_STATUS;

                if (l.DiePartNo != null)
                    lot.DiePartNo = l.DiePartNo.Trim();

                if (l.WP_CURRENT_QTY != null)
                    lot.WaferCount = l.WP_CURRENT_QTY;

                // The die count is copied only when the source has a non-zero value, so an
                // earlier count is not replaced with zero.
                if (l.DieCount != null && l.DieCount != 0)
                    lot.DieCount = Int32.Parse(l.DieCount.ToString());
               
                //Standard Cost
                if(lot.WipPartNo.Length > 0 || lot.DiePartNo.Length > 0)
                {
                    // The StringBuilder is reused for the cost query. Clear drops the lot query
                    // text, which was already executed above.
                    sql.Clear();
                    sql.Append("SELECT DiePartNo, SourceFAB, Diameter, Silicon, Gen, Layers,HexSize,Voltage,Channel, Type AS ProductFamily, ");
                    // A row matches on either the WIP wafer part or the die part. If several rows
                    // match, the last one's costs are kept.
                    sql.Append("WaferCost, DieCost FROM StdCost WHERE WIPWaferNo = @WIPPartNo OR DiePartNo = @DiePartNo ");
                    var standardCost = db.Query(sql.ToString(), new { WIPPartNo = lot.WipPartNo, DiePartNo = lot.DiePartNo } ).ToList();

                    foreach (var data in standardCost)
                    {
                        // Parse goes through ToString, so a null DieCost or WaferCost in the cost
                        // row throws here.
                        lot.DieCost = Double.Parse(data.DieCost.ToString());
                        lot.WaferCost = Double.Parse(data.WaferCost.ToString());

                        if (data.Channel != null)
                        {
                            lot.Channel = data.Channel;
                        }

                        if (data.HexSize != null)
                        {
                            lot.Hexsize = data.HexSize;
                        }
                        if (data.Voltage != null)
                        {
                            lot.Voltage = data.Voltage;
                        }

                        // Die-based cost takes priority over wafer-based cost. For example, 1000
                        // dies at 0.25 gives 250.00, and with no dies, 25 wafers at 120.5 gives
                        // 3012.50. The result is rounded to 2 decimals.
                        if (lot.DieCount > 0)
                        {
                            lot.TotalCost = Math.Round(lot.DieCount * lot.DieCost, 2);
                        }
                        else if (lot.WaferCount > 0) //Check if DieCount is empty or zero
                        {
                            lot.TotalCost = Math.Round(lot.WaferCount * lot.WaferCost, 2);
                        }
                    }
                }

                if (l.MP_QUALITY_CODE != null)
                    lot.QualityCode = l.MP_QUALITY_CODE.Trim();
            }

            db.Close();
        }

        /// <summary>
        /// Get list of users
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<UserProfile> GetUserList()
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);
            StringBuilder sql = new StringBuilder();

            // A user with a NULL first or last name gets a NULL FullName under default null
            // concatenation.
            sql.Append("SELECT FirstName + ' ' + LastName AS FullName, U.UserID AS UserId "); 
            sql.Append("FROM Users U ");
            sql.Append("ORDER BY FirstName");

            return db.Query<UserProfile>(sql.ToString()).ToList();
        }

        /// <summary>
        /// Get email address based on issue id
        /// </summary>
        /// <param name="issueID">id of the ECN/DCN/PCN issue</param>
        /// <param name="step"></param>
        /// <param name="documentType"></param>
        /// <returns></returns>
        public static List<string> GetApproverEmailListByDocument(int issueID, byte step, int documentType)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);


            var parameters = new DynamicParameters();
            parameters.Add("@DocumentTypeID", documentType);
            parameters.Add("@IssueID", issueID);
            parameters.Add("@Step", step);

            // The @Step value is sent as a byte, so steps must fit in 0 to 255.
            return db.Query<string>("GetApproverEmailListByDocument", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Get approvers list by document type and issue id
        /// </summary>
        /// <param name="issueID">id of the ECN/DCN/PCN issue</param>
        /// <param name="step">current step of PCR</param>
        /// <param name="documentType"></param>
        /// <returns></returns>
        public static List<ApproversListViewModel> GetApproversListByDocument(int issueID, byte step, int documentType)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);


            var parameters = new DynamicParameters();
            parameters.Add("@DocumentTypeID", documentType);
            parameters.Add("@IssueID", issueID);
            parameters.Add("@Step", step);

            return db.Query<ApproversListViewModel>("GetApproversListByDocument", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Get approvals by document type and issue id
        /// </summary>
        /// <param name="issueID">id of the ECN/DCN/PCN issue</param>
        /// <param name="documentType"></param>
        /// <returns></returns>
        public static IEnumerable<ApprovalModel> GetApprovalsByDocument(int issueID, int documentType)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);


            var parameters = new DynamicParameters();
            parameters.Add("@DocumentTypeID", documentType);
            parameters.Add("@IssueID", issueID);

            // SELECT * maps columns onto ApprovalModel by name, so renaming a column in Approval
            // silently leaves that property at its default.
            return db.Query<ApprovalModel>("SELECT * FROM Approval WHERE IssueID = @IssueID AND DocumentTypeID = @DocumentTypeID", parameters).ToList();
        }

        /// <summary>
        /// Get approvers list by document type and issue id
        /// </summary>
        /// <param name="issueID">id of the ECN/DCN/PCN issue</param>
        /// <param name="currentStep">current step of PCR</param>
        /// <param name="documentType"></param>
        /// <returns></returns>
        public static IEnumerable<LoginModel> GetApprovedApproversListByDocument(int issueID, int currentStep, int documentType)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);
                        
            // The anonymous object's property names become @DocumentTypeID, @IssueID and @Step, so
            // they must match the procedure's parameter names.
            var parameters = new { DocumentTypeID = documentType, IssueID = issueID, Step = currentStep};

            return db.Query<LoginModel>("GetApprovedApproversListByDocument", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Get pending approvers EMAIL
        /// </summary>
        /// <param name="issueID">id of the ECN/DCN/PCN issue</param>
        /// <param name="step">current step of PCR</param>
        /// <param name="documentType"></param>
        /// <returns></returns>
        public static List<ApproversListViewModel> GetPendingApproversListByDocument(int issueID, byte step, int documentType)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);


            var parameters = new DynamicParameters();
            parameters.Add("@DocumentTypeID", documentType);
            parameters.Add("@IssueID", issueID);
            parameters.Add("@Step", step);

            return db.Query<ApproversListViewModel>("GetPendingApproversListByDocument", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Get list of email address for Emergency TECN Approval e-mail notifications
        /// </summary>
        /// <param name="ecnNumber">ECN id of the TECN record</param>
        /// <returns></returns>
        public static List<string> GetEmergencyTECNApprovalNotifyList(int ecnNumber)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);

            var parameters = new DynamicParameters();
            parameters.Add("@ECNNumber", ecnNumber);

            return db.Query<string>("ECNGetETECNApprovalNotificationList", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Get list of email address for TECN Cancelled Approval e-mail notifications
        /// </summary>
        /// <param name="ecnNumber">ECN id of the TECN record</param>
        /// <returns></returns>
        public static List<string> GetTECNCancelledApprovalNotifyList(int ecnNumber)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);

            var parameters = new DynamicParameters();
            parameters.Add("@ECNNumber", ecnNumber);

            return db.Query<string>("ECN_TECNCancelledApprovalNotifyList", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Get list of email address for Fab/Assembly apporval e-mail notifications
        /// </summary>
        /// <param name="workRequestID">Id of the work request</param>
        /// <returns></returns>
        public static List<string> GetFabGroupNotifyList(int workRequestID)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);

            var parameters = new DynamicParameters();
            parameters.Add("@WorkRequestID", workRequestID);

            return db.Query<string>("LTFabGroupApprovalNotificationList", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Get list of email address for Work Request revision/cancellation e-mail notifications
        /// </summary>
        /// <param name="notificationType">WR revision or cancellation: 0=Revision, 1=Cancellation </param>
        /// <param name="workRequestID">Id of the work request</param>
        /// <param name="userID">User Id of the work request requestor (to be excluded to the notification list)</param>
        /// <returns></returns>
        public static List<string> GetWorkRequestRevisionNotifyList(int notificationType, int workRequestID, int userID)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);

            var parameters = new DynamicParameters();
            parameters.Add("@NotificationType", notificationType);
            parameters.Add("@UserID", userID);
            parameters.Add("@WorkRequestID", workRequestID);            

            return db.Query<string>("LTGetWorkRequestRevisionNotifyList", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Get list of email address for Work Request approval/rejection email notifications
        /// </summary>
        /// <param name="notificationType">approval or rejection: 0=Rejection, 1=Approval</param>
        /// <param name="workRequestID">Id of the work request</param>
        /// <param name="userID">User Id of the work request requestor (to be included in the notification)</param>
        /// <returns></returns>
        public static List<string> GetWorkRequestApprovedNotifyList(int notificationType, int workRequestID, int userID)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);

            var parameters = new DynamicParameters();
            parameters.Add("@NotificationType", notificationType);
            parameters.Add("@UserID", userID);
            parameters.Add("@WorkRequestID", workRequestID);

            return db.Query<string>("LTGetWorkRequestApprovedNotifyList", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Get list of email address for Lot Traveler Revision and LT Creation e-mail notifications
        /// </summary>        
        /// <param name="ltLotID">Id of the LT Lot</param>
        /// <param name="workRequestID">Id of the work request</param>
        /// <param name="userID">User Id of the work request requestor (to be excluded to the notification list)</param>
        /// <returns></returns>
        public static List<string> GetLotTravelerCreationAndRevisionNotifyList(int ltLotID, int workRequestID, int userID)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);

            var parameters = new DynamicParameters();
            parameters.Add("@LotID", ltLotID);
            parameters.Add("@UserID", userID);
            parameters.Add("@WorkRequestID", workRequestID);

            return db.Query<string>("LTGetLotTravelerCreationAndRevisionNotifyList", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Enable Out of office status for a user account
        /// </summary>
        /// <param name="oooUserID">ID of the user account that will have its status set as Out of office</param>
        /// <param name="delegatedTo">User ID who will receive notifications</param>
        /// <param name="startDate">Starting date of the Out of office status</param>
        /// <param name="endDate">Ending date of the Out of office status</param>
        /// <returns></returns>
        public static int EnableOOOStatus(int oooUserID, int delegatedTo, DateTime startDate, DateTime endDate)
        {
            int returnValue = 0;

            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);

            var parameters = new DynamicParameters();
            parameters.Add("@OOOUserID", oooUserID);
            parameters.Add("@DelegatedTo", delegatedTo);
            parameters.Add("@OOOStartDate", startDate);
            parameters.Add("@OOOExpirationDate", endDate);
            // @ReturnValue is an output parameter. The 0 passed in is only a placeholder, and the
            // value returned is whatever the procedure sets.
            parameters.Add("@ReturnValue", returnValue, direction: ParameterDirection.Output);

            db.Execute("EnableOOOStatus", parameters, commandType: CommandType.StoredProcedure);
            // The output value can be read only after Execute has completed.
            returnValue = parameters.Get<int>("@ReturnValue");

            return returnValue;
        }

        /// <summary>
        /// Puts a User account out of OOO status and restore all pending approvals
        /// </summary>
        /// <param name="oooUserID">ID of the user account that will be put out of OOO status</param>
        public static void ExpireOOOStatus(int oooUserID)
        {            
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);

            var parameters = new DynamicParameters();
            parameters.Add("@OOOUserID", oooUserID);
       
            db.Execute("ExpireOOOStatus", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Get list of Departments in Fab2
        /// </summary>
        /// <returns></returns>
        public static List<Department> GetDepartments()
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);

            return db.Query<Department>("GetDepartments", commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Get list of PCR Affected Module in Fab2
        /// </summary>
        /// <returns></returns>
        public static List<AffectedModule> GetModules()
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);

            return db.Query<AffectedModule>("GetModules", commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Get Lot Traveler Lot Information
        /// </summary>
        /// <param name="lot"></param>
        public static void GetLTLotInformation(LTLot lot)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);
            StringBuilder sql = new StringBuilder();

            sql.Append("SELECT DISTINCT  ");
            sql.Append("WP_LOT_NO, WP_CURRENT_QTY,  WP.WP_PART_NUMBER, MP_DESCRIPTION, WP_PROCESS, WP_CURRENT_LOCATION, WP_OPER_NO, WP_STATUS ");
            sql.Append("FROM vFAB2SPN_WP_RECORD WP ");
            // The LEFT JOIN keeps WIP records with no matching part master, and MP_DESCRIPTION is
            // then null.
            sql.Append("LEFT JOIN vFAB2SPN_MP_RECORD MP  ");
            sql.Append("ON WP.WP_PART_NUMBER = MP.MP_PART_NUMBER ");
            sql.Append("WHERE WP_LOT_NO = @LotNumber ");

            string lotNo = "";
            // The same '/' stripping as GetLotInformation: only the WIP lot part before the first
            // '/' is queried.
            if (lot.LotNumber.IndexOf('/') >= 0) //Remove the / (Assembly Lot No
            {
                lotNo = lot.LotNumber.Substring(0, lot.LotNumber.IndexOf('/'));
            }
            else
            {
                lotNo = lot.LotNumber;
            }

            lot.LotNumber = lotNo;

            var lots = db.Query(sql.ToString(), new { LotNumber = lotNo }).ToList();
            
            // Each returned row overwrites every field, including with nulls, so the last row
            // decides the final values.
            foreach (var l in lots)
            {
                lot.WIPPartNumber = l.WP_PART_NUMBER;
                lot.WaferQty = l.WP_CURRENT_QTY;
                lot.PartDescription = l.MP_DESCRIPTION;
                lot.Process = l.WP_PROCESS;
                lot.Operation = l.WP_OPER_NO;
                lot.LotStatus = l.WP_STATUS;          
                lot.Location = l.WP_CURRENT_LOCATION;                
                
            }
        }

        /// <summary>
        /// Get Requestor Email Address and User ID 
        /// </summary>        
        /// <param name="userID">ID of the user</param>        
        /// <returns></returns>
        public static string GetEmail(int? userID)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);

            var parameters = new DynamicParameters();
            parameters.Add("@UserID", userID);

            // Single throws if the procedure returns no row or more than one, so the user must
            // resolve to exactly one address.
            return db.Query<string>("GetEmail", parameters, commandType: CommandType.StoredProcedure).Single();
        }

        /// <summary>
        /// Get email address for 8D closure notification
        /// </summary>
        /// <param name="issueID">ID of the issue</param>
        /// <returns></returns>
        public static List<string> Get8DEmailListForClosureNotification(int issueID)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);
            var parameters = new DynamicParameters();
            parameters.Add("@DocID", issueID);

            return db.Query<string>("_8DGetEmailListClosureNotification", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Get Credentials Information
        /// </summary>        
        /// <param name="serverName">Name of the server</param>        
        /// <param name="credentialType">Type of the credential</param>        
        /// <returns></returns>
        public static CredentialsStorage GetCredentialsInfo(string serverName, string credentialType)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);

            var parameters = new DynamicParameters();
            parameters.Add("@ServerName", serverName);
            parameters.Add("@CredentialType", credentialType);

            // Single throws unless exactly one credential row matches the server and type.
            return db.Query<CredentialsStorage>("GetCredentialsInfo", parameters, commandType: CommandType.StoredProcedure).Single();
        }
    }
}
