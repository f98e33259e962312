/*
 * Reports whether the process is running on Windows or macOS.
 */
using System;

namespace SignatureDescription;

internal static class CurrentOs
{
    public static bool IsWindows => OperatingSystem.IsWindows();

    public static bool IsMac => OperatingSystem.IsMacOS();
}
