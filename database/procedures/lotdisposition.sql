-- Procedures of Lot Disposition (document type 1).

CREATE FUNCTION InsertLotDisposition(INOUT _IssueID integer, _Title text, _IssueDescription text, _PERequired boolean,
    _ResponsibilityID integer, _IssueDate timestamp, _OriginatorID integer, _ReasonForDisposition text,
    _ResponsibilityIssueID integer, _SPNScrapCode text, _CurrentStep smallint)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO LotDisposition (Title, IssueDescription, PERequired, ResponsibilityID, IssueDate, OriginatorID,
        ReasonForDisposition, ResponsibilityIssueID, SPNScrapCode, CurrentStep, LastUpdatedBy, LastUpdateDate)
    VALUES (_Title, _IssueDescription, _PERequired, _ResponsibilityID, _IssueDate, _OriginatorID,
        _ReasonForDisposition, _ResponsibilityIssueID, _SPNScrapCode, _CurrentStep, _OriginatorID, now())
    RETURNING IssueID INTO _IssueID;
END $$;

CREATE FUNCTION InsertLotDispoDepartment(_IssueID integer, _DepartMentID integer) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO LotDispositionDepartment (IssueID, DepartmentID) VALUES (_IssueID, _DepartMentID);
$$;

-- All lot dispositions, for the Home list.
CREATE FUNCTION GetLotDispositionList()
RETURNS SETOF vDocuments
LANGUAGE sql AS $$
    SELECT D.*
    FROM vDocuments D
    WHERE D.DocumentTypeID = 1
    ORDER BY D.IssueID DESC;
$$;

-- Deletes a lot disposition with its approvals; its departments, lots, attachments and comments go with it.
CREATE FUNCTION DeleteLotDisposition(_IssueID integer) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM Approval WHERE DocumentTypeID = 1 AND IssueID = _IssueID;
    DELETE FROM ApprovalLog WHERE DocumentTypeID = 1 AND IssueID = _IssueID;
    DELETE FROM LotDisposition WHERE IssueID = _IssueID;
$$;

-- All lot dispositions (no caller).
CREATE FUNCTION GetLotDispositions()
RETURNS SETOF vDocuments
LANGUAGE sql AS $$
    SELECT * FROM GetLotDispositionList();
$$;

-- A lot disposition for reading: the header with the names of its originator and of the holder of its edit lock,
-- then its department ids. _IsITAR: 1 when the user may see it (every active user), else 0.
CREATE FUNCTION GetLotDispositionItemForRead(_IssueID integer, _UserID integer, INOUT _IsITAR integer,
    OUT _Header refcursor, OUT _Departments refcursor)
LANGUAGE plpgsql AS $$
BEGIN
    _IsITAR := CASE WHEN EXISTS (SELECT 1 FROM Users WHERE UserID = _UserID AND IsActive) THEN 1 ELSE 0 END;
    OPEN _Header FOR
        SELECT LD.*, O.FirstName || ' ' || O.LastName AS OriginatorName, L.FirstName || ' ' || L.LastName AS RecordLockByName
        FROM LotDisposition LD
        LEFT JOIN Users O ON O.UserID = LD.OriginatorID
        LEFT JOIN Users L ON L.UserID = LD.RecordLockedBy
        WHERE LD.IssueID = _IssueID;
    OPEN _Departments FOR
        SELECT DepartmentID FROM LotDispositionDepartment WHERE IssueID = _IssueID ORDER BY DepartmentID;
END $$;

-- The same, for editing: first takes the edit lock for the user unless someone else holds it.
CREATE FUNCTION GetLotDispositionItem(_IssueID integer, _UserID integer, INOUT _IsITAR integer,
    OUT _Header refcursor, OUT _Departments refcursor)
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE LotDisposition SET RecordLockIndicator = true, RecordLockedBy = _UserID, RecordLockedDate = now()
    WHERE IssueID = _IssueID AND (NOT RecordLockIndicator OR RecordLockedBy = _UserID);
    SELECT * INTO _IsITAR, _Header, _Departments FROM GetLotDispositionItemForRead(_IssueID, _UserID, _IsITAR);
END $$;

-- Releases the edit lock the user holds (_UserID -1: whoever holds it).
CREATE FUNCTION ReleaseLockOnLotDispoDoc(_IssueID integer, _UserID integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE LotDisposition SET RecordLockIndicator = false, RecordLockedBy = NULL, RecordLockedDate = NULL
    WHERE IssueID = _IssueID AND (RecordLockedBy = _UserID OR _UserID = -1);
$$;

-- The departments a lot disposition may name: the items of the sub-role category 'Department'.
CREATE FUNCTION GetLotDispositionDepartments()
RETURNS TABLE (DepartmentID integer, DepartmentName text)
LANGUAGE sql AS $$
    SELECT SubRoleCategoryID, SubRoleCategoryItem FROM SubRoleCategory
    WHERE SubRoleCategory = 'Department'
    ORDER BY SubRoleCategoryItem;
$$;

-- Saves the header (the issue date stays when none is given).
CREATE FUNCTION UpdateLotDisposition(_IssueID integer, _Title text, _IssueDescription text, _PERequired boolean,
    _MRBRequired boolean, _DispositionByOCAP boolean, _CANo integer, _ResponsibilityID integer, _IssueDate timestamp,
    _ReasonForDisposition text, _ResponsibilityIssueID integer, _SPNScrapCode text) RETURNS void
LANGUAGE sql AS $$
    UPDATE LotDisposition SET Title = _Title, IssueDescription = _IssueDescription, PERequired = _PERequired,
        MRBRequired = _MRBRequired, DispositionByOCAP = _DispositionByOCAP, CANo = _CANo, ResponsibilityID = _ResponsibilityID,
        IssueDate = COALESCE(_IssueDate, IssueDate), ReasonForDisposition = _ReasonForDisposition,
        ResponsibilityIssueID = _ResponsibilityIssueID, SPNScrapCode = _SPNScrapCode, LastUpdateDate = now()
    WHERE IssueID = _IssueID;
$$;

-- Saves the reason for the disposition alone.
CREATE FUNCTION UpdateReasonForDisposition(_IssueID integer, _ReasonForDisposition text) RETURNS void
LANGUAGE sql AS $$
    UPDATE LotDisposition SET ReasonForDisposition = _ReasonForDisposition, LastUpdateDate = now() WHERE IssueID = _IssueID;
$$;

-- Removes every department of the lot disposition (UpdateLotDisposition then adds the chosen ones).
CREATE FUNCTION DeleteLotDispositionDepartment(_IssueID integer) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM LotDispositionDepartment WHERE IssueID = _IssueID;
$$;

-- Adds one department to the lot disposition.
CREATE FUNCTION InsertLotDispositionDepartment(_IssueID integer, _DepartmentID integer) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO LotDispositionDepartment (IssueID, DepartmentID) VALUES (_IssueID, _DepartmentID);
$$;

-- Adds a lot to the lot disposition (a lot already on it is updated instead) and returns its LotID, and in
-- _OpenIssueWithExistingLot the number of another open lot disposition that has the lot (0 if none).
CREATE FUNCTION InsertLotDispositionLot(INOUT _LotID integer, _LotNumber text, _DieLotNumber text, _IssueID integer,
    _Description text, _NewPartNo text, _WipPartNo text, _DiePartNo text, _ProductFamily text, _Gen text, _Channel text,
    _Hexsize text, _Voltage float, _WaferCount integer, _DieCount integer, _Location text, _TotalCost float,
    _LotStatusOptionID integer, _QualityCode text, OUT _OpenIssueWithExistingLot integer)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO Lot (LotNumber, DieLotNumber, IssueID, Description, NewPartNo, WipPartNo, DiePartNo, ProductFamily, Gen,
        Channel, Hexsize, Voltage, WaferCount, DieCount, Location, TotalCost, LotStatusOptionID, QualityCode)
    VALUES (_LotNumber, _DieLotNumber, _IssueID, _Description, _NewPartNo, _WipPartNo, _DiePartNo, _ProductFamily, _Gen,
        _Channel, _Hexsize, _Voltage, _WaferCount, _DieCount, _Location, _TotalCost, NULLIF(_LotStatusOptionID, 0), _QualityCode)
    ON CONFLICT (IssueID, LotNumber) DO UPDATE SET DieLotNumber = EXCLUDED.DieLotNumber, Description = EXCLUDED.Description,
        NewPartNo = EXCLUDED.NewPartNo, WipPartNo = EXCLUDED.WipPartNo, DiePartNo = EXCLUDED.DiePartNo,
        ProductFamily = EXCLUDED.ProductFamily, Gen = EXCLUDED.Gen, Channel = EXCLUDED.Channel, Hexsize = EXCLUDED.Hexsize,
        Voltage = EXCLUDED.Voltage, WaferCount = EXCLUDED.WaferCount, DieCount = EXCLUDED.DieCount,
        Location = EXCLUDED.Location, TotalCost = EXCLUDED.TotalCost, LotStatusOptionID = EXCLUDED.LotStatusOptionID,
        QualityCode = EXCLUDED.QualityCode
    RETURNING LotID INTO _LotID;

    SELECT COALESCE(min(L.IssueID), 0) INTO _OpenIssueWithExistingLot
    FROM Lot L INNER JOIN LotDisposition LD ON LD.IssueID = L.IssueID
    WHERE L.LotNumber = _LotNumber AND L.IssueID <> _IssueID AND LD.CloseDate IS NULL;
END $$;

-- Saves a lot of the grid (its ScrapLot row is then written by UpdateLotScrapReleaseStatus).
CREATE FUNCTION UpdateLotDispositionLot(_LotID integer, _LotNumber text, _DieLotNumber text, _IssueID integer,
    _Description text, _NewPartNo text, _WipPartNo text, _DiePartNo text, _ProductFamily text, _Gen text, _Channel text,
    _Hexsize text, _Voltage float, _WaferCount integer, _DieCount integer, _Location text, _TotalCost float,
    _LotStatusOptionID integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE Lot SET LotNumber = _LotNumber, DieLotNumber = _DieLotNumber, Description = _Description, NewPartNo = _NewPartNo,
        WipPartNo = _WipPartNo, DiePartNo = _DiePartNo, ProductFamily = _ProductFamily, Gen = _Gen, Channel = _Channel,
        Hexsize = _Hexsize, Voltage = _Voltage, WaferCount = _WaferCount, DieCount = _DieCount, Location = _Location,
        TotalCost = _TotalCost, LotStatusOptionID = NULLIF(_LotStatusOptionID, 0)
    WHERE LotID = _LotID;
$$;

-- Removes a lot (and its ScrapLot row).
CREATE FUNCTION DeleteLotDispositionLot(_LotID integer) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM Lot WHERE LotID = _LotID;
$$;

-- Removes every lot of the lot disposition (and their ScrapLot rows).
CREATE FUNCTION DeleteLotDispositionAllLots(_IssueID integer) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM Lot WHERE IssueID = _IssueID;
$$;

-- The lots of a lot disposition with their scrap and release counts; the last two columns are the lot's
-- status option (Dapper splits the rows on LotStatusOptionID).
CREATE FUNCTION GetLotDispositionLots(_IssueID integer)
RETURNS TABLE (LotID integer, LotNumber text, DieLotNumber text, IssueID integer, Description text, NewPartNo text,
    WipPartNo text, DiePartNo text, ProductFamily text, Gen text, Channel text, Hexsize text, Voltage float,
    WaferCount integer, DieCount integer, Location text, TotalCost float, QualityCode text, ScrapCount integer,
    ReleaseCount integer, LotStatusOptionID integer, LotStatusOption text)
LANGUAGE sql AS $$
    SELECT L.LotID, L.LotNumber, L.DieLotNumber, L.IssueID, L.Description, L.NewPartNo, L.WipPartNo, L.DiePartNo,
        L.ProductFamily, L.Gen, L.Channel, L.Hexsize, L.Voltage, L.WaferCount, L.DieCount, L.Location, L.TotalCost,
        L.QualityCode, COALESCE(S.ScrapCount, 0), COALESCE(S.ReleaseCount, 0), O.LotStatusOptionID, O.LotStatusOption
    FROM Lot L
    LEFT JOIN ScrapLot S ON S.IssueID = L.IssueID AND S.LotNo = L.LotNumber
    LEFT JOIN LotStatusOption O ON O.LotStatusOptionID = L.LotStatusOptionID
    WHERE L.IssueID = _IssueID
    ORDER BY L.LotNumber;
$$;

-- Sets the status option of one lot (from its wafers' states).
CREATE FUNCTION UpdateLotStatus(_LotNo text, _IssueID integer, _LotStatus integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE Lot SET LotStatusOptionID = _LotStatus WHERE IssueID = _IssueID AND LotNumber = _LotNo;
$$;

-- Gives every lot of the lot disposition the status option and the wafer states (release all, scrap all). Its
-- counts follow the option as UpdateLotDispoLot's do: the whole lot (wafers, or dies when it has no wafers) is
-- released (1, 4, 6) or scrapped (2). _ScrapCount (always 0) is not used.
CREATE FUNCTION UpdateScrapLotAll(
    _IssueID integer, _LotStatus integer, _ScrapCount integer, _Lot1State smallint, _Lot2State smallint,
    _Lot3State smallint, _Lot4State smallint, _Lot5State smallint, _Lot6State smallint, _Lot7State smallint,
    _Lot8State smallint, _Lot9State smallint, _Lot10State smallint, _Lot11State smallint, _Lot12State smallint,
    _Lot13State smallint, _Lot14State smallint, _Lot15State smallint, _Lot16State smallint,
    _Lot17State smallint, _Lot18State smallint, _Lot19State smallint, _Lot20State smallint,
    _Lot21State smallint, _Lot22State smallint, _Lot23State smallint, _Lot24State smallint,
    _Lot25State smallint, _Lot26State smallint, _Lot27State smallint, _Lot28State smallint,
    _Lot29State smallint, _Lot30State smallint, _Lot31State smallint, _Lot32State smallint,
    _Lot33State smallint, _Lot34State smallint, _Lot35State smallint, _Lot36State smallint,
    _Lot37State smallint, _Lot38State smallint, _Lot39State smallint, _Lot40State smallint,
    _Lot41State smallint, _Lot42State smallint, _Lot43State smallint, _Lot44State smallint,
    _Lot45State smallint, _Lot46State smallint, _Lot47State smallint, _Lot48State smallint,
    _Lot49State smallint, _Lot50State smallint) RETURNS void
LANGUAGE sql AS $$
    UPDATE Lot SET LotStatusOptionID = _LotStatus WHERE IssueID = _IssueID;
    DELETE FROM ScrapLot WHERE IssueID = _IssueID;
    INSERT INTO ScrapLot (
        IssueID, LotNo, ScrapCount, ReleaseCount, Lot1State, Lot2State, Lot3State, Lot4State, Lot5State,
        Lot6State, Lot7State, Lot8State, Lot9State, Lot10State, Lot11State, Lot12State, Lot13State, Lot14State,
        Lot15State, Lot16State, Lot17State, Lot18State, Lot19State, Lot20State, Lot21State, Lot22State,
        Lot23State, Lot24State, Lot25State, Lot26State, Lot27State, Lot28State, Lot29State, Lot30State,
        Lot31State, Lot32State, Lot33State, Lot34State, Lot35State, Lot36State, Lot37State, Lot38State,
        Lot39State, Lot40State, Lot41State, Lot42State, Lot43State, Lot44State, Lot45State, Lot46State,
        Lot47State, Lot48State, Lot49State, Lot50State)
    SELECT L.IssueID, L.LotNumber, CASE WHEN _LotStatus = 2 THEN COALESCE(NULLIF(L.WaferCount, 0), L.DieCount) ELSE 0 END,
        CASE WHEN _LotStatus IN (1, 4, 6) THEN COALESCE(NULLIF(L.WaferCount, 0), L.DieCount) ELSE 0 END,
        _Lot1State, _Lot2State, _Lot3State, _Lot4State, _Lot5State, _Lot6State, _Lot7State, _Lot8State,
        _Lot9State, _Lot10State, _Lot11State, _Lot12State, _Lot13State, _Lot14State, _Lot15State, _Lot16State,
        _Lot17State, _Lot18State, _Lot19State, _Lot20State, _Lot21State, _Lot22State, _Lot23State, _Lot24State,
        _Lot25State, _Lot26State, _Lot27State, _Lot28State, _Lot29State, _Lot30State, _Lot31State, _Lot32State,
        _Lot33State, _Lot34State, _Lot35State, _Lot36State, _Lot37State, _Lot38State, _Lot39State, _Lot40State,
        _Lot41State, _Lot42State, _Lot43State, _Lot44State, _Lot45State, _Lot46State, _Lot47State, _Lot48State,
        _Lot49State, _Lot50State
    FROM Lot L
    WHERE L.IssueID = _IssueID;
$$;

-- Records an uploaded file of the lot disposition (the file itself is in the attachment folder).
CREATE FUNCTION InsertLotDispositionAttachment(_IssueID integer, _UserID integer, _FileName text) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO Attachment (IssueID, UserID, FileName) VALUES (_IssueID, _UserID, _FileName);
$$;

-- Forgets an attachment (the caller deletes the file).
CREATE FUNCTION DeleteLotDispositionAttachment(_AttachmentID integer) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM Attachment WHERE AttachmentID = _AttachmentID;
$$;

-- The file name of an attachment (the id comes as text).
CREATE FUNCTION GetFileName(_AttachmentID text)
RETURNS TABLE (FileName text)
LANGUAGE sql AS $$
    SELECT FileName FROM Attachment WHERE AttachmentID = _AttachmentID::integer;
$$;

-- Adds a comment of the user to the lot disposition.
CREATE FUNCTION InsertComments(_IssueID integer, _Comments text, _CommentedBy integer) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO LotDispositionComment (IssueID, CommentedBy, UserComments) VALUES (_IssueID, _CommentedBy, _Comments);
$$;

-- The comments of a lot disposition, the newest first, with their author's name.
CREATE FUNCTION GetComments(_IssueID integer)
RETURNS TABLE (ID integer, IssueID integer, CommentedBy text, UserName text, UserComments text, "TimeStamp" timestamp)
LANGUAGE sql AS $$
    SELECT C.ID, C.IssueID, C.CommentedBy::text, U.FirstName || ' ' || U.LastName, C.UserComments, C.TimeStamp
    FROM LotDispositionComment C LEFT JOIN Users U ON U.UserID = C.CommentedBy
    WHERE C.IssueID = _IssueID
    ORDER BY C.TimeStamp DESC, C.ID DESC;
$$;

-- Submits a draft for approval: step 1 with its approvals for the sub-roles of the clause; _AppoverCount is
-- the number of approvers (0: the caller's approval of step 1 passes the empty step over).
CREATE FUNCTION SubmitForApproval_LotDisposition(_IssueID integer, _UserID integer, _PERequired boolean,
    _MRBRequired boolean, _DocumentTypeID integer, _SubRoleCategoriesClause text, OUT _AppoverCount integer)
LANGUAGE plpgsql AS $$
DECLARE
    _WorkFlowNumber integer;
BEGIN
    UPDATE LotDisposition SET PERequired = _PERequired, MRBRequired = _MRBRequired, SubmitedDate = now(), CurrentStep = 1,
        LastUpdatedBy = _UserID, LastUpdateDate = now()
    WHERE IssueID = _IssueID AND CurrentStep = 0 AND CloseDate IS NULL
    RETURNING WorkFlowNumber INTO _WorkFlowNumber;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'Lot disposition % is not a draft', _IssueID;
    END IF;
    _AppoverCount := InsertStepApprovals(_DocumentTypeID, _IssueID, _WorkFlowNumber, 1, _SubRoleCategoriesClause);
    PERFORM InsertApprovalLogByDocument(_IssueID, _UserID, 'Submit', NULL, 'Submitted for approval', _DocumentTypeID);
END $$;

-- Whom a rejection is told to: the originator.
CREATE FUNCTION GetRejectionOrginatorEmailList(_IssueID integer)
RETURNS TABLE (Email text)
LANGUAGE sql AS $$
    SELECT U.Email FROM LotDisposition LD INNER JOIN Users U ON U.UserID = LD.OriginatorID
    WHERE LD.IssueID = _IssueID AND U.Email IS NOT NULL;
$$;
