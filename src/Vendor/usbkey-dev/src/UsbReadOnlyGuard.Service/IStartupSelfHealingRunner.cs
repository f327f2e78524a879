/*
 * Runs a startup step, publishing progress through the given callback, and returns its result.
 */
using System;

namespace UsbReadOnlyGuard
{
    internal interface IStartupSelfHealingRunner
    {
        StartupResult Run(Action<StartupProgress> publishProgress);
    }
}
