/*
 * Prepares a full-restore handoff that does no work until Launch. Prepare only stores the launcher
 * and request in a Prepared object. Launch forwards the request to the launcher once; after Launch
 * succeeds or Abort is called, further Launch calls throw. MarkParentReady and Dispose do nothing.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace UsbReadOnlyGuard;

internal sealed class DeferredRestoreHandoffPreparation : IRestoreHandoffPreparation
{
    private readonly IRestoreHandoffLauncher launcher;

    internal DeferredRestoreHandoffPreparation(IRestoreHandoffLauncher launcher)
    {
        if (launcher == null)
        {
            throw new ArgumentNullException("launcher");
        }
        this.launcher = launcher;
    }

    public IPreparedFullRestoreHandoff Prepare(FullRestoreHandoffRequest request)
    {
        if (request == null)
        {
            throw new ArgumentNullException("request");
        }
        return new Prepared(this.launcher, request);
    }

    private sealed class Prepared : IPreparedFullRestoreHandoff, IDisposable
    {
        private readonly IRestoreHandoffLauncher launcher;
        private readonly FullRestoreHandoffRequest request;
        private bool finished;

        internal Prepared(IRestoreHandoffLauncher launcher, FullRestoreHandoffRequest request)
        {
            this.launcher = launcher;
            this.request = request;
        }

        /// <summary>
        /// finished is set only after the launcher returns, so a throwing launcher leaves the
        /// handoff active and Launch can be called again.
        /// </summary>
        public void Launch()
        {
            if (this.finished)
            {
                throw new InvalidOperationException("The prepared handoff is no longer active.");
            }
            this.launcher.Launch(this.request);
            this.finished = true;
        }

        public void Abort()
        {
            this.finished = true;
        }

        public void MarkParentReady()
        {
        }

        public void Dispose()
        {
        }
    }
}
