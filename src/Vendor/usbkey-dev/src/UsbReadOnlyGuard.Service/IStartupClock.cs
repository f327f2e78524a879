/*
 * Supplies the current UTC time through an interface rather than reading DateTime directly.
 */
using System;

namespace UsbReadOnlyGuard
{
    internal interface IStartupClock
    {
        DateTime UtcNow { get; }
    }
}
