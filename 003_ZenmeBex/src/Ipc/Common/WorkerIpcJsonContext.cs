using System.Text.Json.Serialization;
using ZenmeBex.Ipc.Models;
using ZenmeBex.Model.Impl;
using ZenmeBex.Model.Persistent;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Sdk.Models;

namespace ZenmeBex.Ipc.Common;

[JsonSerializable(typeof(ServiceConfig))]
[JsonSerializable(typeof(Driver))]
[JsonSerializable(typeof(PrinterDriverUploadResponse))]
[JsonSerializable(typeof(PrintInstallRequest))]
[JsonSerializable(typeof(PrinterElevatedInstallResponse))]
[JsonSerializable(typeof(InstalledPrinter))]
[JsonSerializable(typeof(PrinterUninstallResult))]
[JsonSerializable(typeof(PrinterSyncRequest))]
[JsonSerializable(typeof(PrinterSyncAck))]
[JsonSerializable(typeof(ServiceDocumentAnalyzerRequest))]
[JsonSerializable(typeof(ServiceDocumentAnalyzerResponse))]
[JsonSerializable(typeof(TerminalServerJobInfo))]
public sealed partial class WorkerIpcJsonContext : JsonSerializerContext
{
}
