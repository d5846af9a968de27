-- Stand-in for SQL Server: the VNEvent source schema, as SQLite DDL with SQL Server type names.
-- GUIDs are stored as upper-case text. Build the database with: sqlite3 VNEvent.db < VNEvent.sql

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

-- The texts of a message, one row per culture ("en", "ru", ...).
CREATE TABLE [MessageTexts] (
    [MessageTextID] UNIQUEIDENTIFIER NOT NULL,
    [Culture] NVARCHAR(16) NOT NULL,
    [Text] NVARCHAR(4000) NOT NULL
);

CREATE TABLE [Employers] (
    [ID] UNIQUEIDENTIFIER NOT NULL,
    [EmployeeID] UNIQUEIDENTIFIER NOT NULL,
    [Name] NVARCHAR(256) NOT NULL,
    [Surname] NVARCHAR(256) NOT NULL,
    [Patronymic] NVARCHAR(256) NOT NULL,
    [Position] NVARCHAR(256) NOT NULL,
    [WorkPhone] NVARCHAR(64) NOT NULL,
    [PersonalPhone] NVARCHAR(64) NOT NULL,
    [Division] NVARCHAR(256) NOT NULL,
    [Photo] VARBINARY NULL
);

-- Employees kept in the old format: only the id and the surname.
CREATE TABLE [OldEmployers] (
    [ID] UNIQUEIDENTIFIER NOT NULL,
    [Surname] NVARCHAR(256) NOT NULL
);

CREATE TABLE [AccessKeys] (
    [ID] UNIQUEIDENTIFIER NOT NULL,
    [EmployeeHashID] UNIQUEIDENTIFIER NOT NULL,
    [Code] NVARCHAR(256) NOT NULL
);

-- The schema version of this database. The migrators' queries fit version 3 and later
-- (MigratorManager.MinimumDbVersion); with no row the database is refused.
CREATE TABLE [DbVersion] (
    [Version] INT NOT NULL
);

-- GUIDs of the migrations completed on this database.
CREATE TABLE [MigrationFlags] (
    [Flag] UNIQUEIDENTIFIER NOT NULL
);
