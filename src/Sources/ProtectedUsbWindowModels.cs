using System;

namespace UsbReadOnlyGuard
{
    internal sealed class LicenseCopyrightModel
    {
        internal LicenseCopyrightModel(string copyrightLine, string authorizationLine)
        {
            CopyrightLine = copyrightLine;
            AuthorizationLine = authorizationLine;
        }

        internal string CopyrightLine { get; private set; }
        internal string AuthorizationLine { get; private set; }
    }

    internal sealed class MaintenanceTextModel
    {
        internal MaintenanceTextModel(string message)
        {
            Message = message;
        }

        internal string Message { get; private set; }
    }

    internal static class LicenseTextPresenter
    {
        private const string CopyrightLine = "garrelin-基因格授权";
        private const string BaseAuthorizationLine = "授权日期到2026年12月31日";
        private const string RenewedAuthorizationLine = "授权已延续到2027年12月31日";
        private const string UnlimitedAuthorizationLine = "无限制使用";
        private const string MaintenanceMessage = "系统需要维护，请联系服务商";

        /// <summary>
        /// A null snapshot throws instead of quietly falling back to the base line.
        /// </summary>
        internal static LicenseCopyrightModel Copyright(LicenseSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            string authorization = snapshot.Grant == LicenseGrant.Renewed ? RenewedAuthorizationLine : (snapshot.Grant == LicenseGrant.Unlimited ? UnlimitedAuthorizationLine : BaseAuthorizationLine);
            return new LicenseCopyrightModel(CopyrightLine, authorization);
        }

        internal static MaintenanceTextModel Maintenance()
        {
            return new MaintenanceTextModel(MaintenanceMessage);
        }
    }
}
