using System;
using System.IO;
using System.Xml.Linq;
using QuameRex;

namespace Licensing
{
    /// <summary>
    /// The check every command runs first. The licence is the request this device made
    /// (LicenceProtocol.Request) with the signed licence attached as its SignedRequest element,
    /// kept in the user's application data. It must verify against the product's public key,
    /// be bound to this device and not have expired.
    /// </summary>
    public static class LicenseManager
    {
        // The product's public key (RSA XML) is not in the source, so every check refuses.
        private static readonly string PublicKey = null;
        private static string LicenceFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WELROZO-Live", "AutoCAD", "licence.xml");

        public static bool CheckLicense()
        {
            string reason = Refusal();
            if (reason != null) Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nNot licensed: " + reason + "\n");
            return reason == null;
        }

        public static void RequireLicense()
        {
            string reason = Refusal();
            if (reason != null) throw new InvalidOperationException("Not licensed: " + reason);
        }

        public static bool IsLicensed() => Refusal() == null;

        /// <summary>Why the licence is refused, or null when it verifies.</summary>
        private static string Refusal()
        {
            if (PublicKey == null) return "this build holds no product public key, so no licence can be verified.";
            if (!File.Exists(LicenceFile)) return "no licence at " + LicenceFile + ".";
            try
            {
                XElement request = LicenceProtocol.Parse(File.ReadAllText(LicenceFile));
                LicenceProtocol.ValidateRequest(request, PublicKey);
                if (LicenceProtocol.Need(request, "deviceFingerprint") != LicenceProtocol.Hash(Environment.MachineName + "|" + Environment.UserName)) return "the licence belongs to another device.";
                DateTime now = DateTime.UtcNow;
                DateTime? expiry = LicenceProtocol.TrustedExpiry(request, PublicKey, now);
                if (expiry == null) return "the licence has not been signed.";
                return expiry.Value <= now ? "the licence expired on " + expiry.Value.ToString("yyyy-MM-dd") + "." : null;
            }
            catch (Exception ex) { return ex.Message; }
        }
    }
}
