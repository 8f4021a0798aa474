-- Procedures of Audit (document type 8).

-- All audits, for the Home list (the same for every user): owners of open CA findings, the corrective
-- actions of the findings (CADisp as C00001, CorrectiveActions as numbers) and the D1 assignees of
-- the open ones. AuditType, Auditors, FindingCategories and AuditedAreas stay empty until the audits
-- have those lookups.
CREATE FUNCTION _8DGetAuditList(_UserID integer)
RETURNS TABLE (AuditNo text, AuditTitle text, AuditType text, Auditors text, PendingCAFindingsAIOwners text,
    PendingCAOwners text, AuditDate timestamp, FindingCategories text, AuditedAreas text, CADisp text,
    CorrectiveActions text, AuditScore text, AuditStatus text)
LANGUAGE sql AS $$
    SELECT A.AuditNo::text, A.AuditTitle, NULL, NULL,
        (SELECT string_agg(DISTINCT U.FirstName || ' ' || U.LastName, ', ' ORDER BY U.FirstName || ' ' || U.LastName)
         FROM _8DCAFindings F INNER JOIN Users U ON U.UserID = F.ResponsibilityOwnerID
         WHERE F.AuditNo = A.AuditNo AND F.ImplementedDate IS NULL),
        (SELECT string_agg(DISTINCT U.FirstName || ' ' || U.LastName, ', ' ORDER BY U.FirstName || ' ' || U.LastName)
         FROM _8DAuditFinding F
         INNER JOIN _8DCorrectiveAction CA ON CA.CANo = F.CANo
         INNER JOIN Users U ON U.UserID = CA.D1AssigneeID
         WHERE F.AuditNo = A.AuditNo AND CA.ClosedDate IS NULL),
        A.AuditDate, NULL, NULL,
        (SELECT string_agg(DISTINCT 'C' || lpad(F.CANo::text, 5, '0'), ', ')
         FROM _8DAuditFinding F WHERE F.AuditNo = A.AuditNo AND F.CANo > 0),
        (SELECT string_agg(DISTINCT F.CANo::text, ',')
         FROM _8DAuditFinding F WHERE F.AuditNo = A.AuditNo AND F.CANo > 0),
        A.AuditScore::text,
        CASE WHEN A.AuditStatus = 0 THEN 'Open' ELSE 'Closed' END
    FROM _8DAudit A
    ORDER BY A.AuditNo DESC;
$$;
