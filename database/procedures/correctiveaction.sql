-- Procedures of Corrective Action, 8D (document type 9).

-- All corrective actions, for the Home list (the same for every user): names, status, the 8D stage
-- not yet completed, pending approvers and the owners of open action items.
CREATE FUNCTION _8DGetCorrectiveActionList(_UserID integer)
RETURNS TABLE (CANo integer, CANoDisp text, AuditNo integer, RequestorID integer, RequestorName text, CATitle text,
    IssueDate timestamp, CAType text, ApprovalStatus integer, WorkFlowNumber integer, CurrentStep smallint,
    D1AssigneeID integer, D1AssigneeName text, CASourceID integer, ModuleID integer, Status integer, StatusName text,
    Stage text, QAID integer, PendingApprovers text, PendingAIOwners text, Tools text, RelatedMRB text,
    RelatedAudit integer, D8DueDate timestamp, ApprovedDate timestamp, ClosedDate timestamp)
LANGUAGE sql AS $$
    SELECT CA.CANo, 'C' || lpad(CA.CANo::text, 5, '0'),
        (SELECT min(F.AuditNo) FROM _8DAuditFinding F WHERE F.CANo = CA.CANo),
        CA.RequestorID, R.FirstName || ' ' || R.LastName, CA.CATitle, CA.IssueDate, CA.CAType, CA.ApprovalStatus,
        CA.WorkFlowNumber, CA.CurrentStep, CA.D1AssigneeID, D1.FirstName || ' ' || D1.LastName, CA.CASourceID,
        CA.ModuleID, CA.Status, D.Status,
        CASE WHEN CA.ClosedDate IS NOT NULL THEN 'Closed'
             WHEN NOT CA.D0Completed THEN 'D0' WHEN NOT CA.D3Completed THEN 'D3' WHEN NOT CA.D4Completed THEN 'D4'
             WHEN NOT CA.D5Completed THEN 'D5' WHEN NOT CA.D6Validated THEN 'D6' WHEN NOT CA.D7Completed THEN 'D7'
             WHEN NOT CA.D8Completed THEN 'D8' ELSE 'Completed' END,
        CA.QAID, D.PendingApprovers,
        (SELECT string_agg(DISTINCT U.FirstName || ' ' || U.LastName, ', ' ORDER BY U.FirstName || ' ' || U.LastName)
         FROM (SELECT ResponsibilityOwnerID, ImplementedDate FROM _8DD3ContainmentAction WHERE CANo = CA.CANo
               UNION ALL SELECT ResponsibilityOwnerID, ImplementedDate FROM _8DD5D6CorrectiveAction WHERE CANo = CA.CANo
               UNION ALL SELECT ResponsibilityOwnerID, ImplementedDate FROM _8DD7PreventiveAction WHERE CANo = CA.CANo) AI
         INNER JOIN Users U ON U.UserID = AI.ResponsibilityOwnerID
         WHERE AI.ImplementedDate IS NULL),
        CA.Tools, CA.RelatedMRB, CA.RelatedAudit, CA.D8DueDate, CA.ApprovedDate, CA.ClosedDate
    FROM _8DCorrectiveAction CA
    INNER JOIN vDocuments D ON D.DocumentTypeID = 9 AND D.IssueID = CA.CANo
    LEFT JOIN Users R ON R.UserID = CA.RequestorID
    LEFT JOIN Users D1 ON D1.UserID = CA.D1AssigneeID
    ORDER BY CA.CANo DESC;
$$;
