/*
 * Reports the running OS as Windows, OSX or Linux, checked in that order. Any other platform, such
 * as FreeBSD, gets a NotSupportedException.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Office.Lasso.Interfaces;

namespace Microsoft.Office.Lasso;

public class Platform: IPlatform {
    public OSPlatform GetOSPlatform() {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return OSPlatform.Windows;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return OSPlatform.OSX;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return OSPlatform.Linux;
        }

        throw new NotSupportedException("Platform not supported by RuntimeInformation.IsOSPlatform()");
    }
}
