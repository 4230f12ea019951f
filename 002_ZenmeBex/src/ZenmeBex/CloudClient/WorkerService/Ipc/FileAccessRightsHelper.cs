/*
 * Adds an allow rule for one user's SID to a file's access control list, letting that user read,
 * write, append to and delete the file and read its permissions. Any failure while reading,
 * building or writing the rule is rethrown as FileAccessRightsException naming the user.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using ZenmeBex.Ipc.Server;

namespace ZenmeBex.CloudClient.WorkerService.Ipc;

/// <summary>
/// Grants a connected user access to a single file before that file is
/// handed to the user's session.
/// </summary>
internal sealed class FileAccessRightsHelper : IFileAccessRightsHelper
{
    public void PrepareFileForHandoff(string filePath, ConnectedUserInfo userInfo)
    {
        try
        {
            // Every exception type is caught, so callers only need to handle
            // FileAccessRightsException.
            PrepareFileForHandoffCore(filePath, ref userInfo);
        }
        catch (Exception e)
        {
            throw new FileAccessRightsException(
                $"Failed to grant file access to '{userInfo.Username}'", e);
        }
    }

    private void PrepareFileForHandoffCore(string filePath, ref readonly ConnectedUserInfo userInfo)
    {
        var fileInfo = new FileInfo(filePath);
        var control = fileInfo.GetAccessControl();
        var sid = new SecurityIdentifier(userInfo.Identifier);

        // For files, ListDirectory and CreateFiles have the same flag values as ReadData and
        // WriteData, so this grants reading and writing data; ChangePermissions and TakeOwnership
        // are not included.
        var rule = new FileSystemAccessRule(
            sid,
            FileSystemRights.ListDirectory
            | FileSystemRights.CreateFiles
            | FileSystemRights.AppendData
            | FileSystemRights.ReadExtendedAttributes
            | FileSystemRights.WriteExtendedAttributes
            | FileSystemRights.ReadAttributes
            | FileSystemRights.WriteAttributes
            | FileSystemRights.Delete
            | FileSystemRights.ReadPermissions,
            AccessControlType.Allow);

        // SetAccessRule replaces any existing allow rules for this SID instead of adding a second
        // rule beside them.
        control.SetAccessRule(rule);

        // Nothing changes on disk until the modified security descriptor is written back here.
        fileInfo.SetAccessControl(control);
    }
}

public sealed class FileAccessRightsException : Exception
{
    public FileAccessRightsException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
