-- Procedures of Parts Request (document type 10).

-- All parts requests not deleted, for the Home list.
CREATE FUNCTION PartsRequestGetList()
RETURNS TABLE (PRNumber integer, Title text, CreateDate timestamp, SubmitDate timestamp, CloseDate timestamp,
    Originator text, Requestor text, TechLead text, Description text, Status text, PendingApprovers text)
LANGUAGE sql AS $$
    SELECT PR.PRNumber, PR.Title, PR.CreateDate, PR.SubmitDate, PR.CloseDate, O.FirstName || ' ' || O.LastName,
        R.FirstName || ' ' || R.LastName, T.FirstName || ' ' || T.LastName, PR.Description, D.Status, D.PendingApprovers
    FROM PartsRequest PR
    INNER JOIN vDocuments D ON D.DocumentTypeID = 10 AND D.IssueID = PR.PRNumber
    LEFT JOIN Users O ON O.UserID = PR.OriginatorID
    LEFT JOIN Users R ON R.UserID = PR.RequestorID
    LEFT JOIN Users T ON T.UserID = PR.TechLeadID
    ORDER BY PR.PRNumber DESC;
$$;

-- The parts requests the user originated, requested or is the tech lead of, with the step they wait in.
CREATE FUNCTION PartsRequestGetListByUser(_UserID integer)
RETURNS TABLE (PRNumber integer, Title text, Description text, CreateDate timestamp, SubmitDate timestamp,
    CloseDate timestamp, Originator text, Requestor text, TechLead text, Status text, PendingApprovers text,
    WorkFlowStepName text)
LANGUAGE sql AS $$
    SELECT PR.PRNumber, PR.Title, PR.Description, PR.CreateDate, PR.SubmitDate, PR.CloseDate,
        O.FirstName || ' ' || O.LastName, R.FirstName || ' ' || R.LastName, T.FirstName || ' ' || T.LastName,
        D.Status, D.PendingApprovers,
        (SELECT S.WorkFlowStepName FROM WorkflowSteps S INNER JOIN Workflows W ON W.WorkflowID = S.WorkflowID
         WHERE W.DocumentTypeID = 10 AND W.WorkFlowNumber = 1 AND S.WorkflowStepNumber = PR.CurrentStep
             AND PR.CloseDate IS NULL)
    FROM PartsRequest PR
    INNER JOIN vDocuments D ON D.DocumentTypeID = 10 AND D.IssueID = PR.PRNumber
    LEFT JOIN Users O ON O.UserID = PR.OriginatorID
    LEFT JOIN Users R ON R.UserID = PR.RequestorID
    LEFT JOIN Users T ON T.UserID = PR.TechLeadID
    WHERE _UserID IN (PR.OriginatorID, PR.RequestorID, PR.TechLeadID)
    ORDER BY PR.PRNumber DESC;
$$;

-- Marks the parts request deleted (CurrentStep -1), ends its pending approvals and logs it.
CREATE FUNCTION PartsRequestDelete(_UserID integer, _PRNumber integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE PartsRequest SET CurrentStep = -1, LastUpdateDate = now() WHERE PRNumber = _PRNumber;
    UPDATE Approval SET ItemStatus = 6, CompletedDate = now()
    WHERE DocumentTypeID = 10 AND IssueID = _PRNumber AND ItemStatus = 0;
    INSERT INTO EventLog (IssueID, UserID, DocumentType, OperationType, Comments)
    SELECT _PRNumber, COALESCE((SELECT LoginID FROM Users WHERE UserID = _UserID), _UserID::text), 'PartsRequest',
        'Delete', 'Parts request ' || _PRNumber || ' deleted';
$$;
