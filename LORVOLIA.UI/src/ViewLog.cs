/*
 * Gives the static partial ViewLog class a private NLog logger named after it.
 */
using NLog;

public static partial class ViewLog
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
}
