using ZenmeBex.Ipc.Server;

namespace ZenmeBex.CloudClient.WorkerService.Ipc;

/// <summary>Lets a connected user read and remove a file that the worker hands to them.</summary>
internal interface IFileAccessRightsHelper
{
    void PrepareFileForHandoff(string filePath, ConnectedUserInfo userInfo);
}
