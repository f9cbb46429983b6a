/*
 * Declares a P/Invoke binding to the Unicode Win32 MessageBoxW function, along with a private
 * integer field.
 */
using System;
using System.Runtime.InteropServices;

internal static class NativeMessages
{
    private static int _shown;

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint hWnd, string text, string caption, uint type);
}
