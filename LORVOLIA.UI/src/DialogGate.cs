/*
 * Makes dialog display one at a time. Each caller waits on a shared one-slot semaphore and shows
 * its dialog. The slot is released when the dialog returns, even if showing it throws.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;

internal static class DialogGate
{
    // only one ContentDialog may be open at a time
    private static readonly SemaphoreSlim _dialogLock = new(1, 1);

    public static async Task<ContentDialogResult> ShowAsync(ContentDialog dialog)
    {
        // Later callers queue here until the open dialog closes.
        await _dialogLock.WaitAsync();
        try
        {
            return await dialog.ShowAsync();
        }
        finally
        {
            _dialogLock.Release();
        }
    }
}
