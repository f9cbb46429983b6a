using System.Runtime.InteropServices;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Core.Hub;
using LORVOLIA.Core.Radio;

namespace LORVOLIA.Tests;

/// <summary>
/// SerialAdapter opens only ports that SerialPort.GetPortNames() lists (entries of /sys/class/tty
/// with device/tty), which a pty is not. <see cref="Run{T}"/> starts <c>open</c> on a thread in a
/// private mount namespace where /sys/class/tty lists only "tty" and /dev/tty is the pty slave; both
/// mounts are undone once <c>open</c> returns (the port must be opened before its first await).
/// Needs root (CAP_SYS_ADMIN), as `unshare -m` does.
/// </summary>
internal static class PtyPortAlias
{
    public static Task<T> Run<T>(string slavePath, Func<string, Task<T>> open)
    {
        const int CloneNewNs = 0x20000, MsBind = 0x1000, MsRec = 0x4000, MsPrivate = 0x40000, MntDetach = 2;
        static void Check(int rc, string step) =>
            Assert.True(rc == 0, $"{step} failed (errno {Marshal.GetLastPInvokeError()}); this test needs root");

        Task<T>? started = null;
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                Check(unshare(CloneNewNs), "unshare(CLONE_NEWNS)");
                Check(mount(null, "/", null, MsRec | MsPrivate, 0), "mount --make-rprivate /");
                Check(mount("tmpfs", "/sys/class/tty", "tmpfs", 0, 0), "tmpfs on /sys/class/tty");
                Directory.CreateDirectory("/sys/class/tty/tty/device/tty");
                Check(mount(slavePath, "/dev/tty", null, MsBind, 0), "bind the pty on /dev/tty");
                try
                {
                    started = open("/dev/tty");
                }
                finally
                {
                    umount2("/dev/tty", MntDetach);
                    umount2("/sys/class/tty", MntDetach);
                }
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        thread.Start();
        thread.Join();
        return failure is null ? started! : Task.FromException<T>(failure);
    }

    [DllImport("libc", SetLastError = true)] private static extern int unshare(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int mount(string? source, string target, string? type, ulong flags, nint data);
    [DllImport("libc", SetLastError = true)] private static extern int umount2(string target, int flags);
}

/// <summary>The program's radio factory, each radio opened on <see cref="PtyPortAlias"/>'s thread with its stand-in's pty.</summary>
internal sealed class PtyRadioFactory(IRadioHandlerFactory inner, Func<RadioConfiguration, string> slavePathFor) : IRadioHandlerFactory
{
    public PtyRadioFactory(IRadioHandlerFactory inner, string slavePath) : this(inner, _ => slavePath) { }

    public Task<IRadioHandler> CreateAsync(RadioConfiguration radio, CancellationToken ct) =>
        PtyPortAlias.Run(slavePathFor(radio), _ => inner.CreateAsync(radio, ct));
}
