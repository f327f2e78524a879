/*
 * Classifies an exception as one of a fixed set of critical runtime failures through a single
 * predicate.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.IO.Pipes;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace UsbReadOnlyGuard {
    internal static class StartupExceptionPolicy {
        /// <summary>
        /// Because `is` also matches derived types, subclasses of the listed types count as
        /// critical too. Any other exception, and null, yields false.
        /// </summary>
        internal static bool IsCriticalException(Exception exception) {
            return exception is OutOfMemoryException ||
                exception is StackOverflowException ||
                exception is ThreadAbortException ||
                exception is System.AccessViolationException ||
                exception is AppDomainUnloadedException ||
                exception is BadImageFormatException ||
                exception is CannotUnloadAppDomainException ||
                exception is System.Runtime.InteropServices.SEHException;
        }
    }
}
