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

-- Deletes a lot disposition with its departments and its approvals.
CREATE FUNCTION DeleteLotDisposition(_IssueID integer) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM Approval WHERE DocumentTypeID = 1 AND IssueID = _IssueID;
    DELETE FROM ApprovalLog WHERE DocumentTypeID = 1 AND IssueID = _IssueID;
    DELETE FROM LotDisposition WHERE IssueID = _IssueID;
$$;
