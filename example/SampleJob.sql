-- Sample data for a new database made from src/Schema.sql, which gives the keys used here.
-- Job 1 is a small job, job 2 the complete sample job.
INSERT INTO Jobs (jbName, jbIsPolarized) VALUES ('Small Job', 0), ('Sample Job', 1);
INSERT INTO JobNotes (jnjbID, jnText) VALUES (1, 'Small job note'), (2, 'Reprint of the spring catalogue'), (2, 'Proof approved by the customer');
INSERT INTO Notes (ntjnID, ntText) VALUES (2, 'Paper from stock'), (3, 'Call before printing');
INSERT INTO Presses (prName, prAlleyZoneWidth) VALUES ('Press B', NULL), ('Press A', 2.5);
INSERT INTO CurrentProfilingTargets (pftgName) VALUES ('Target A');
INSERT INTO CurrentProfilingSpotColors (pfclTargetFID, pfclName) VALUES (1, 'Spot Orange'), (1, 'Spot Green');
INSERT INTO Projects (pjjbID, pjprID, pjName, pjProfilingTargetID) VALUES (1, 1, 'Small Project', -1), (2, 2, 'Sample Project', 1);
INSERT INTO ProjectNotes (pnpjID, pnText) VALUES (2, 'Run at 10000 sheets an hour');
INSERT INTO CurrentProfilingEnvironment (pfevProjectFID, pfevName) VALUES (2, 'D50 booth');
INSERT INTO CurrentProfilingOptions (pfopProjectFID, pfopName) VALUES (2, 'Average of 3 sheets');
INSERT INTO ColorBars (cbName) VALUES ('Small bar'), ('Top bar'), ('Bottom bar');
INSERT INTO Sheets (shMemo) VALUES ('Small sheet'), ('Front OK sheet'), ('Back sheet');
INSERT INTO ColorData (codL, codA, codB) VALUES (16, 0, 0), (95, 0, -2), (55, -37, -50), (75, -20, -25), (54.5, -36.25, -49.75);
INSERT INTO ColorSpectralData (csdcodID, csdType, csdValues) VALUES (1, 0, '0.03 0.03 0.03'), (2, 0, '0.81 0.85 0.88'),
	(3, 0, '0.52 0.31 0.08'), (3, 2, '0.50 0.30 0.07'), (4, 0, '0.66 0.52 0.30'), (5, 0, '0.53 0.32 0.09');
INSERT INTO Colors (cojbID, cocodID, cocotID, coID1, coID2, coID3, coName, coStandardType) VALUES
	(1, 1, 1, NULL, NULL, NULL, 'Black', 0), (2, 2, 3, NULL, NULL, NULL, 'Paper', 0), (2, 3, 1, NULL, NULL, NULL, 'Cyan', 0),
	(2, 4, 2, 3, NULL, NULL, 'Cyan 50%', 1);
INSERT INTO SheetSides (sscbIDTop, sscbIDBottom, sscoPaperID, ssOKshID, ssStandardType) VALUES (1, NULL, NULL, NULL, 0),
	(2, 3, 2, 2, 0), (2, NULL, NULL, NULL, 1);
INSERT INTO ProjectSheetSides (psspjID, pssssID) VALUES (1, 1), (2, 2), (2, 3);
INSERT INTO SheetNumbers (snssID, snshID, snNumber) VALUES (1, 1, 1), (2, 2, 1), (3, 3, 2);
INSERT INTO Zones (zoshID, zoNumber) VALUES (1, 1), (2, 1), (2, 2), (3, 1);
INSERT INTO InkWells (iwssID, iwcoID, iwNumber, iwIsSelectedForMakeOK) VALUES (1, 1, 1, 0), (2, 3, 1, 1), (2, NULL, 2, 0), (3, 4, 1, 0);
INSERT INTO InkWellKeysOffStatus (iwksiwssID, iwksKeysOff) VALUES (1, ''), (2, '2'), (3, '');
INSERT INTO Patches (pchcbID, pchNumber) VALUES (1, 1), (2, 1), (2, 2), (3, 1);
INSERT INTO MeasuredPatches (mpchZoID, mpchpchID, mpchcodID) VALUES (1, 1, 1), (3, 3, 5);
INSERT INTO ZoneAverages (zazoID, zacoID, zaDensity, zaDotGain) VALUES (1, 1, 1.7, 15), (2, 3, 1.45, 14.2), (3, 3, 1.4375, 13.8),
	(4, 4, 0.72, NULL);
INSERT INTO Attributes (attType, attStatus) VALUES (0, 1), (1, 1), (0, 2);
INSERT INTO TarTols (ttcoID, ttattID, ttTolerance) VALUES (1, 1, 0.15), (3, 1, 0.1), (3, 2, 3), (4, 1, 0.2);
