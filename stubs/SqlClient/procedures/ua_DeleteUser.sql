-- Stand-in for the PACS's stored procedure ua_DeleteUser(@UserID): deletes the user with its
-- group memberships, hosts and description.
delete from UserDept where UserID = @UserID;
delete from UserHosts where UserID = @UserID;
delete from UserDescription where UserID = @UserID;
delete from UserEntries where UserID = @UserID;
