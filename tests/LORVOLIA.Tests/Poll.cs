namespace LORVOLIA.Tests;

/// <summary>Waits for a condition that something else makes true; fails the test when it stays false.</summary>
internal static class Poll
{
    public static Task Until(Func<bool> condition, string what, TimeSpan within) =>
        Until(() => Task.FromResult(condition()), what, within);

    public static async Task Until(Func<Task<bool>> condition, string what, TimeSpan within)
    {
        var deadline = DateTime.UtcNow + within;
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
            await Task.Delay(20);
        }
    }
}
