IF NOT EXISTS (SELECT * FROM sys.database_principals WHERE name = N'BUILTIN\Users')
    CREATE USER [BUILTIN\Users] FOR LOGIN [BUILTIN\Users]
EXEC sp_addrolemember N'db_datareader', N'BUILTIN\Users'
EXEC sp_addrolemember N'db_datawriter', N'BUILTIN\Users'
