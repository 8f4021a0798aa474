-- Procedures shared by every part: users and ITAR access, Home task lists, out of office, event log.

CREATE FUNCTION InsertUsers(INOUT _UserID integer, _LoginID text, _FirstName text, _LastName text, _Email text, _IsAdmin boolean)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO Users (LoginID, FirstName, LastName, Email, IsAdmin)
    VALUES (_LoginID, _FirstName, _LastName, _Email, _IsAdmin)
    RETURNING UserID INTO _UserID;
END $$;

CREATE FUNCTION ITARAccessUpdateInsert(_UserID text, _HasITARAccess text) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO SAMUsers (UserID, HasITARAccess) VALUES (_UserID, _HasITARAccess)
    ON CONFLICT (UserID) DO UPDATE SET HasITARAccess = EXCLUDED.HasITARAccess;
$$;

-- The documents waiting for the user's approval (pending approvals), one row per document and type.
CREATE FUNCTION GetTaskListByUser(_UserID integer)
RETURNS TABLE (IssueID integer, DocumentType text, Title text, Originator text, IssueDate timestamp, SubmitedDate timestamp,
    CloseDate timestamp, ExpirationDate timestamp, Status text, PendingApprovers text)
LANGUAGE sql AS $$
    SELECT DISTINCT D.IssueID, DT.DocumentType, D.Title, D.Originator, D.IssueDate, D.SubmitedDate,
        D.CloseDate, D.ExpirationDate, D.Status, D.PendingApprovers
    FROM Approval A
    INNER JOIN DocumentType DT ON DT.DocumentTypeID = A.DocumentTypeID
    INNER JOIN vDocuments D ON D.IssueID = A.IssueID
        AND D.DocumentTypeID = CASE WHEN A.DocumentTypeID IN (4, 5) THEN 3 ELSE A.DocumentTypeID END
    WHERE A.UserID = _UserID AND A.ItemStatus = 0
    ORDER BY D.IssueDate DESC, D.IssueID DESC;
$$;

-- The user's open action items: those of corrective actions (D3, D5/D6, D7), of audits (CA findings)
-- and of change control meetings, until implemented or closed.
CREATE FUNCTION GetOpenActionItemsByUser(_UserID integer)
RETURNS TABLE (IssueID integer, DocumentType text, Title text, ActionItem text, DueDate timestamp)
LANGUAGE sql AS $$
    SELECT CA.CANo, 'CorrectiveAction', CA.CATitle, AI.ContainmentAction, AI.ECD
    FROM _8DD3ContainmentAction AI INNER JOIN _8DCorrectiveAction CA ON CA.CANo = AI.CANo
    WHERE AI.ResponsibilityOwnerID = _UserID AND AI.ImplementedDate IS NULL AND CA.ClosedDate IS NULL
    UNION ALL
    SELECT CA.CANo, 'CorrectiveAction', CA.CATitle, AI.CorrectiveAction, AI.ECD
    FROM _8DD5D6CorrectiveAction AI INNER JOIN _8DCorrectiveAction CA ON CA.CANo = AI.CANo
    WHERE AI.ResponsibilityOwnerID = _UserID AND AI.ImplementedDate IS NULL AND CA.ClosedDate IS NULL
    UNION ALL
    SELECT CA.CANo, 'CorrectiveAction', CA.CATitle, AI.PreventiveAction, AI.ECD
    FROM _8DD7PreventiveAction AI INNER JOIN _8DCorrectiveAction CA ON CA.CANo = AI.CANo
    WHERE AI.ResponsibilityOwnerID = _UserID AND AI.ImplementedDate IS NULL AND CA.ClosedDate IS NULL
    UNION ALL
    SELECT A.AuditNo, 'Audit', A.AuditTitle, F.CAFinding, F.ECD
    FROM _8DCAFindings F INNER JOIN _8DAudit A ON A.AuditNo = F.AuditNo
    WHERE F.ResponsibilityOwnerID = _UserID AND F.ImplementedDate IS NULL AND A.AuditStatus = 0
    UNION ALL
    SELECT P.PlanNumber, 'ChangeControl', P.Title, AI.ActionItemName, AI.DueDate
    FROM CCMeetingActionItem AI
    INNER JOIN CCMeeting M ON M.MeetingID = AI.MeetingID
    INNER JOIN CCChangeControl P ON P.PlanNumber = M.PlanNumber
    WHERE NOT AI.ClosedStatus AND P.ClosedDate IS NULL
        AND _UserID::text = ANY (string_to_array(replace(AI.ResponsibleID, ' ', ''), ','))
    ORDER BY 5 NULLS LAST, 1;
$$;

-- Every document of every type.
CREATE FUNCTION GetDocuments()
RETURNS SETOF vDocuments
LANGUAGE sql AS $$
    SELECT D.*
    FROM vDocuments D
    ORDER BY D.IssueDate DESC, D.DocumentTypeID, D.IssueID DESC;
$$;

-- Puts the user out of office with a delegate from the start date: 3 (refused) when the delegate is
-- the user, no active user, or out of office in that time. Once started, the user's pending
-- approvals go to the delegate.
CREATE FUNCTION EnableOOOStatus(_OOOUserID integer, _DelegatedTo integer, _OOOStartDate timestamp,
    _OOOExpirationDate timestamp, OUT _ReturnValue integer)
LANGUAGE plpgsql AS $$
BEGIN
    IF _DelegatedTo = _OOOUserID OR NOT EXISTS (
        SELECT 1 FROM Users D
        WHERE D.UserID = _DelegatedTo AND D.IsActive AND NOT D.OOO
            AND NOT (D.OOOStartDate IS NOT NULL AND D.OOOStartDate::date <= _OOOExpirationDate::date
                     AND COALESCE(D.OOOExpirationDate::date, 'infinity') >= _OOOStartDate::date)) THEN
        _ReturnValue := 3;
        RETURN;
    END IF;

    UPDATE Users SET OOO = _OOOStartDate::date <= current_date, OOOStartDate = _OOOStartDate,
        OOOExpirationDate = _OOOExpirationDate, DelegatedTo = _DelegatedTo
    WHERE UserID = _OOOUserID;

    -- Approvals others delegated to this user keep their own OOOUserID and follow him on.
    IF _OOOStartDate::date <= current_date THEN
        UPDATE Approval SET UserID = _DelegatedTo, Delegated = true, OOOUserID = COALESCE(OOOUserID, _OOOUserID)
        WHERE ItemStatus = 0 AND (UserID = _OOOUserID OR OOOUserID = _OOOUserID);
    END IF;
    _ReturnValue := 0;
END $$;

-- Ends the user's out of office and gives him back the pending approvals his delegation moved.
CREATE FUNCTION ExpireOOOStatus(_OOOUserID integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE Users SET OOO = false, OOOStartDate = NULL, OOOExpirationDate = NULL, DelegatedTo = NULL
    WHERE UserID = _OOOUserID;
    UPDATE Approval SET UserID = _OOOUserID, Delegated = false, OOOUserID = NULL
    WHERE OOOUserID = _OOOUserID AND ItemStatus = 0;
$$;

-- Hands the from-user's pending approvals of the issue to the to-user; returns the to-user's e-mail.
CREATE FUNCTION DelegateApproval(_IssueID integer, _DelegateFromUser integer, _DelegateToUser integer, INOUT _Email text)
LANGUAGE plpgsql AS $$
BEGIN
    SELECT Email INTO _Email FROM Users WHERE UserID = _DelegateToUser AND IsActive;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'User % is not an active user', _DelegateToUser;
    END IF;
    UPDATE Approval SET UserID = _DelegateToUser, Delegated = true
    WHERE IssueID = _IssueID AND UserID = _DelegateFromUser AND ItemStatus = 0;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'User % has no pending approval on document %', _DelegateFromUser, _IssueID;
    END IF;
END $$;

-- Writes one entry of the event log.
CREATE FUNCTION InsertEventLogByDocument(_IssueID integer, _UserID text, _DocumentType text, _OperationType text,
    _Comments text) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO EventLog (IssueID, UserID, DocumentType, OperationType, Comments)
    VALUES (_IssueID, _UserID, _DocumentType, _OperationType, _Comments);
$$;
