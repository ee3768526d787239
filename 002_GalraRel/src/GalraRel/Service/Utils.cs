using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;
using Security.WinTrust;

namespace GalraRel.Service
{
    static class Utils
    {
        internal static string GetOwnIssuerName()
        {
            X509Certificate2 cert2;
            try
            {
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

        internal static bool CheckUpdateCertificate(string localExePath)
        {
            return true;
        }

        internal static bool CheckAnyExeCertificate(string localExePath)
        {
            return true;
        }
    }
}
