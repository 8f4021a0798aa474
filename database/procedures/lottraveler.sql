-- Procedures of Special Work Requests and Lot Travelers (document type 6).

-- The current revision of every work request, for the Home list; IssueID is the SWR number (the list
-- opens its lots by SWR number).
CREATE FUNCTION LTGetWorkRequests()
RETURNS TABLE (IssueID integer, DocumentType text, Title text, Originator text, IssueDate timestamp, SubmitedDate timestamp,
    CloseDate timestamp, ExpirationDate timestamp, Status text, PendingApprovers text)
LANGUAGE sql AS $$
    SELECT WR.SWRNumber, D.DocumentType, D.Title, D.Originator, D.IssueDate, D.SubmitedDate,
        D.CloseDate, D.ExpirationDate, D.Status, D.PendingApprovers
    FROM vDocuments D
    INNER JOIN LTWorkRequest WR ON WR.ID = D.IssueID
    WHERE D.DocumentTypeID = 6
    ORDER BY WR.SWRNumber DESC;
$$;
