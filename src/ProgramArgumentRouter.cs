/*
 * Maps raw command-line arguments to a launch mode. Null input is rejected, no arguments starts
 * the GUI, and a lone exact "--service" starts the service. Anything else must satisfy one of the
 * two restore parsers.
 */
using System;

namespace UsbReadOnlyGuard {
    internal static class ProgramArgumentRouter {
        internal static ProgramLaunchMode Parse(string[] args) {
            if (args == null) {
                return ProgramLaunchMode.Rejected;
            }
            if (args.Length == 0) {
                return ProgramLaunchMode.Gui;
            }
            if (
                args.Length == 1
                && string.Equals(args[0], "--service", StringComparison.Ordinal)
            ) {
                return ProgramLaunchMode.Service;
            }
            RestoreHandoffArguments handoff;
            // Handoff is tried before recovery, so arguments both parsers accept become a handoff.
            // The parsed values themselves are discarded here.
            if (RestoreHandoffArguments.TryParse(args, out handoff)) {
                return ProgramLaunchMode.FullRestoreHandoff;
            }
            RestoreHandoffRecoveryArguments recovery;
            if (RestoreHandoffRecoveryArguments.TryParse(args, out recovery)) {
                return ProgramLaunchMode.FullRestoreRecovery;
            }
            return ProgramLaunchMode.Rejected;
        }
    }
}
