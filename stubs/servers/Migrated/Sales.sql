-- Stand-in SQL Server database "Sales" on the server "Migrated" (see README): the target, built by
-- the release scripts. It lacks dbo.Shipments, AuditLogin, ListProducts and OldReport.
CREATE TABLE dbo.Customers (Id int, Name nvarchar(100))
GO
CREATE TABLE dbo.Orders (Id int, CustomerId int, Total money, Shipped bit)
GO
CREATE TABLE dbo.Products (Id int, Name nvarchar(100), Stock int)
GO
create procedure [dbo].[GetCustomer] @Id int
as
    -- layout, case and comments do not count
    select Id, Name
    from Customers where Id = @Id
GO
CREATE PROCEDURE dbo.GetOrders @CustomerId int
AS
    SELECT Id, Total FROM dbo.Orders WHERE CustomerId = @CustomerId ORDER BY Id
GO
CREATE PROCEDURE dbo.UpdateStock @Id int, @Stock int
AS
    UPDATE dbo.Products SET Stock = @Stock WHERE Id = @Id
GO
CREATE PROCEDURE dbo.PendingInvoices
AS
    -- TEMPORARY OBJECT, DELETE AFTER ALL OBJECTS ARE CREATED
    RETURN 0
GO
CREATE FUNCTION dbo.CalcDiscount (@Total money) RETURNS money WITH ENCRYPTION
AS
BEGIN
    RETURN @Total * 0.05
END
GO
CREATE PROCEDURE dbo.ShipOrder @Id int
AS
    UPDATE dbo.Orders SET Shipped = 1 WHERE Id = @Id
    INSERT INTO dbo.Shipments (OrderId) VALUES (@Id)
GO
