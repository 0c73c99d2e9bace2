USE [%2XReportingDBName%]
GO
