-- Membership and role store, version 2.2.0.0.
-- $adminuser$ and $adminpassword$ are replaced by setup with the administrator account.
CREATE TABLE dbo.GarlaZa_Users (
	UserId uniqueidentifier NOT NULL CONSTRAINT PK_GarlaZa_Users PRIMARY KEY DEFAULT NEWID(),
	UserName nvarchar(256) NOT NULL CONSTRAINT UQ_GarlaZa_Users_UserName UNIQUE,
	PasswordHash varbinary(32) NOT NULL,
	PasswordSalt uniqueidentifier NOT NULL,
	Email nvarchar(256) NULL,
	IsApproved bit NOT NULL DEFAULT 1,
	CreatedDate datetime NOT NULL DEFAULT GETUTCDATE(),
	LastActivityDate datetime NULL
)
GO
CREATE TABLE dbo.GarlaZa_Roles (
	RoleId uniqueidentifier NOT NULL CONSTRAINT PK_GarlaZa_Roles PRIMARY KEY DEFAULT NEWID(),
	RoleName nvarchar(256) NOT NULL CONSTRAINT UQ_GarlaZa_Roles_RoleName UNIQUE
)
GO
CREATE TABLE dbo.GarlaZa_UsersInRoles (
	UserId uniqueidentifier NOT NULL REFERENCES dbo.GarlaZa_Users (UserId) ON DELETE CASCADE,
	RoleId uniqueidentifier NOT NULL REFERENCES dbo.GarlaZa_Roles (RoleId) ON DELETE CASCADE,
	CONSTRAINT PK_GarlaZa_UsersInRoles PRIMARY KEY (UserId, RoleId)
)
GO
CREATE PROCEDURE dbo.GarlaZa_Membership_CreateUser
	@UserName nvarchar(256),
	@Password nvarchar(128),
	@Email nvarchar(256) = NULL
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @Salt uniqueidentifier = NEWID()
	INSERT INTO dbo.GarlaZa_Users (UserName, PasswordHash, PasswordSalt, Email)
	VALUES (@UserName, HASHBYTES('SHA2_256', CAST(@Salt AS nvarchar(36)) + @Password), @Salt, @Email)
END
GO
CREATE PROCEDURE dbo.GarlaZa_Membership_ValidateUser
	@UserName nvarchar(256),
	@Password nvarchar(128)
AS
BEGIN
	SET NOCOUNT ON
	SELECT COUNT(*) FROM dbo.GarlaZa_Users
	WHERE UserName = @UserName AND IsApproved = 1
		AND PasswordHash = HASHBYTES('SHA2_256', CAST(PasswordSalt AS nvarchar(36)) + @Password)
END
GO
CREATE PROCEDURE dbo.GarlaZa_Roles_CreateRole
	@RoleName nvarchar(256)
AS
BEGIN
	SET NOCOUNT ON
	IF NOT EXISTS (SELECT * FROM dbo.GarlaZa_Roles WHERE RoleName = @RoleName)
		INSERT INTO dbo.GarlaZa_Roles (RoleName) VALUES (@RoleName)
END
GO
CREATE PROCEDURE dbo.GarlaZa_UsersInRoles_AddUserToRole
	@UserName nvarchar(256),
	@RoleName nvarchar(256)
AS
BEGIN
	SET NOCOUNT ON
	INSERT INTO dbo.GarlaZa_UsersInRoles (UserId, RoleId)
	SELECT u.UserId, r.RoleId FROM dbo.GarlaZa_Users u, dbo.GarlaZa_Roles r
	WHERE u.UserName = @UserName AND r.RoleName = @RoleName
END
GO
CREATE PROCEDURE dbo.GarlaZa_UsersInRoles_GetRolesForUser
	@UserName nvarchar(256)
AS
BEGIN
	SET NOCOUNT ON
	SELECT r.RoleName FROM dbo.GarlaZa_Roles r
	INNER JOIN dbo.GarlaZa_UsersInRoles ur ON ur.RoleId = r.RoleId
	INNER JOIN dbo.GarlaZa_Users u ON u.UserId = ur.UserId
	WHERE u.UserName = @UserName
END
GO
EXEC dbo.GarlaZa_Roles_CreateRole N'Administrators'
EXEC dbo.GarlaZa_Roles_CreateRole N'Everyone'
EXEC dbo.GarlaZa_Membership_CreateUser N'$adminuser$', N'$adminpassword$'
EXEC dbo.GarlaZa_UsersInRoles_AddUserToRole N'$adminuser$', N'Administrators'
GO
