-- Release scripts of "Sales" (see README): the original definitions the source should match.
ALTER PROCEDURE [dbo].[GetCustomer] @Id int
AS
    SELECT Id, Name FROM dbo.Customers WHERE Id = @Id
GO
ALTER PROCEDURE [dbo].[GetOrders] @CustomerId int
AS
    SELECT Id, Total FROM dbo.Orders WHERE CustomerId = @CustomerId
GO
ALTER PROCEDURE [dbo].[UpdateStock] @Id int, @Stock int
AS
    UPDATE dbo.Products SET Stock = @Stock WHERE Id = @Id
GO
ALTER PROCEDURE [dbo].[ListProducts]
AS
    SELECT Id, Name FROM dbo.Products
GO
ALTER PROCEDURE [dbo].[OldReport]
AS
    SELECT COUNT(*) FROM dbo.Orders
GO
