-- The web service stand-in's data, loaded into a fresh database at each start.
-- Sample users: manager / supervisor1 (new password form), clerk / clock (old checksum form).

CREATE TABLE Users (ID INTEGER PRIMARY KEY, NAME TEXT, PASSWORD TEXT, SETID TEXT, DID INTEGER, Online TEXT);
CREATE TABLE PermissionSets (ID INTEGER PRIMARY KEY, NAME TEXT);
CREATE TABLE SetAreas (SETID INTEGER, AREA TEXT, VALUE TEXT);
CREATE TABLE SetAreaJobFunctions (SETID INTEGER, AREA TEXT, JOBFUNCTION TEXT, VALUE TEXT);
CREATE TABLE SetJobFunctions (SETID INTEGER, JOBFUNCTION TEXT, VALUE TEXT);
CREATE TABLE SetPDA (SETID INTEGER, NAME TEXT, VALUE TEXT);
CREATE TABLE Areas (NAME TEXT PRIMARY KEY);
CREATE TABLE JobFunctions (ID INTEGER PRIMARY KEY, NAME TEXT);
CREATE TABLE Locations (ID INTEGER PRIMARY KEY, DESCRIPTION TEXT);
CREATE TABLE Staff (ID INTEGER PRIMARY KEY, NAME TEXT, AREA TEXT, JOBFUNCTION TEXT, LOCATIONID INTEGER, NOTES TEXT, DEPARTMENT TEXT);
CREATE TABLE Clockings (ID INTEGER PRIMARY KEY AUTOINCREMENT, STAFFID INTEGER, DIRN TEXT, DT TEXT, CLIENTID TEXT, CONFIRMED INTEGER DEFAULT 0);
CREATE TABLE Visitors (ID INTEGER PRIMARY KEY, NAME TEXT, STAFFID INTEGER, STAFFNAME TEXT, NOTES TEXT, ONSITE INTEGER DEFAULT 1);
CREATE TABLE TEMPLATE_1005 (DOC_ID INTEGER, CAREROOMSNAME TEXT, CAREROOMSFORMERRESIDENT INTEGER);
CREATE TABLE TEMPLATE_40030 (InternalAreasRefID INTEGER, InternalAreasDescription TEXT, InternalAreasSensor TEXT);

INSERT INTO Users VALUES (1, 'manager', 'E61E196B1560EA5491E5A4C4994FED90A623C5073552282EAEE27EA60F009485', '1', 10, '1');
INSERT INTO Users VALUES (2, 'clerk', '1579', '2', 20, '1');

INSERT INTO PermissionSets VALUES (1, 'All areas');
INSERT INTO PermissionSets VALUES (2, 'North only');
INSERT INTO SetAreas VALUES (1, 'North', 'true'), (1, 'South', 'true'), (2, 'North', 'true'), (2, 'South', 'false');
INSERT INTO SetAreaJobFunctions VALUES (1, 'North', 'Care', '1'), (1, 'South', 'Kitchen', '1'), (2, 'North', 'Care', '1');
INSERT INTO SetJobFunctions VALUES (1, 'Care', '1'), (1, 'Kitchen', '1'), (2, 'Care', '1'), (2, 'Kitchen', '0');
INSERT INTO SetPDA VALUES (1, 'Clients', '1'), (1, 'Rota', '1'), (2, 'Clients', '1');

INSERT INTO Areas VALUES ('North'), ('South');
INSERT INTO JobFunctions VALUES (1, 'Care'), (2, 'Kitchen');
INSERT INTO Locations VALUES (1, 'Main House'), (2, 'Garden Lodge'), (3, 'Day Centre');

INSERT INTO Staff VALUES (101, 'Alice Archer', 'North', 'Care', 1, 'First aider', 'Nursing');
INSERT INTO Staff VALUES (102, 'Ben Baker', 'North', 'Kitchen', 1, '', 'Catering');
INSERT INTO Staff VALUES (103, 'Cara Cole', 'South', 'Care', 2, 'Fire warden', 'Nursing');
INSERT INTO Staff VALUES (104, 'Dan Dyer', 'South', 'Kitchen', 3, '', 'Catering');
INSERT INTO Staff VALUES (105, 'Eve Ellis', 'North', 'Care', 2, 'Night shift', 'Nursing');

-- Clocked in today: Alice and Cara. Ben came and went. Dan and Eve have no clockings.
INSERT INTO Clockings (STAFFID, DIRN, DT, CLIENTID) VALUES (101, 'In', date('now', 'localtime') || ' 08:00:00', '');
INSERT INTO Clockings (STAFFID, DIRN, DT, CLIENTID) VALUES (103, 'In', date('now', 'localtime') || ' 07:30:00', '');
INSERT INTO Clockings (STAFFID, DIRN, DT, CLIENTID) VALUES (102, 'In', date('now', 'localtime') || ' 06:00:00', '');
INSERT INTO Clockings (STAFFID, DIRN, DT, CLIENTID) VALUES (102, 'Out', date('now', 'localtime') || ' 07:00:00', '');

-- Visitors on site: one with a host (Alice), one with no staff ID.
INSERT INTO Visitors VALUES (501, 'Victor Vance', 101, NULL, 'Contractor', 1);
INSERT INTO Visitors VALUES (502, 'Wendy Wood', NULL, 'Reception', 'Inspector', 1);

-- Clients: Mrs Green is a former resident, which the app's query leaves out.
INSERT INTO TEMPLATE_1005 VALUES (1, 'Mr Brown', 0), (2, 'Mrs Green', 1), (3, 'Ms White', 0);
INSERT INTO TEMPLATE_40030 VALUES (1, 'Room 1', 'C1'), (2, 'Room 2', 'C2'), (3, 'Room 3', 'C3');
