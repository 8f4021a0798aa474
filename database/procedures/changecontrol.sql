-- Procedures of Change Control (document type 7).

-- All change control plans, for the Home list (the same for every user).
CREATE FUNCTION CCGetChangeControlList(_UserID integer)
RETURNS TABLE (IssueID text, Title text, Owner text, ChangeLevel text, StartDate timestamp, StatusDate timestamp,
    PCRBStatus text, Generations text, Logistics text, Processes text, ToolTypes text, ActionItemResponsibility text)
LANGUAGE sql AS $$
    SELECT P.PlanNumber::text, P.Title, O.FirstName || ' ' || O.LastName, P.ChangeLevel::text, P.StartDate,
        COALESCE(P.ClosedDate, (SELECT max(M.MeetingDate) FROM CCMeeting M WHERE M.PlanNumber = P.PlanNumber)),
        CASE P.Status WHEN 1 THEN 'Completed' WHEN 2 THEN 'Cancelled' ELSE 'Open' END,
        (SELECT string_agg(G.Generation, ', ' ORDER BY G.Generation) FROM CCPlanGeneration L
         INNER JOIN CCGeneration G ON G.GenerationID = L.GenerationID WHERE L.PlanNumber = P.PlanNumber),
        (SELECT string_agg(G.Logistics, ', ' ORDER BY G.Logistics) FROM CCPlanLogistics L
         INNER JOIN CCLogistics G ON G.LogisticsID = L.LogisticsID WHERE L.PlanNumber = P.PlanNumber),
        (SELECT string_agg(G.Process, ', ' ORDER BY G.Process) FROM CCPlanProcess L
         INNER JOIN CCProcess G ON G.ProcessID = L.ProcessID WHERE L.PlanNumber = P.PlanNumber),
        P.ToolTypes,
        (SELECT string_agg(DISTINCT U.FirstName || ' ' || U.LastName, ', ' ORDER BY U.FirstName || ' ' || U.LastName)
         FROM CCMeeting M
         INNER JOIN CCMeetingActionItem AI ON AI.MeetingID = M.MeetingID
         INNER JOIN Users U ON U.UserID::text = ANY (string_to_array(replace(AI.ResponsibleID, ' ', ''), ','))
         WHERE M.PlanNumber = P.PlanNumber AND NOT AI.ClosedStatus)
    FROM CCChangeControl P LEFT JOIN Users O ON O.UserID = P.OwnerID
    ORDER BY P.PlanNumber DESC;
$$;

-- A plan: open until completed (Status 1) or cancelled (2), both of which close it (ClosedDate). Its meetings are
-- PCRBs, numbered within the plan; a meeting's Decision is -1 until it is made.

-- Whether the user may see the plan: an ITAR one only a user with ITAR access may.
CREATE FUNCTION CCCanViewITAR(_PlanNumber integer, _UserID integer) RETURNS integer
LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN EXISTS (SELECT 1 FROM CCChangeControl WHERE PlanNumber = _PlanNumber AND IsITAR = 1)
                 AND NOT EXISTS (SELECT 1 FROM Users U INNER JOIN SAMUsers S ON S.UserID = U.LoginID
                                 WHERE U.UserID = _UserID AND S.HasITARAccess = '1')
           THEN 0 ELSE 1 END;
$$;

CREATE FUNCTION CCInsertChangeControl(INOUT _PlanNumber integer, _OwnerID integer)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO CCChangeControl (OwnerID, LastUpdateDate) VALUES (_OwnerID, now()) RETURNING PlanNumber INTO _PlanNumber;
END $$;

-- A plan for reading: the header with its owner and the holder of its edit lock, then the ids of its generations,
-- logistics and processes.
CREATE FUNCTION CCGetChangeControlRead(_planNumber integer, _UserID integer, INOUT _CanViewITAR integer, OUT _Header refcursor,
    OUT _Generations refcursor, OUT _Logistics refcursor, OUT _Processes refcursor)
LANGUAGE plpgsql AS $$
BEGIN
    _CanViewITAR := CCCanViewITAR(_planNumber, _UserID);
    OPEN _Header FOR
        SELECT P.*, O.FirstName || ' ' || O.LastName AS OwnerName, L.FirstName || ' ' || L.LastName AS RecordLockByName
        FROM CCChangeControl P LEFT JOIN Users O ON O.UserID = P.OwnerID LEFT JOIN Users L ON L.UserID = P.RecordLockedBy
        WHERE P.PlanNumber = _planNumber;
    OPEN _Generations FOR SELECT GenerationID FROM CCPlanGeneration WHERE PlanNumber = _planNumber ORDER BY 1;
    OPEN _Logistics FOR SELECT LogisticsID FROM CCPlanLogistics WHERE PlanNumber = _planNumber ORDER BY 1;
    OPEN _Processes FOR SELECT ProcessID FROM CCPlanProcess WHERE PlanNumber = _planNumber ORDER BY 1;
END $$;

-- The same, for editing: first takes the edit lock for the user unless someone else holds it.
CREATE FUNCTION CCGetChangeControl(_planNumber integer, _UserID integer, INOUT _CanViewITAR integer, OUT _Header refcursor,
    OUT _Generations refcursor, OUT _Logistics refcursor, OUT _Processes refcursor)
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE CCChangeControl SET RecordLockIndicator = true, RecordLockedBy = _UserID, RecordLockedDate = now()
    WHERE PlanNumber = _planNumber AND (NOT RecordLockIndicator OR RecordLockedBy = _UserID);
    SELECT * INTO _CanViewITAR, _Header, _Generations, _Logistics, _Processes
    FROM CCGetChangeControlRead(_planNumber, _UserID, _CanViewITAR);
END $$;

CREATE FUNCTION CCReleaseLockOnCCDocuments(_PlanNumber integer, _UserID integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE CCChangeControl SET RecordLockIndicator = false, RecordLockedBy = NULL, RecordLockedDate = NULL
    WHERE PlanNumber = _PlanNumber AND (RecordLockedBy = _UserID OR _UserID = -1);
$$;

CREATE FUNCTION CCGetGenerations() RETURNS SETOF CCGeneration LANGUAGE sql AS 'SELECT * FROM CCGeneration ORDER BY Generation';
CREATE FUNCTION CCGetLogistics() RETURNS SETOF CCLogistics LANGUAGE sql AS 'SELECT * FROM CCLogistics ORDER BY Logistics';
CREATE FUNCTION CCGetProcesses() RETURNS SETOF CCProcess LANGUAGE sql AS 'SELECT * FROM CCProcess ORDER BY Process';

-- SPN's parts.
CREATE FUNCTION CCGetPartNumbers() RETURNS TABLE (PartNumberID text, PartNumber text)
LANGUAGE sql AS 'SELECT MP_PART_NUMBER, MP_PART_NUMBER FROM vFAB2SPN_MP_RECORD ORDER BY 1';

CREATE FUNCTION CCUpdateChangeControl(_PlanNumber integer, _ChangeLevel integer, _IsITAR integer, _IsMedical integer,
    _IsRadHard integer, _Notes text, _PartNumbers text, _IsAutomotive integer, _ToolTypes text, _Title text,
    _ReasonForChange text, _ChangeDescription text) RETURNS void
LANGUAGE sql AS $$
    UPDATE CCChangeControl SET ChangeLevel = _ChangeLevel, IsITAR = _IsITAR, IsMedical = _IsMedical, IsRadHard = _IsRadHard,
        Notes = _Notes, PartNumbers = _PartNumbers, IsAutomotive = _IsAutomotive, ToolTypes = _ToolTypes, Title = _Title,
        ReasonForChange = _ReasonForChange, ChangeDescription = _ChangeDescription, LastUpdateDate = now()
    WHERE PlanNumber = _PlanNumber;
$$;

CREATE FUNCTION CCDeleteGenerations(_PlanNumber integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM CCPlanGeneration WHERE PlanNumber = _PlanNumber';
CREATE FUNCTION CCInsertGeneration(_PlanNumber integer, _GenerationID integer) RETURNS void
LANGUAGE sql AS 'INSERT INTO CCPlanGeneration VALUES (_PlanNumber, _GenerationID) ON CONFLICT DO NOTHING';
CREATE FUNCTION CCDeleteLogistics(_PlanNumber integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM CCPlanLogistics WHERE PlanNumber = _PlanNumber';
CREATE FUNCTION CCInsertLogistics(_PlanNumber integer, _LogisticsID integer) RETURNS void
LANGUAGE sql AS 'INSERT INTO CCPlanLogistics VALUES (_PlanNumber, _LogisticsID) ON CONFLICT DO NOTHING';
CREATE FUNCTION CCDeleteProcesses(_PlanNumber integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM CCPlanProcess WHERE PlanNumber = _PlanNumber';
CREATE FUNCTION CCInsertProcess(_PlanNumber integer, _ProcessID integer) RETURNS void
LANGUAGE sql AS 'INSERT INTO CCPlanProcess VALUES (_PlanNumber, _ProcessID) ON CONFLICT DO NOTHING';

-- Completes (Status 1) or cancels (2) the plan: it is closed.
CREATE FUNCTION CCCompleteCC(_PlanNumber integer) RETURNS void
LANGUAGE sql AS 'UPDATE CCChangeControl SET Status = 1, ClosedDate = now(), LastUpdateDate = now() WHERE PlanNumber = _PlanNumber';
CREATE FUNCTION CCCancelCC(_PlanNumber integer) RETURNS void
LANGUAGE sql AS 'UPDATE CCChangeControl SET Status = 2, ClosedDate = now(), LastUpdateDate = now() WHERE PlanNumber = _PlanNumber';

-- Gives the plan to another owner, and logs it.
CREATE FUNCTION CCReassignOwner(_PlanNumber integer, _NewOwnerID integer, _Comments text, _UserID integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE CCChangeControl SET OwnerID = _NewOwnerID, LastUpdateDate = now() WHERE PlanNumber = _PlanNumber;
    INSERT INTO EventLog (IssueID, UserID, DocumentType, OperationType, Comments)
    VALUES (_PlanNumber, _UserID::text, 'ChangeControl', 'Owner re-assigned',
        'To user ' || _NewOwnerID || COALESCE(': ' || NULLIF(_Comments, ''), ''));
$$;

-- The plan's documents.
CREATE VIEW vCCAttachment AS
    SELECT A.ID, A.FileGUID, A.FileName, A.UploadedByID, U.FirstName || ' ' || U.LastName AS UploadedByName, A.UploadDateTime,
        A.Title, A.RequirementsNotes, A.Comments, A.PlanNumber
    FROM CCAttachment A LEFT JOIN Users U ON U.UserID = A.UploadedByID;

CREATE FUNCTION CCGetCCAttachments(_PlanNumber integer) RETURNS SETOF vCCAttachment
LANGUAGE sql AS 'SELECT * FROM vCCAttachment WHERE PlanNumber = _PlanNumber ORDER BY ID';

CREATE FUNCTION CCInsertCCAttachment(INOUT _ID integer, _PlanNumber integer, _Title text, _RequirementsNotes text)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO CCAttachment (PlanNumber, Title, RequirementsNotes) VALUES (_PlanNumber, _Title, _RequirementsNotes)
    RETURNING ID INTO _ID;
END $$;

CREATE FUNCTION CCUpdateCCAttachment(_ID integer, _Title text, _RequirementsNotes text) RETURNS void
LANGUAGE sql AS 'UPDATE CCAttachment SET Title = _Title, RequirementsNotes = _RequirementsNotes WHERE ID = _ID';
CREATE FUNCTION CCDeleteCCAttachment(_ID integer) RETURNS void LANGUAGE sql AS 'DELETE FROM CCAttachment WHERE ID = _ID';

CREATE FUNCTION CCUpdateCCAttachmentDocument(_AttachmentID integer, _FileName text, _FileGUID text, _UploadedByID integer)
RETURNS void
LANGUAGE sql AS $$
    UPDATE CCAttachment SET FileName = _FileName, FileGUID = _FileGUID, UploadedByID = _UploadedByID, UploadDateTime = now()
    WHERE ID = _AttachmentID;
$$;

CREATE FUNCTION CCGetCCFileName(_FileGUID text) RETURNS TABLE (FileName text)
LANGUAGE sql AS 'SELECT FileName FROM CCAttachment WHERE FileGUID = _FileGUID';

-- Meetings.

-- A meeting as its pages show it: PCRB <plan>.<its number in the plan>.
CREATE VIEW vCCMeeting AS
    SELECT M.MeetingID, M.PlanNumber, P.CurrentStep, P.Title, P.ChangeLevel,
        'PCRB ' || M.PlanNumber || '.' || (SELECT count(*) FROM CCMeeting E WHERE E.PlanNumber = M.PlanNumber AND E.MeetingID <= M.MeetingID)
            AS PCRB,
        M.MeetingDate, M.Decision, M.Notes, M.Status, M.ClosedDate, M.CancelledDate, P.RecordLockIndicator,
        COALESCE(P.RecordLockedBy, 0) AS RecordLockedBy, M.LastUpdateDate,
        L.FirstName || ' ' || L.LastName AS RecordLockByName, P.ClosedDate IS NOT NULL AS PCRBClosed
    FROM CCMeeting M
    INNER JOIN CCChangeControl P ON P.PlanNumber = M.PlanNumber
    LEFT JOIN Users L ON L.UserID = P.RecordLockedBy;

CREATE FUNCTION CCInsertMeeting(_PlanNumber integer, INOUT _MeetingID integer)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO CCMeeting (PlanNumber, MeetingDate, LastUpdateDate) VALUES (_PlanNumber, now(), now()) RETURNING MeetingID INTO _MeetingID;
END $$;

-- A meeting with its plan (the plan's edit lock stands for the meeting's), then its PCR values.
CREATE FUNCTION CCGetMeetingRead(_MeetingID integer, _UserID integer, INOUT _CanViewITAR integer, OUT _Meeting refcursor,
    OUT _PCRValues refcursor)
LANGUAGE plpgsql AS $$
BEGIN
    _CanViewITAR := CCCanViewITAR((SELECT PlanNumber FROM CCMeeting WHERE MeetingID = _MeetingID), _UserID);
    OPEN _Meeting FOR SELECT * FROM vCCMeeting WHERE MeetingID = _MeetingID;
    OPEN _PCRValues FOR SELECT PCRValue FROM CCMeetingPCRValue WHERE MeetingID = _MeetingID ORDER BY 1;
END $$;

CREATE FUNCTION CCGetMeetingList(_PlanNumber integer) RETURNS TABLE (MeetingID integer, MeetingInfo text)
LANGUAGE sql AS $$
    SELECT M.MeetingID, M.PCRB || COALESCE(' - ' || to_char(M.MeetingDate, 'MM/DD/YYYY'), '')
    FROM vCCMeeting M WHERE M.PlanNumber = _PlanNumber ORDER BY M.MeetingID;
$$;

CREATE FUNCTION CCUpdateMeeting(_MeetingID integer, _Decision integer, _MeetingDate timestamp, _Notes text) RETURNS void
LANGUAGE sql AS $$
    UPDATE CCMeeting SET Decision = _Decision, MeetingDate = _MeetingDate, Notes = _Notes, LastUpdateDate = now()
    WHERE MeetingID = _MeetingID;
$$;

CREATE FUNCTION CCUpdateMeetingNotes(_ID integer, _Notes text) RETURNS void
LANGUAGE sql AS 'UPDATE CCMeeting SET Notes = _Notes, LastUpdateDate = now() WHERE MeetingID = _ID';

CREATE FUNCTION CCDeleteMeetingPCRValues(_MeetingID integer) RETURNS void
LANGUAGE sql AS 'DELETE FROM CCMeetingPCRValue WHERE MeetingID = _MeetingID';
CREATE FUNCTION CCInsertMeetingPCRValues(_MeetingID integer, _PCRValue text) RETURNS void
LANGUAGE sql AS 'INSERT INTO CCMeetingPCRValue (MeetingID, PCRValue) VALUES (_MeetingID, _PCRValue)';

CREATE FUNCTION CCGetPCRValues() RETURNS SETOF CCPCRValue LANGUAGE sql AS 'SELECT * FROM CCPCRValue ORDER BY PCRValueID';
CREATE FUNCTION CCGetSites() RETURNS SETOF CCSite LANGUAGE sql AS 'SELECT * FROM CCSite ORDER BY SiteName';

-- Who may attend a meeting, and be responsible for an action item: the active users.
CREATE FUNCTION CCGetUsers() RETURNS TABLE (AttendeeID text, AttendeeName text)
LANGUAGE sql AS 'SELECT UserID::text, FirstName || '' '' || LastName FROM Users WHERE IsActive ORDER BY 2';
CREATE FUNCTION CCGetActionItemResponsible() RETURNS TABLE (ResponsibleID text, ResponsibleName text)
LANGUAGE sql AS 'SELECT * FROM CCGetUsers()';

-- A meeting's documents.
CREATE VIEW vCCMeetingAttachment AS
    SELECT A.ID, A.FileGUID, A.FileName, A.UploadedByID, U.FirstName || ' ' || U.LastName AS UploadedByName, A.UploadDateTime,
        A.Title, A.MeetingID
    FROM CCMeetingAttachment A LEFT JOIN Users U ON U.UserID = A.UploadedByID;

CREATE FUNCTION CCGetMeetingAttachments(_MeetingID integer) RETURNS SETOF vCCMeetingAttachment
LANGUAGE sql AS 'SELECT * FROM vCCMeetingAttachment WHERE MeetingID = _MeetingID ORDER BY ID';

CREATE FUNCTION CCInsertMeetingAttachmentAttrib(INOUT _ID integer, _MeetingID integer, _Title text)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO CCMeetingAttachment (MeetingID, Title) VALUES (_MeetingID, _Title) RETURNING ID INTO _ID;
END $$;

CREATE FUNCTION CCUpdateMeetingAttachmentAttrib(_ID integer, _Title text) RETURNS void
LANGUAGE sql AS 'UPDATE CCMeetingAttachment SET Title = _Title WHERE ID = _ID';
CREATE FUNCTION CCDeleteMeetingAttachment(_ID integer) RETURNS void LANGUAGE sql AS 'DELETE FROM CCMeetingAttachment WHERE ID = _ID';

CREATE FUNCTION CCUpdateMeetingAttachmentDocument(_AttachmentID integer, _FileName text, _FileGUID text, _UploadedByID integer)
RETURNS void
LANGUAGE sql AS $$
    UPDATE CCMeetingAttachment SET FileName = _FileName, FileGUID = _FileGUID, UploadedByID = _UploadedByID, UploadDateTime = now()
    WHERE ID = _AttachmentID;
$$;

CREATE FUNCTION CCGetMeetingFileName(_FileGUID text) RETURNS TABLE (FileName text)
LANGUAGE sql AS 'SELECT FileName FROM CCMeetingAttachment WHERE FileGUID = _FileGUID';

-- Decisions.
CREATE FUNCTION CCGetDecisionsSummaryList(_MeetingID integer) RETURNS SETOF CCDecisionSummary
LANGUAGE sql AS 'SELECT * FROM CCDecisionSummary WHERE MeetingID = _MeetingID ORDER BY ID';

CREATE FUNCTION CCGetMeetingDecisionSummaryList(_PlanNumber integer)
RETURNS TABLE (PCRB text, MeetingDate timestamp, DecisionNotes text, ECNLinks text, LotDispoLinks text)
LANGUAGE sql AS $$
    SELECT M.PCRB, M.MeetingDate, D.DecisionNotes, D.ECNLinks, D.LotDispoLinks
    FROM CCDecisionSummary D INNER JOIN vCCMeeting M ON M.MeetingID = D.MeetingID
    WHERE M.PlanNumber = _PlanNumber
    ORDER BY M.MeetingID, D.ID;
$$;

CREATE FUNCTION CCInsertDecisionSummary(INOUT _ID integer, _MeetingID integer, _DecisionNotes text)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO CCDecisionSummary (MeetingID, DecisionNotes) VALUES (_MeetingID, _DecisionNotes) RETURNING ID INTO _ID;
END $$;

CREATE FUNCTION CCUpdateDecisionSummary(_ID integer, _DecisionNotes text) RETURNS void
LANGUAGE sql AS 'UPDATE CCDecisionSummary SET DecisionNotes = _DecisionNotes WHERE ID = _ID';
CREATE FUNCTION CCDeleteDecisionSummary(_ID integer) RETURNS void LANGUAGE sql AS 'DELETE FROM CCDecisionSummary WHERE ID = _ID';
CREATE FUNCTION CCUpdateDecisionSummaryLinks(_ID integer, _ECNLinks text, _LotDispoLinks text) RETURNS void
LANGUAGE sql AS 'UPDATE CCDecisionSummary SET ECNLinks = _ECNLinks, LotDispoLinks = _LotDispoLinks WHERE ID = _ID';

-- Attendees: a person attends a meeting once.
CREATE FUNCTION CCGetMeetingAttendees(_MeetingID integer) RETURNS SETOF CCMeetingAttendee
LANGUAGE sql AS 'SELECT * FROM CCMeetingAttendee WHERE MeetingID = _MeetingID ORDER BY ID';

CREATE FUNCTION CCInsertMeetingAttendee(_MeetingID integer, _AttendeeName text, _JobTitle text, _Location text) RETURNS void
LANGUAGE plpgsql AS $$
BEGIN
    IF EXISTS (SELECT 1 FROM CCMeetingAttendee WHERE MeetingID = _MeetingID AND AttendeeName = _AttendeeName) THEN
        RAISE EXCEPTION '% already attends this meeting', _AttendeeName;
    END IF;
    INSERT INTO CCMeetingAttendee (MeetingID, AttendeeName, JobTitle, Location) VALUES (_MeetingID, _AttendeeName, _JobTitle, _Location);
END $$;

CREATE FUNCTION CCInsertNewMeetingAttendee(_meetingId integer, _AttendeeName text, _JobTitle text, _Site text) RETURNS void
LANGUAGE sql AS 'SELECT CCInsertMeetingAttendee(_meetingId, _AttendeeName, _JobTitle, _Site)';

CREATE FUNCTION CCUpdateMeetingAttendee(_ID integer, _AttendeeName text, _JobTitle text, _Site text) RETURNS void
LANGUAGE sql AS 'UPDATE CCMeetingAttendee SET AttendeeName = _AttendeeName, JobTitle = _JobTitle, Location = _Site WHERE ID = _ID';
CREATE FUNCTION CCDeleteMeetingAttendee(_ID integer) RETURNS void LANGUAGE sql AS 'DELETE FROM CCMeetingAttendee WHERE ID = _ID';

-- Action items: each has one or more responsible users (ResponsibleID: their ids, comma separated).
CREATE FUNCTION CCResponsibleNames(_ResponsibleID text) RETURNS text
LANGUAGE sql STABLE AS $$
    SELECT string_agg(U.FirstName || ' ' || U.LastName, ', ' ORDER BY U.FirstName)
    FROM Users U WHERE U.UserID::text = ANY (string_to_array(replace(_ResponsibleID, ' ', ''), ','));
$$;

CREATE VIEW vCCMeetingActionItem AS
    SELECT A.ID, A.MeetingID, A.ActionItemName, CCResponsibleNames(A.ResponsibleID) AS ResponsiblePerson, A.Gating, A.DueDate,
        A.ResponsibleID, M.PCRB, A.Updates, A.ClosedStatus, A.ClosedDate, COALESCE(A.ClosedBy, 0) AS ClosedBy, A.FileGUID,
        A.FileName, COALESCE(A.UploadedByID, 0) AS UploadedByID, U.FirstName || ' ' || U.LastName AS UploadedByName,
        A.UploadDateTime, M.PlanNumber
    FROM CCMeetingActionItem A
    INNER JOIN vCCMeeting M ON M.MeetingID = A.MeetingID
    LEFT JOIN Users U ON U.UserID = A.UploadedByID;

CREATE FUNCTION CCGetMeetingActionItems(_MeetingID integer) RETURNS SETOF vCCMeetingActionItem
LANGUAGE sql AS 'SELECT * FROM vCCMeetingActionItem WHERE MeetingID = _MeetingID ORDER BY ID';
CREATE FUNCTION CCGetMeetingActionItems_All(_PlanNumber integer) RETURNS SETOF vCCMeetingActionItem
LANGUAGE sql AS 'SELECT * FROM vCCMeetingActionItem WHERE PlanNumber = _PlanNumber ORDER BY MeetingID, ID';

-- An action item needs a responsible user.
CREATE FUNCTION CCCheckResponsible(_ResponsibleID text) RETURNS void
LANGUAGE plpgsql AS $$
BEGIN
    IF CCResponsibleNames(_ResponsibleID) IS NULL THEN
        RAISE EXCEPTION 'An action item needs a responsible person';
    END IF;
END $$;

CREATE FUNCTION CCInsertMeetingActionItem(_MeetingID integer, _ActionItemName text, _ResponsibleID text, _Gating text,
    _DueDate timestamp) RETURNS void
LANGUAGE sql AS $$
    SELECT CCCheckResponsible(_ResponsibleID);
    INSERT INTO CCMeetingActionItem (MeetingID, ActionItemName, ResponsibleID, Gating, DueDate)
    VALUES (_MeetingID, _ActionItemName, _ResponsibleID, _Gating, _DueDate);
$$;

CREATE FUNCTION CCUpdateMeetingActionItem(_ID integer, _ActionItemName text, _ResponsibleID text, _Gating text,
    _DueDate timestamp) RETURNS void
LANGUAGE sql AS $$
    SELECT CCCheckResponsible(_ResponsibleID);
    UPDATE CCMeetingActionItem SET ActionItemName = _ActionItemName, ResponsibleID = _ResponsibleID, Gating = _Gating,
        DueDate = _DueDate
    WHERE ID = _ID;
$$;

-- Progress of an action item, and its close (by the user) or reopening.
CREATE FUNCTION CCUpdateMeetingActionItem_All(_ID integer, _Updates text, _ClosedStatus boolean, _DueDate timestamp,
    _UserID integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE CCMeetingActionItem SET Updates = _Updates, ClosedStatus = _ClosedStatus, DueDate = COALESCE(_DueDate, DueDate),
        ClosedDate = CASE WHEN _ClosedStatus THEN COALESCE(ClosedDate, now()) END,
        ClosedBy = CASE WHEN _ClosedStatus THEN _UserID END
    WHERE ID = _ID;
$$;

-- An admin gives the action item other responsible users, and it is logged.
CREATE FUNCTION CCUpdateMeetingActionItemRespPersons(_MeetingActionItemID integer, _ResponsibleID text, _Comments text,
    _UserID integer) RETURNS void
LANGUAGE sql AS $$
    SELECT CCCheckResponsible(_ResponsibleID);
    UPDATE CCMeetingActionItem SET ResponsibleID = _ResponsibleID WHERE ID = _MeetingActionItemID;
    INSERT INTO EventLog (IssueID, UserID, DocumentType, OperationType, Comments)
    SELECT M.PlanNumber, _UserID::text, 'ChangeControl', 'Responsible re-assigned',
        'Action item ' || _MeetingActionItemID || ' to ' || _ResponsibleID || COALESCE(': ' || NULLIF(_Comments, ''), '')
    FROM CCMeetingActionItem A INNER JOIN CCMeeting M ON M.MeetingID = A.MeetingID WHERE A.ID = _MeetingActionItemID;
$$;

CREATE FUNCTION CCDeleteMeetingActionItem(_ID integer) RETURNS void LANGUAGE sql AS 'DELETE FROM CCMeetingActionItem WHERE ID = _ID';

CREATE FUNCTION CCUpdateActionItemAttachment(_ID integer, _FileName text, _FileGUID text, _UploadedByID integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE CCMeetingActionItem SET FileName = _FileName, FileGUID = _FileGUID, UploadedByID = _UploadedByID, UploadDateTime = now()
    WHERE ID = _ID;
$$;

CREATE FUNCTION CCGetActionItemFileName(_FileGUID text) RETURNS TABLE (FileName text)
LANGUAGE sql AS 'SELECT FileName FROM CCMeetingActionItem WHERE FileGUID = _FileGUID';
