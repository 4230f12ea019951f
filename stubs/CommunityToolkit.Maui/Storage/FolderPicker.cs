// Stand-in for CommunityToolkit.Maui.Storage's folder picker. The folder dialog belongs to the host: the
// picker asks the application's first window (handler command "PickFolder", argument the
// TaskCompletionSource<string?> to answer) and the window answers with a folder, or null when the person
// cancels.
using CommunityToolkit.Maui.Core.Primitives;
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Storage;

public interface IFolderPicker
{
    Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default);
}

public static class FolderPicker
{
    private static readonly Lazy<IFolderPicker> DefaultPicker = new(() => new FolderPickerImplementation());

    public static IFolderPicker Default => DefaultPicker.Value;
}

/// <summary>A picked folder, or the exception that says why there is none.</summary>
public record FolderPickerResult(Folder? Folder, Exception? Exception)
{
    public bool IsSuccessful => Exception is null;
}

internal sealed class FolderPickerImplementation : IFolderPicker
{
    internal const string PickFolderCommand = "PickFolder";

    public async Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var window = Application.Current?.Windows.FirstOrDefault(w => w.Handler is not null)
                ?? throw new InvalidOperationException("The application has no window to own the folder dialog.");
            var answer = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var registration = cancellationToken.Register(() => answer.TrySetCanceled(cancellationToken));
            window.Handler!.Invoke(PickFolderCommand, answer);
            var path = await answer.Task.ConfigureAwait(false)
                ?? throw new OperationCanceledException("The folder dialog was cancelled.");
            return new FolderPickerResult(new Folder(path), null);
        }
        catch (Exception e)
        {
            return new FolderPickerResult(null, e);
        }
    }
}
