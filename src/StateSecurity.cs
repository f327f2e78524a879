/*
 * Builds and checks the exact access-control lists for state directories, state files and the
 * state mutex. Each Create method returns a protected ACL owned by Administrators with exactly two
 * FullControl allow rules, one for Administrators and one for SYSTEM. The matching Validate method
 * throws SecurityException unless an ACL has that shape: protection on, owner Administrators or
 * SYSTEM, and exactly those two explicit rules. The three pairs differ only in rule type and in
 * the inheritance flags they set or check.
 */
using System;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;

namespace UsbReadOnlyGuard
{
    internal static class SecureStateDirectory
    {
        /// <summary>
        /// Returns a new DirectorySecurity to apply to a state directory; it does not touch the
        /// file system itself.
        /// </summary>
        internal static DirectorySecurity CreateRequiredSecurity()
        {
            SecurityIdentifier administrators = AdministratorsIdentifier();
            SecurityIdentifier system = SystemIdentifier();
            DirectorySecurity security = new DirectorySecurity();
            // Protects the ACL from inheritance and discards inherited rules, so only the two
            // rules added below apply.
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(administrators);
            // Both rules inherit to subfolders and files, so content created later under the
            // directory receives the same two grants.
            InheritanceFlags inheritance = InheritanceFlags.ContainerInherit |
                InheritanceFlags.ObjectInherit;
            security.AddAccessRule(new FileSystemAccessRule(
                system,
                FileSystemRights.FullControl,
                inheritance,
                PropagationFlags.None,
                AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(
                administrators,
                FileSystemRights.FullControl,
                inheritance,
                PropagationFlags.None,
                AccessControlType.Allow));
            return security;
        }

        /// <summary>
        /// Validation requires exactly the shape CreateRequiredSecurity produces, except that
        /// SYSTEM is also accepted as owner.
        /// </summary>
        internal static void ValidateRequiredSecurity(DirectorySecurity security)
        {
            if (security == null)
            {
                throw new ArgumentNullException("security");
            }
            // An unprotected ACL could take on rules from the parent folder, so it is rejected
            // before any rule is examined.
            if (!security.AreAccessRulesProtected)
            {
                throw new SecurityException(
                    "State directory access rules must be protected.");
            }
            // GetOwner is asked for a SecurityIdentifier; the as-cast gives null for anything
            // else, and IsTrustedOwner rejects null.
            if (!IsTrustedOwner(security.GetOwner(typeof(SecurityIdentifier))
                as SecurityIdentifier))
            {
                throw new SecurityException("State directory owner is not trusted.");
            }
            // Both explicit and inherited rules are fetched, so an inherited rule counts toward
            // the total and is then rejected by the IsInherited check.
            AuthorizationRuleCollection rules =
                security.GetAccessRules(true, true, typeof(SecurityIdentifier));
            // Exactly two rules are allowed. A pair such as Administrators twice passes this count
            // but fails the presence check at the end, because SYSTEM is missing.
            if (rules.Count != 2)
            {
                throw new SecurityException(
                    "State directory access rules are invalid.");
            }
            bool hasAdministrators = false;
            bool hasSystem = false;
            SecurityIdentifier administrators = AdministratorsIdentifier();
            SecurityIdentifier system = SystemIdentifier();
            foreach (FileSystemAccessRule rule in rules)
            {
                SecurityIdentifier sid = rule.IdentityReference as SecurityIdentifier;
                // Each rule must match the created rule field for field; a deny rule, a narrower
                // right or different inheritance or propagation flags all fail here.
                if (rule.IsInherited || rule.AccessControlType != AccessControlType.Allow ||
                    rule.FileSystemRights != FileSystemRights.FullControl ||
                    rule.InheritanceFlags != (InheritanceFlags.ContainerInherit |
                        InheritanceFlags.ObjectInherit) ||
                    rule.PropagationFlags != PropagationFlags.None)
                {
                    throw new SecurityException(
                        "State directory access rules are invalid.");
                }
                // A rule for any identity other than the two SIDs is rejected, including one that
                // is not a SecurityIdentifier and so gives null.
                if (administrators.Equals(sid))
                {
                    hasAdministrators = true;
                }
                else if (system.Equals(sid))
                {
                    hasSystem = true;
                }
                else
                {
                    throw new SecurityException(
                        "State directory access rules are invalid.");
                }
            }
            // Both SIDs must be present, which together with the count check means one rule each.
            if (!hasAdministrators || !hasSystem)
            {
                throw new SecurityException(
                    "State directory access rules are invalid.");
            }
        }

        /// <summary>
        /// Accepts Administrators or SYSTEM; a null owner returns false.
        /// </summary>
        internal static bool IsTrustedOwner(SecurityIdentifier owner)
        {
            return owner != null && (owner.Equals(AdministratorsIdentifier()) ||
                owner.Equals(SystemIdentifier()));
        }

        /// <summary>
        /// Creates a new SID on each call; comparisons use SecurityIdentifier.Equals, which
        /// compares SID values rather than instances.
        /// </summary>
        private static SecurityIdentifier AdministratorsIdentifier()
        {
            return new SecurityIdentifier(
                WellKnownSidType.BuiltinAdministratorsSid,
                null);
        }

        private static SecurityIdentifier SystemIdentifier()
        {
            return new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        }
    }

    internal static class SecureStateFile
    {
        /// <summary>
        /// File rules carry no inheritance flags, since a file has no children.
        /// </summary>
        internal static FileSecurity CreateRequiredSecurity()
        {
            SecurityIdentifier administrators = new SecurityIdentifier(
                WellKnownSidType.BuiltinAdministratorsSid,
                null);
            SecurityIdentifier system = new SecurityIdentifier(
                WellKnownSidType.LocalSystemSid,
                null);
            FileSecurity security = new FileSecurity();
            // Protected, with inherited rules discarded, so a file keeps only these two grants
            // whatever its folder allows.
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(administrators);
            security.AddAccessRule(new FileSystemAccessRule(
                administrators,
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(
                system,
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            return security;
        }

        /// <summary>
        /// Follows the directory check, but every failure gives the same message, and rules must
        /// have InheritanceFlags.None.
        /// </summary>
        internal static void ValidateRequiredSecurity(FileSecurity security)
        {
            if (security == null || !security.AreAccessRulesProtected)
            {
                throw new SecurityException("State file security is invalid.");
            }
            SecurityIdentifier administrators = new SecurityIdentifier(
                WellKnownSidType.BuiltinAdministratorsSid,
                null);
            SecurityIdentifier system = new SecurityIdentifier(
                WellKnownSidType.LocalSystemSid,
                null);
            SecurityIdentifier owner = security.GetOwner(typeof(SecurityIdentifier))
                as SecurityIdentifier;
            // The owner may be Administrators or SYSTEM, although CreateRequiredSecurity sets
            // Administrators.
            if (owner == null || (!owner.Equals(administrators) &&
                !owner.Equals(system)))
            {
                throw new SecurityException("State file security is invalid.");
            }
            AuthorizationRuleCollection rules = security.GetAccessRules(
                true,
                true,
                typeof(SecurityIdentifier));
            // Exactly two rules, counting inherited ones, as for directories.
            if (rules.Count != 2)
            {
                throw new SecurityException("State file security is invalid.");
            }
            bool hasAdministrators = false;
            bool hasSystem = false;
            foreach (FileSystemAccessRule rule in rules)
            {
                SecurityIdentifier sid = rule.IdentityReference
                    as SecurityIdentifier;
                if (rule.IsInherited || rule.AccessControlType != AccessControlType.Allow ||
                    rule.FileSystemRights != FileSystemRights.FullControl ||
                    rule.InheritanceFlags != InheritanceFlags.None ||
                    rule.PropagationFlags != PropagationFlags.None)
                {
                    throw new SecurityException("State file security is invalid.");
                }
                // Any other identity, or one that is not a SID, falls to the else branch and
                // fails.
                if (administrators.Equals(sid))
                {
                    hasAdministrators = true;
                }
                else if (system.Equals(sid))
                {
                    hasSystem = true;
                }
                else
                {
                    throw new SecurityException("State file security is invalid.");
                }
            }
            // A two-rule list that names one SID twice fails here.
            if (!hasAdministrators || !hasSystem)
            {
                throw new SecurityException("State file security is invalid.");
            }
        }
    }

    internal static class SecureStateMutex
    {
        /// <summary>
        /// The mutex ACL follows the same two-rule scheme, with MutexRights.FullControl in place of
        /// file-system rights.
        /// </summary>
        internal static MutexSecurity CreateRequiredSecurity()
        {
            SecurityIdentifier administrators = new SecurityIdentifier(
                WellKnownSidType.BuiltinAdministratorsSid,
                null);
            SecurityIdentifier system = new SecurityIdentifier(
                WellKnownSidType.LocalSystemSid,
                null);
            MutexSecurity security = new MutexSecurity();
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(administrators);
            security.AddAccessRule(new MutexAccessRule(
                administrators,
                MutexRights.FullControl,
                AccessControlType.Allow));
            security.AddAccessRule(new MutexAccessRule(
                system,
                MutexRights.FullControl,
                AccessControlType.Allow));
            return security;
        }

        internal static void ValidateRequiredSecurity(MutexSecurity security)
        {
            if (security == null || !security.AreAccessRulesProtected)
            {
                throw new SecurityException("State mutex security is invalid.");
            }
            SecurityIdentifier administrators = new SecurityIdentifier(
                WellKnownSidType.BuiltinAdministratorsSid,
                null);
            SecurityIdentifier system = new SecurityIdentifier(
                WellKnownSidType.LocalSystemSid,
                null);
            // The owner check accepts the same two SIDs as for files and directories.
            SecurityIdentifier owner = security.GetOwner(typeof(SecurityIdentifier))
                as SecurityIdentifier;
            if (owner == null || (!owner.Equals(administrators) &&
                !owner.Equals(system)))
            {
                throw new SecurityException("State mutex security is invalid.");
            }
            AuthorizationRuleCollection rules = security.GetAccessRules(
                true,
                true,
                typeof(SecurityIdentifier));
            if (rules.Count != 2)
            {
                throw new SecurityException("State mutex security is invalid.");
            }
            bool hasAdministrators = false;
            bool hasSystem = false;
            foreach (MutexAccessRule rule in rules)
            {
                SecurityIdentifier sid = rule.IdentityReference
                    as SecurityIdentifier;
                // Mutex rules are checked only for origin, allow type and rights; inheritance and
                // propagation flags are not compared.
                if (rule.IsInherited || rule.AccessControlType != AccessControlType.Allow ||
                    rule.MutexRights != MutexRights.FullControl)
                {
                    throw new SecurityException("State mutex security is invalid.");
                }
                if (administrators.Equals(sid))
                {
                    hasAdministrators = true;
                }
                else if (system.Equals(sid))
                {
                    hasSystem = true;
                }
                else
                {
                    throw new SecurityException("State mutex security is invalid.");
                }
            }
            if (!hasAdministrators || !hasSystem)
            {
                throw new SecurityException("State mutex security is invalid.");
            }
        }
    }
}
