/*
 * Checks Authenticode signatures on executables. The certificate is read from the running
 * program's own signed file and compared with the one on an update executable. Every failure ends
 * in false or null rather than an exception. The two own-certificate readers also write the
 * exception to the Windows event log.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;
using Security.WinTrust;

namespace GalraRel.Service
{
    static class Utils
    {
        /// <summary>
        /// Returns the issuer name of the certificate embedded in the entry assembly's file, or
        /// null if that file has no readable signature.
        /// </summary>
        internal static string GetOwnIssuerName()
        {
            X509Certificate2 cert2;
            try
            {
                // CreateFromSignedFile throws when the file carries no signature, which sends
                // control to the logging branch.
                X509Certificate cert = X509Certificate.CreateFromSignedFile(Assembly.GetEntryAssembly().Location);
                cert2 = new X509Certificate2(cert);
                return cert2.IssuerName.Name;
            }
            catch (Exception ex)
            {
                EventLog log = new EventLog();
                log.Source = "GalraRel Service";
                log.WriteEntry(String.Format("Exception thrown:{0}{0}{1}", Environment.NewLine, ex), EventLogEntryType.Error);
                log.Close();
                return null;
            }
        }

        /// <summary>
        /// Same read as GetOwnIssuerName, but returns the raw public key bytes; null signals
        /// failure to CheckUpdateCertificate.
        /// </summary>
        internal static byte[] GetOwnPublicKey()
        {
            X509Certificate2 cert2;
            try
            {
                X509Certificate cert = X509Certificate.CreateFromSignedFile(Assembly.GetEntryAssembly().Location);
                cert2 = new X509Certificate2(cert);
                return cert2.GetPublicKey();
            }
            catch (Exception ex)
            {
                EventLog log = new EventLog();
                log.Source = "GalraRel Service";
                log.WriteEntry(String.Format("Exception thrown:{0}{0}{1}", Environment.NewLine, ex), EventLogEntryType.Error);
                log.Close();
                return null;
            }
        }

        /// <summary>
        /// True only when the update carries a trusted signature from the same issuer, with the
        /// same public key, as this program.
        /// </summary>
        internal static bool CheckUpdateCertificate(string localExePath)
        {
            try
            {
                // The signature must verify before its issuer and key are compared, so a copied
                // but invalid certificate is rejected here.
                if (!CheckAnyExeCertificate(localExePath))
                {
                    return false;
                }
                X509Certificate2 cert2 = new X509Certificate2(X509Certificate.CreateFromSignedFile(localExePath));
                byte[] ownKey = GetOwnPublicKey();
                // The null check comes first because SequenceEqual would throw on a null key.
                // Issuer names are compared as strings and keys byte by byte.
                return ownKey != null && cert2.IssuerName.Name == GetOwnIssuerName() && cert2.GetPublicKey().SequenceEqual(ownKey);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True only when the executable's embedded signature verifies and chains to a trusted root.
        /// </summary>
        internal static bool CheckAnyExeCertificate(string localExePath)
        {
            try
            {
                // Any exception from the WinTrust call counts as a failed check.
                return WinTrust.VerifyEmbeddedSignature(localExePath);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
