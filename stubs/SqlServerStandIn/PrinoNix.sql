-- Stand-in for SQL Server: the PrinoNix source schema (player events), as SQLite DDL with SQL
-- Server type names. GUIDs are stored as upper-case text.
-- Build the database with: sqlite3 PrinoNix.db < PrinoNix.sql

CREATE TABLE [Event] (
    [DateTime] DATETIME NOT NULL,
    [SubjectID] UNIQUEIDENTIFIER NOT NULL,
    [SubjectTypeID] UNIQUEIDENTIFIER NOT NULL,
    [SubjectName] NVARCHAR(256) NOT NULL,
    [MessageTypeID] UNIQUEIDENTIFIER NOT NULL,
    [MessageCategoryID] UNIQUEIDENTIFIER NOT NULL,
    [MessageTextID] UNIQUEIDENTIFIER NOT NULL,
    [SubSubjectID] UNIQUEIDENTIFIER NULL,
    [SubSubjectTypeID] UNIQUEIDENTIFIER NULL,
    [UserID] UNIQUEIDENTIFIER NOT NULL,
    [UserName] NVARCHAR(256) NOT NULL,
    [DivisionID] UNIQUEIDENTIFIER NULL,
    [KeyID] UNIQUEIDENTIFIER NULL,
    [PositionID] UNIQUEIDENTIFIER NULL
);
