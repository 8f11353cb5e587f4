-- Stand-in SQL Server database "Sales" on the server "Production" (see README): the source.
CREATE TABLE dbo.Customers (Id int, Name nvarchar(100))
GO
CREATE TABLE dbo.Orders (Id int, CustomerId int, Total money, Shipped bit)
GO
CREATE TABLE dbo.Products (Id int, Name nvarchar(100), Stock int)
GO
CREATE TABLE dbo.Shipments (OrderId int)
GO
CREATE PROCEDURE dbo.GetCustomer @Id int
AS
    SELECT Id, Name FROM dbo.Customers WHERE Id = @Id
GO
CREATE PROCEDURE dbo.GetOrders @CustomerId int
AS
    SELECT Id, Total FROM dbo.Orders WHERE CustomerId = @CustomerId
GO
CREATE PROCEDURE dbo.UpdateStock @Id int, @Stock int
AS
    UPDATE dbo.Products SET Stock = @Stock WHERE Id = @Id AND @Stock >= 0
GO
CREATE PROCEDURE dbo.AuditLogin @User nvarchar(100)
AS
    PRINT @User
GO
CREATE PROCEDURE dbo.ListProducts
AS
    SELECT Id, Name FROM dbo.Products
GO
CREATE PROCEDURE dbo.OldReport
AS
    SELECT COUNT(*) FROM dbo.Orders
GO
CREATE PROCEDURE dbo.PendingInvoices
AS
    SELECT Id, Total FROM dbo.Orders WHERE Shipped = 0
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
