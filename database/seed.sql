-- What the jobs need to run: a few users, the first one the admin.

INSERT INTO Users (LoginID, FirstName, LastName, Email, IsAdmin, IsActive) VALUES
    ('admin', 'Ada', 'Admin', 'admin@fab.example', true, true),
    ('olivia', 'Olivia', 'Originator', 'olivia@fab.example', false, true),
    ('adam', 'Adam', 'Approver', 'adam@fab.example', false, true),
    ('beth', 'Beth', 'Approver', 'beth@fab.example', false, true),
    ('gone', 'Gary', 'Gone', 'gone@fab.example', false, false);

-- The user who left handed their work to Adam.
UPDATE Users SET DelegatedTo = (SELECT UserID FROM Users WHERE LoginID = 'adam') WHERE LoginID = 'gone';

INSERT INTO SAMUsers (UserID, HasITARAccess) VALUES ('admin', '1'), ('olivia', '0');

INSERT INTO Department (DepartmentName) VALUES ('Engineering'), ('Manufacturing'), ('Quality'), ('Probe');
