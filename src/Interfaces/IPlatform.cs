/*
 * Reports the current operating system platform.
 */
namespace Microsoft.Office.Lasso.Interfaces
{
    using System.Runtime.InteropServices;

    public interface IPlatform
    {
        OSPlatform GetOSPlatform();
    }
}
