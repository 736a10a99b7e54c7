/*
 * Records the outcome of each named operation; failures default to blocking and not needing a
 * reboot.
 */
using System;

namespace DXApplication1.Services
{
    public interface IWriteLedger
    {
        void Succeeded(string op, string detail);

        void Failed(string op, string detail, bool needsReboot = false, bool blocking = true);

        void Failed(string op, Exception ex, bool needsReboot = false, bool blocking = true);
    }

}
