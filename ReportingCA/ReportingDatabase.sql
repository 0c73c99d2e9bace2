CREATE DATABASE [%2XReportingDBName%]
GO
USE [%2XReportingDBName%]
GO
CREATE TABLE [dbo].[DBUpgradeHistory] (
    [DBVersion] INT NOT NULL,
    [UpgradeDate] DATETIME NOT NULL DEFAULT GETDATE()
)
GO
-- The schema version this script creates, ReportingSSRS.Constants.LATESTDBVERSION.
INSERT INTO [dbo].[DBUpgradeHistory] ([DBVersion]) VALUES (6)
GO
