-- Procedures of MRB (document type 2).

-- All MRBs, for the Home list.
CREATE FUNCTION MRBGetMRBList()
RETURNS SETOF vDocuments
LANGUAGE sql AS $$
    SELECT D.*
    FROM vDocuments D
    WHERE D.DocumentTypeID = 2
    ORDER BY D.IssueID DESC;
$$;

-- Deletes an MRB with its approvals; its lots, dispositions, containment actions, attachments and links go
-- with it.
CREATE FUNCTION MRBDelete(_MRBNumber integer) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM Approval WHERE DocumentTypeID = 2 AND IssueID = _MRBNumber;
    DELETE FROM ApprovalLog WHERE DocumentTypeID = 2 AND IssueID = _MRBNumber;
    DELETE FROM MRB WHERE MRBNumber = _MRBNumber;
$$;

-- A new MRB of the originator, owned by him, raised now.
CREATE FUNCTION MRBInsertItem(INOUT _MRBNumber integer, _OriginatorID integer)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO MRB (OriginatorID, Owner, MRBRaisedDate) VALUES (_OriginatorID, _OriginatorID, now())
    RETURNING MRBNumber INTO _MRBNumber;
END $$;

-- Submits a new MRB: step 1 with its approvals for the sub-roles of the clause.
CREATE FUNCTION MRBSubmitForApproval(_MRBNumber integer, _UserID integer, _DocumentTypeID integer,
    _SubRoleCategoriesClause text, OUT _AppoverCount integer)
LANGUAGE plpgsql AS $$
DECLARE
    _WorkFlowNumber integer;
BEGIN
    UPDATE MRB SET CurrentStep = 1 WHERE MRBNumber = _MRBNumber AND CurrentStep = 0 AND ApprovalStatus = 0
    RETURNING WorkFlowNumber INTO _WorkFlowNumber;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'MRB % is already submitted', _MRBNumber;
    END IF;
    _AppoverCount := InsertStepApprovals(_DocumentTypeID, _MRBNumber, _WorkFlowNumber, 1, _SubRoleCategoriesClause);
    PERFORM InsertApprovalLogByDocument(_MRBNumber, _UserID, 'Submit', NULL, 'Submitted for approval', _DocumentTypeID);
END $$;

CREATE FUNCTION MRBUpdateItem(_MRBNumber integer, _Title text, _MRBRaisedAreaID integer, _Owner integer, _Tool text,
    _ToolCSV text, _NumberOfLotsAffected integer, _Process text, _CANo integer, _NumberOfWafersAffected integer,
    _NumberOfDiesAffected integer, _IssueDescription text, _Notes text, _IssueDetectedDate timestamp,
    _IssueStartDate timestamp, _IssueEndDate timestamp, _OwnerApprover text, _PEApprover text,
    _MFGEngineeringAppover text, _OtherApprovers text, _YEApprover text, _QualityApprovers text, _DetailsFolder text,
    _CustomerImpacted boolean) RETURNS void
LANGUAGE sql AS $$
    UPDATE MRB SET Title = _Title, MRBRaisedAreaID = _MRBRaisedAreaID, Owner = _Owner, Tool = _Tool, ToolCSV = _ToolCSV,
        NumberOfLotsAffected = _NumberOfLotsAffected, Process = _Process, CANo = _CANo,
        NumberOfWafersAffected = _NumberOfWafersAffected, NumberOfDiesAffected = _NumberOfDiesAffected,
        IssueDescription = _IssueDescription, Notes = _Notes, IssueDetectedDate = _IssueDetectedDate,
        IssueStartDate = _IssueStartDate, IssueEndDate = _IssueEndDate, OwnerApprover = _OwnerApprover,
        PEApprover = _PEApprover, MfgEngineeringAppover = _MFGEngineeringAppover, OtherApprovers = _OtherApprovers,
        YEApprover = _YEApprover, QualityApprovers = _QualityApprovers, DetailsFolder = _DetailsFolder,
        CustomerImpacted = _CustomerImpacted
    WHERE MRBNumber = _MRBNumber;
$$;

CREATE FUNCTION MRBDeleteModulesByMRB(_MRBNumber integer) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM MRBModule WHERE MRBNumber = _MRBNumber;
$$;

CREATE FUNCTION MRBInsertModulesByMRB(_MRBNumber integer, _ModuleID integer) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO MRBModule (MRBNumber, ModuleID) VALUES (_MRBNumber, _ModuleID) ON CONFLICT DO NOTHING;
$$;

CREATE FUNCTION MRBDeletePartGroupsAffected(_MRBNumber integer) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM MRBPartGroupsAffected WHERE MRBNumber = _MRBNumber;
$$;

CREATE FUNCTION MRBInsertPartGroupsAffected(_MRBNumber integer, _PartGroupID integer) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO MRBPartGroupsAffected (MRBNumber, PartGroupID) VALUES (_MRBNumber, _PartGroupID) ON CONFLICT DO NOTHING;
$$;

CREATE FUNCTION MRBDeleteRiskAssessmentsByMRB(_MRBNumber integer) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM MRBRiskAssessment WHERE MRBNumber = _MRBNumber;
$$;

CREATE FUNCTION MRBInsertRiskAssessmentsByMRB(_MRBNumber integer, _RiskAssessmentID integer) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO MRBRiskAssessment (MRBNumber, RiskAssessmentID) VALUES (_MRBNumber, _RiskAssessmentID)
    ON CONFLICT DO NOTHING;
$$;

-- An MRB: the header with its owner's name, then the ids of its part groups, modules, dispositions and
-- risk assessments. _IsITAR: 1 when the user may see it (every active user), else 0.
CREATE FUNCTION MRBGetItem(_MRBNumber integer, _UserID integer, INOUT _IsITAR integer, OUT _Header refcursor,
    OUT _PartGroups refcursor, OUT _Modules refcursor, OUT _Dispositions refcursor, OUT _RiskAssessments refcursor)
LANGUAGE plpgsql AS $$
BEGIN
    _IsITAR := CASE WHEN EXISTS (SELECT 1 FROM Users WHERE UserID = _UserID AND IsActive) THEN 1 ELSE 0 END;
    OPEN _Header FOR
        SELECT M.*, O.FirstName || ' ' || O.LastName AS OwnerName
        FROM MRB M LEFT JOIN Users O ON O.UserID = M.Owner
        WHERE M.MRBNumber = _MRBNumber;
    OPEN _PartGroups FOR SELECT PartGroupID FROM MRBPartGroupsAffected WHERE MRBNumber = _MRBNumber ORDER BY 1;
    OPEN _Modules FOR SELECT ModuleID FROM MRBModule WHERE MRBNumber = _MRBNumber ORDER BY 1;
    OPEN _Dispositions FOR SELECT DispositionID FROM MRBDisposition WHERE MRBNumber = _MRBNumber ORDER BY 1;
    OPEN _RiskAssessments FOR SELECT RiskAssessmentID FROM MRBRiskAssessment WHERE MRBNumber = _MRBNumber ORDER BY 1;
END $$;

CREATE FUNCTION MRBGetModules() RETURNS SETOF Module
LANGUAGE sql AS $$
    SELECT * FROM Module ORDER BY ModuleName;
$$;

CREATE FUNCTION MRBGetPartGroups() RETURNS SETOF PartGroup
LANGUAGE sql AS $$
    SELECT * FROM PartGroup ORDER BY PartGroupName;
$$;

CREATE FUNCTION MRBGetRiskAssessments() RETURNS SETOF RiskAssessment
LANGUAGE sql AS $$
    SELECT * FROM RiskAssessment ORDER BY RiskAssessmentID;
$$;

-- Dispositions: one-letter types the MRB's lots take.

CREATE FUNCTION MRBInsertDispositionBYMRB(INOUT _DispositionID integer, _MRBNumber integer, _DispositionType text,
    _DispositionName text, _DispositionNotes text, _CloseToQDBOptionID integer)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO MRBDisposition (MRBNumber, DispositionType, DispositionName, DispositionNotes, CloseToQDBOptionID)
    VALUES (_MRBNumber, _DispositionType, _DispositionName, _DispositionNotes, _CloseToQDBOptionID)
    RETURNING DispositionID INTO _DispositionID;
END $$;

-- The dispositions with their close-to-QDB option (CloseToQDBOptionID starts the option's columns).
CREATE FUNCTION MRBGetDispositionsByMRB(_MRBNumber integer)
RETURNS TABLE (DispositionID integer, MRBNumber integer, DispositionType text, DispositionName text,
    DispositionNotes text, CloseToQDBOption_ID integer, CloseToQDBOptionID integer, CloseToQDBOption text)
LANGUAGE sql AS $$
    SELECT D.DispositionID, D.MRBNumber, D.DispositionType, D.DispositionName, D.DispositionNotes, D.CloseToQDBOptionID,
        D.CloseToQDBOptionID, CASE WHEN D.CloseToQDBOptionID = 1 THEN 'Yes' ELSE 'No' END
    FROM MRBDisposition D WHERE D.MRBNumber = _MRBNumber
    ORDER BY D.DispositionType;
$$;

CREATE FUNCTION MRBUpdateDispositionByMRB(_DispositionID integer, _DispositionType text, _DispositionName text,
    _DispositionNotes text, _CloseToQDBOptionID integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE MRBDisposition SET DispositionType = _DispositionType, DispositionName = _DispositionName,
        DispositionNotes = _DispositionNotes, CloseToQDBOptionID = _CloseToQDBOptionID
    WHERE DispositionID = _DispositionID;
$$;

CREATE FUNCTION MRBDeleteDisposition(_DispositionID integer) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM MRBDisposition WHERE DispositionID = _DispositionID;
$$;

-- Lots and their hold flags for SPN.

-- Queues the lot's hold flag for SPN: A (add) for a lot SPN does not hold, else C (change of disposition).
CREATE FUNCTION MRBQueueHoldFlag(_MRBNumber integer, _LotNumber text, _DispoType text) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO MRBLotsToBeSentToSPN AS Q (MRBNumber, LotNumber, DispoType, AddRemoveChangeMRBFlag)
    VALUES (_MRBNumber, _LotNumber, _DispoType, 'A')
    ON CONFLICT (MRBNumber, LotNumber) DO UPDATE SET DispoType = EXCLUDED.DispoType, IsDirty = true,
        AddRemoveChangeMRBFlag = CASE WHEN Q.SentToSPN AND Q.AddRemoveChangeMRBFlag <> 'R' THEN 'C' ELSE 'A' END;
$$;

-- Withdraws the hold flags of lots taken off the MRB: R (remove) where SPN holds the lot, else the flag
-- was never sent and goes.
CREATE FUNCTION MRBRemoveHoldFlags(_MRBNumber integer, _LotNumbers text[]) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM MRBLotsToBeSentToSPN
    WHERE MRBNumber = _MRBNumber AND LotNumber = ANY (_LotNumbers) AND NOT SentToSPN;
    UPDATE MRBLotsToBeSentToSPN SET AddRemoveChangeMRBFlag = 'R', IsDirty = true
    WHERE MRBNumber = _MRBNumber AND LotNumber = ANY (_LotNumbers);
$$;

-- Adds a lot to the MRB (a lot already on it is updated instead, _ExistingRowUpdated) and queues its hold flag.
CREATE FUNCTION MRBInsertLot(INOUT _LotID integer, _LotNumber text, _Status text, _DispoType text, _DieLotNumber text,
    _MRBNumber integer, _Description text, _NewPartNo text, _WipPartNo text, _DiePartNo text, _ProductFamily text,
    _Gen text, _Channel text, _Hexsize text, _Voltage float, _WaferCount integer, _DieCount integer, _Location text,
    _TotalCost float, _QualityCode text, OUT _ExistingRowUpdated boolean)
LANGUAGE plpgsql AS $$
BEGIN
    _ExistingRowUpdated := EXISTS (SELECT 1 FROM MRBLot WHERE MRBNumber = _MRBNumber AND LotNumber = _LotNumber);
    INSERT INTO MRBLot (LotNumber, Status, DispoType, DieLotNumber, MRBNumber, Description, NewPartNo, WipPartNo, DiePartNo,
        ProductFamily, Gen, Channel, Hexsize, Voltage, WaferCount, DieCount, Location, TotalCost, QualityCode)
    VALUES (_LotNumber, _Status, NULLIF(_DispoType, ''), _DieLotNumber, _MRBNumber, _Description, _NewPartNo, _WipPartNo,
        _DiePartNo, _ProductFamily, _Gen, _Channel, _Hexsize, _Voltage, _WaferCount, _DieCount, _Location, _TotalCost,
        _QualityCode)
    ON CONFLICT (MRBNumber, LotNumber) DO UPDATE SET Status = EXCLUDED.Status, DispoType = EXCLUDED.DispoType,
        DieLotNumber = EXCLUDED.DieLotNumber, Description = EXCLUDED.Description, NewPartNo = EXCLUDED.NewPartNo,
        WipPartNo = EXCLUDED.WipPartNo, DiePartNo = EXCLUDED.DiePartNo, ProductFamily = EXCLUDED.ProductFamily,
        Gen = EXCLUDED.Gen, Channel = EXCLUDED.Channel, Hexsize = EXCLUDED.Hexsize, Voltage = EXCLUDED.Voltage,
        WaferCount = EXCLUDED.WaferCount, DieCount = EXCLUDED.DieCount, Location = EXCLUDED.Location,
        TotalCost = EXCLUDED.TotalCost, QualityCode = EXCLUDED.QualityCode
    RETURNING LotID INTO _LotID;
    PERFORM MRBQueueHoldFlag(_MRBNumber, _LotNumber, NULLIF(_DispoType, ''));
END $$;

-- Saves a lot of the grid (_IssueID is the MRB number); a new disposition type is queued for SPN.
CREATE FUNCTION MRBUpdateLot(_LotID integer, _LotNumber text, _DieLotNumber text, _DispoType text, _IssueID integer,
    _Description text, _NewPartNo text, _WipPartNo text, _DiePartNo text, _ProductFamily text, _Gen text,
    _Channel text, _Hexsize text, _Voltage float, _WaferCount integer, _DieCount integer, _Location text,
    _TotalCost float) RETURNS void
LANGUAGE plpgsql AS $$
DECLARE
    _OldDispoType text;
BEGIN
    SELECT DispoType INTO _OldDispoType FROM MRBLot WHERE LotID = _LotID AND MRBNumber = _IssueID;
    UPDATE MRBLot SET LotNumber = _LotNumber, DieLotNumber = _DieLotNumber, DispoType = NULLIF(_DispoType, ''),
        Description = _Description, NewPartNo = _NewPartNo, WipPartNo = _WipPartNo, DiePartNo = _DiePartNo,
        ProductFamily = _ProductFamily, Gen = _Gen, Channel = _Channel, Hexsize = _Hexsize, Voltage = _Voltage,
        WaferCount = _WaferCount, DieCount = _DieCount, Location = _Location, TotalCost = _TotalCost
    WHERE LotID = _LotID AND MRBNumber = _IssueID;
    IF FOUND AND _OldDispoType IS DISTINCT FROM NULLIF(_DispoType, '') THEN
        PERFORM MRBQueueHoldFlag(_IssueID, _LotNumber, NULLIF(_DispoType, ''));
    END IF;
END $$;

-- Gives every lot of the MRB the disposition type.
CREATE FUNCTION MRBSetDispositionTypeForAllLots(_MRBNumber integer, _DispoType text) RETURNS void
LANGUAGE sql AS $$
    SELECT MRBQueueHoldFlag(_MRBNumber, LotNumber, NULLIF(_DispoType, ''))
    FROM MRBLot WHERE MRBNumber = _MRBNumber AND DispoType IS DISTINCT FROM NULLIF(_DispoType, '');
    UPDATE MRBLot SET DispoType = NULLIF(_DispoType, '') WHERE MRBNumber = _MRBNumber;
$$;

CREATE FUNCTION MRBGetLots(_MRBNumber integer) RETURNS SETOF MRBLot
LANGUAGE sql AS $$
    SELECT * FROM MRBLot WHERE MRBNumber = _MRBNumber ORDER BY LotNumber;
$$;

CREATE FUNCTION MRBDeleteLot(_LotID integer) RETURNS void
LANGUAGE sql AS $$
    SELECT MRBRemoveHoldFlags(MRBNumber, ARRAY[LotNumber::text]) FROM MRBLot WHERE LotID = _LotID;
    DELETE FROM MRBLot WHERE LotID = _LotID;
$$;

CREATE FUNCTION MRBDeleteAllLots(_MRBNumber integer) RETURNS void
LANGUAGE sql AS $$
    SELECT MRBRemoveHoldFlags(_MRBNumber, ARRAY(SELECT LotNumber::text FROM MRBLot WHERE MRBNumber = _MRBNumber));
    DELETE FROM MRBLot WHERE MRBNumber = _MRBNumber;
$$;

-- The number of lots of the MRB and their wafers and dies.
CREATE FUNCTION MRBGetLotWaferDieCount(_MRBNumber integer, OUT _LotCount integer, OUT _WaferCount integer,
    OUT _DieCount integer)
LANGUAGE sql AS $$
    SELECT count(*)::integer, COALESCE(sum(WaferCount), 0)::integer, COALESCE(sum(DieCount), 0)::integer
    FROM MRBLot WHERE MRBNumber = _MRBNumber;
$$;

-- The lots that split (or merged) off the lot, from SPN's work-order records of the source, down to the
-- given level: each with its parent, when and how. Those that left the lot after the incident lot left
-- the tool, and theirs in turn, carry its wafers (IsAffected).
CREATE FUNCTION MRBLotAncestry(_Source regclass, _LotNumber text, _IncidentLotOutTime timestamp,
    _LotLevelToLookFor integer)
RETURNS TABLE (ID integer, ParentLotNo text, LotNo text, ActionTime timestamp, ActionType text, IsAffected boolean)
LANGUAGE plpgsql AS $$
BEGIN
    RETURN QUERY EXECUTE format($q$
        WITH RECURSIVE Tree AS (
            SELECT R.WO_PARENT_LOT_NO::text AS ParentLotNo, R.WO_LOT_NO::text AS LotNo, R.InTime AS ActionTime,
                R.WO_ACTION::text AS ActionType, R.InTime >= $2 AS IsAffected, 1 AS Level
            FROM %1$s R WHERE R.WO_PARENT_LOT_NO = $1
            UNION ALL
            SELECT R.WO_PARENT_LOT_NO::text, R.WO_LOT_NO::text, R.InTime, R.WO_ACTION::text, T.IsAffected, T.Level + 1
            FROM Tree T INNER JOIN %1$s R ON R.WO_PARENT_LOT_NO = T.LotNo
            WHERE T.Level < $3)
        SELECT (row_number() OVER (ORDER BY ActionTime, LotNo))::integer, ParentLotNo, LotNo, ActionTime, ActionType,
            IsAffected
        FROM Tree ORDER BY ActionTime, LotNo $q$, _Source)
    USING _LotNumber, _IncidentLotOutTime, _LotLevelToLookFor;
END $$;

CREATE FUNCTION AnalyzeLotAncestry(_LotNumber text, _IncidentLotOutTime timestamp, _MRBNumber integer,
    _LotLevelToLookFor integer, _SourceMRBString text, _Headers text)
RETURNS TABLE (ID integer, ParentLotNo text, LotNo text, ActionTime timestamp, ActionType text, IsAffected boolean)
LANGUAGE sql AS $$
    SELECT * FROM MRBLotAncestry('vFAB2SPN_WO_RECORD', _LotNumber, _IncidentLotOutTime, _LotLevelToLookFor);
$$;

CREATE FUNCTION AnalyzeLotAncestry_TEST(_LotNumber text, _IncidentLotOutTime timestamp, _MRBNumber integer,
    _LotLevelToLookFor integer, _SourceMRBString text, _Headers text)
RETURNS TABLE (ID integer, ParentLotNo text, LotNo text, ActionTime timestamp, ActionType text, IsAffected boolean)
LANGUAGE sql AS $$
    SELECT * FROM MRBLotAncestry('WO_RECORD_MJ', _LotNumber, _IncidentLotOutTime, _LotLevelToLookFor);
$$;

-- Queues the hold flag of a lot that split off an MRB lot (it is no MRB lot itself): it is new to SPN, so it
-- goes with the next flags whatever the parent's state.
CREATE FUNCTION MRBInsertChildLot_NotInTheMRB(_LotNumber text, _MRBNumber integer, _DispoType text,
    _ParentIsDirty boolean, _ParentLotNumber text) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO MRBLotsToBeSentToSPN (MRBNumber, LotNumber, DispoType, AddRemoveChangeMRBFlag, ParentLotNumber)
    VALUES (_MRBNumber, _LotNumber, NULLIF(_DispoType, ''), 'A', _ParentLotNumber)
    ON CONFLICT DO NOTHING;
$$;

-- The lines of the hold-flag file for SPN: the flags not yet sent, one per lot, as
-- flag,lot,MRB,disposition type,close to QDB (Y/N, from the lot's disposition).
CREATE FUNCTION MRBGetMRBHoldLots(_MRBNumber integer) RETURNS TABLE (Line text)
LANGUAGE sql AS $$
    SELECT concat_ws(',', Q.AddRemoveChangeMRBFlag, Q.LotNumber, Q.MRBNumber, COALESCE(Q.DispoType, ''),
        CASE WHEN EXISTS (SELECT 1 FROM MRBDisposition D WHERE D.MRBNumber = Q.MRBNumber
                              AND D.DispositionType = Q.DispoType AND D.CloseToQDBOptionID = 1) THEN 'Y' ELSE 'N' END)
    FROM MRBLotsToBeSentToSPN Q
    WHERE Q.MRBNumber = _MRBNumber AND Q.IsDirty
    ORDER BY Q.LotNumber;
$$;

-- Marks the flags sent and keeps them in the history.
CREATE FUNCTION MRBLogHoldFlagSentToSPNHistory(_MRBNumber integer) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO MRBHoldFlagSentHistory (MRBNumber, LotNumber, DispoType, AddRemoveChangeMRBFlag)
    SELECT MRBNumber, LotNumber, DispoType, AddRemoveChangeMRBFlag FROM MRBLotsToBeSentToSPN
    WHERE MRBNumber = _MRBNumber AND IsDirty;
    UPDATE MRBLotsToBeSentToSPN SET IsDirty = false, SentToSPN = true, MRBLotLastSentToSPNDatetime = now()
    WHERE MRBNumber = _MRBNumber AND IsDirty;
$$;

-- QDB hold flags imported from Excel, a batch (GUID) at a time.

CREATE FUNCTION MRBInsertQDB_HoldFlag(_GUID text, _LotNumber text, _MRBNumber text, _IncludeChildLots integer,
    _Operation text) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO MRB_QDB_HoldFlag (GUID, LotNumber, MRBNumber, IncludeChildLots, Operation)
    VALUES (_GUID, trim(_LotNumber), trim(_MRBNumber), _IncludeChildLots, _Operation);
$$;

-- The lines of the batch's file for SPN: operation,lot,MRB,include child lots (Y/N).
CREATE FUNCTION MRBGetMRB_QDB_HoldFlags(_GUID text) RETURNS TABLE (Line text)
LANGUAGE sql AS $$
    SELECT concat_ws(',', Operation, LotNumber, MRBNumber, CASE WHEN IncludeChildLots = 1 THEN 'Y' ELSE 'N' END)
    FROM MRB_QDB_HoldFlag WHERE GUID = _GUID ORDER BY ID;
$$;

CREATE FUNCTION MRBUpdateQDB_HoldProcessedFlag(_GUID text, _SuccessResult boolean) RETURNS void
LANGUAGE sql AS $$
    UPDATE MRB_QDB_HoldFlag SET Processed = true, Successful = _SuccessResult WHERE GUID = _GUID;
$$;

-- Attachments and containment actions.

CREATE FUNCTION MRBInsertAttachment(_MRBNumber integer, _UserID integer, _FileName text, _Path text) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO MRBAttachment (MRBNumber, UserID, FileName, Path) VALUES (_MRBNumber, _UserID, _FileName, _Path);
$$;

CREATE FUNCTION MRBDeleteAttachment(_AttachmentID integer) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM MRBAttachment WHERE AttachmentID = _AttachmentID;
$$;

CREATE FUNCTION MRBGetContainmentActions(_MRBNumber integer)
RETURNS TABLE (ContainmentActionID integer, MRBNumber integer, ContainmentAction text, ResponsibilityOwnerID integer,
    CurrentResponsibilityOwnerID integer, ResponsibilityOwner text, ECD timestamp, ImplementedDate timestamp)
LANGUAGE sql AS $$
    SELECT C.ContainmentActionID, C.MRBNumber, C.ContainmentAction, C.ResponsibilityOwnerID,
        C.CurrentResponsibilityOwnerID, U.FirstName || ' ' || U.LastName, C.ECD, C.ImplementedDate
    FROM MRBContainmentAction C LEFT JOIN Users U ON U.UserID = C.ResponsibilityOwnerID
    WHERE C.MRBNumber = _MRBNumber
    ORDER BY C.ContainmentActionID;
$$;

CREATE FUNCTION MRBInsertContainmentAction(INOUT _ContainmentActionID integer, _MRBNumber integer,
    _ContainmentAction text, _ResponsibilityOwnerID integer, _ECD timestamp, _ImplementedDate timestamp)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO MRBContainmentAction (MRBNumber, ContainmentAction, ResponsibilityOwnerID, CurrentResponsibilityOwnerID,
        ECD, ImplementedDate)
    VALUES (_MRBNumber, _ContainmentAction, _ResponsibilityOwnerID, _ResponsibilityOwnerID, _ECD, _ImplementedDate)
    RETURNING ContainmentActionID INTO _ContainmentActionID;
END $$;

CREATE FUNCTION MRBUpdateContainmentAction(_ContainmentActionID integer, _ContainmentAction text,
    _ResponsibilityOwnerID integer, _ECD timestamp, _ImplementedDate timestamp) RETURNS void
LANGUAGE sql AS $$
    UPDATE MRBContainmentAction SET ContainmentAction = _ContainmentAction, ResponsibilityOwnerID = _ResponsibilityOwnerID,
        CurrentResponsibilityOwnerID = _ResponsibilityOwnerID, ECD = _ECD, ImplementedDate = _ImplementedDate
    WHERE ContainmentActionID = _ContainmentActionID;
$$;

CREATE FUNCTION MRBDeleteContainmentAction(_ContainmentActionID integer) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM MRBContainmentAction WHERE ContainmentActionID = _ContainmentActionID;
$$;
