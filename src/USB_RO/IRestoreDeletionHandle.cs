using System;

namespace UsbReadOnlyGuard
{
    /// <summary>One pinned, no-follow handle of the handle-bound deletion kernel; disposing closes it.</summary>
    internal interface IRestoreDeletionHandle : IDisposable
    {
    }
}
