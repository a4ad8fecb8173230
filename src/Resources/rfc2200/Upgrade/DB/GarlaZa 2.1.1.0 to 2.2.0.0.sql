-- Membership and role store, upgrade from version 2.1.1.0 to 2.2.0.0.
ALTER TABLE dbo.GarlaZa_Users ADD LastActivityDate datetime NULL
GO
IF OBJECT_ID('dbo.GarlaZa_UsersInRoles_GetRolesForUser', 'P') IS NOT NULL
	DROP PROCEDURE dbo.GarlaZa_UsersInRoles_GetRolesForUser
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
