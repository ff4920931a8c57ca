-- Sample rows for the start command (README): the database stand-in runs this script after the
-- schema when it creates a new database and DNAFUSION_SEED names this file. One elevator
-- interface on this machine (port 4040; the live reports' ReportPort gets its default, 6060), the
-- standard 26 bit and a 35 bit card format, two people with active cards in a profile group of
-- the external system (External 14) and one master group.

INSERT INTO [Jalvaro.Settings] ([ID], [SiteCode], [InterfaceID], [IPAddress], [Port], [RetrySeconds], [MaxAckSeconds], [ImAliveSeconds])
VALUES (1, 1, 1, '127.0.0.1', 4040, 10, 5, 120);

INSERT INTO [ExtCardFormats] ([ID], [CredentialType], [Description], [MaxCardValue], [MaxFacValue], [CardMask], [ParityMask1], [ParityMask2], [ParityMask3])
VALUES (1, 1010, 'Standard 26 bit', 65535, 255, 'PFFFFFFFFCCCCCCCCCCCCCCCCP', 'E1111111111110000000000000', '0000000000000111111111111O', NULL);
INSERT INTO [ExtCardFormats] ([ID], [CredentialType], [Description], [MaxCardValue], [MaxFacValue], [CardMask], [ParityMask1], [ParityMask2], [ParityMask3])
VALUES (2, 1050, '35 bit', 1048575, 4095, 'PPFFFFFFFFFFFFCCCCCCCCCCCCCCCCCCCCP', '0E110110110110110110110110110110110', '0110110110110110110110110110110110O', 'O1111111111111111111111111111111111');

INSERT INTO [Groups] ([GroupID], [GroupName], [External]) VALUES (10, 'Lobby to Floor 12', 14);
INSERT INTO [Jalvaro.Profiles] ([ID], [GroupID], [ProfileID], [ProfileGroupName], [InterfaceId]) VALUES (1, 10, 1, 'Lobby to Floor 12', 1);
INSERT INTO [Jalvaro.MasterGroup] ([ID], [GroupName]) VALUES (1, 'Tower A');

INSERT INTO [Personnel] ([UserID], [LastName], [FirstName], [Department]) VALUES (100, 'Smith', 'Alice', 'Engineering');
INSERT INTO [Personnel] ([UserID], [LastName], [FirstName], [Department]) VALUES (101, 'Jones', 'Bob', 'Finance');

INSERT INTO [Keycards] ([KeyCardID], [KeyNumber], [FacilityCode], [UserID], [Active], [CredentialFormat]) VALUES (1000, 12345, 42, 100, 1, 1010);
INSERT INTO [Keycards] ([KeyCardID], [KeyNumber], [FacilityCode], [UserID], [Active], [CredentialFormat]) VALUES (1001, 654321, 1234, 101, 1, 1050);
INSERT INTO [PersonnelGroupAccessLevels] ([KeyCardID], [GroupID]) VALUES (1000, 10);
INSERT INTO [PersonnelGroupAccessLevels] ([KeyCardID], [GroupID]) VALUES (1001, 10);

INSERT INTO [Jalvaro.Cards] ([ID], [UserId], [KeyCardId], [KeyNumber], [FacilityCode], [CredentialFormat]) VALUES (1, 100, 1000, 12345, 42, 1010);
INSERT INTO [Jalvaro.Cards] ([ID], [UserId], [KeyCardId], [KeyNumber], [FacilityCode], [CredentialFormat]) VALUES (2, 101, 1001, 654321, 1234, 1050);
INSERT INTO [Jalvaro.Cards.Profiles] ([ID], [KeyCardId], [InterfaceId], [Status], [MasterGroup]) VALUES (1, 1000, 1, 0, 1);
INSERT INTO [Jalvaro.Cards.Profiles] ([ID], [KeyCardId], [InterfaceId], [Status], [MasterGroup]) VALUES (2, 1001, 1, 0, 1);
