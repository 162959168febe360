-- The archive database's tables, with the columns the program reads and writes.
CREATE TABLE tblArchivePathes (
	ArchiveID int NOT NULL PRIMARY KEY,
	ArchiveUNC nvarchar(260) NULL,
	ArchivePath nvarchar(260) NULL
);

CREATE TABLE tblStudies (
	StudyID int NOT NULL PRIMARY KEY,
	FKeyArchiveID1 int NOT NULL REFERENCES tblArchivePathes (ArchiveID),
	StudyDirectory1 nvarchar(260) NULL,
	StudyDirectory2 nvarchar(260) NULL
);
