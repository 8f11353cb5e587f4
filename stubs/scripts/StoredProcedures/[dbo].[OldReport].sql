IF OBJECT_ID('[dbo].[OldReport]') IS NOT NULL EXEC('DROP PROCEDURE [dbo].[OldReport]')
GO
