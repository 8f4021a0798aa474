-- Procedures of Change Control (document type 7).

-- All change control plans, for the Home list (the same for every user). Generations, Logistics and
-- Processes stay empty until the plans have their generation, logistics and process links.
CREATE FUNCTION CCGetChangeControlList(_UserID integer)
RETURNS TABLE (IssueID text, Title text, Owner text, ChangeLevel text, StartDate timestamp, StatusDate timestamp,
    PCRBStatus text, Generations text, Logistics text, Processes text, ToolTypes text, ActionItemResponsibility text)
LANGUAGE sql AS $$
    SELECT P.PlanNumber::text, P.Title, O.FirstName || ' ' || O.LastName, P.ChangeLevel::text, P.StartDate,
        COALESCE(P.ClosedDate, (SELECT max(M.MeetingDate) FROM CCMeeting M WHERE M.PlanNumber = P.PlanNumber)),
        CASE P.Status WHEN 1 THEN 'Completed' WHEN 2 THEN 'Cancelled' ELSE 'Open' END,
        NULL, NULL, NULL, P.ToolTypes,
        (SELECT string_agg(DISTINCT U.FirstName || ' ' || U.LastName, ', ' ORDER BY U.FirstName || ' ' || U.LastName)
         FROM CCMeeting M
         INNER JOIN CCMeetingActionItem AI ON AI.MeetingID = M.MeetingID
         INNER JOIN Users U ON U.UserID::text = ANY (string_to_array(replace(AI.ResponsibleID, ' ', ''), ','))
         WHERE M.PlanNumber = P.PlanNumber AND NOT AI.ClosedStatus)
    FROM CCChangeControl P LEFT JOIN Users O ON O.UserID = P.OwnerID
    ORDER BY P.PlanNumber DESC;
$$;
