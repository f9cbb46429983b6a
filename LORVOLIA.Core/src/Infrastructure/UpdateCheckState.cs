/*
 * Holds the latest update-check outcome for concurrent readers, guarding both fields with one
 * lock.
 */
namespace LORVOLIA.Core.Infrastructure;

// Serializes update-check state stored on a singleton service.
public sealed class UpdateCheckState
{
    private readonly object gate = new();
    private bool updateAvailable;
    private string latestVersion;

    public bool UpdateAvailable
    {
        get
        {
            lock (gate)
            {
                return updateAvailable;
            }
        }
    }

    public string LatestVersion
    {
        get
        {
            lock (gate)
            {
                return latestVersion;
            }
        }
    }

    public void SetResult(bool updateAvailable, string latestVersion)
    {
        lock (gate)
        {
            this.updateAvailable = updateAvailable;
            // Both fields change together under the lock, and a blank or whitespace version is
            // stored as null, so readers only need to test for null.
            this.latestVersion = string.IsNullOrWhiteSpace(latestVersion) ? null : latestVersion;
        }
    }
}
