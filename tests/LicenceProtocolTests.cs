/*
 * Tests LicenceProtocol's request validation and signed-licence verification with an RSA key pair
 * made once for the class. Payload builds the LicenceRequest element. Sign serialises it, signs it
 * with SHA-256 and wraps the Base64 payload and signature in one element. Verify and TrustedExpiry
 * are then given the matching public key, the licence and device values and the fixed time Now.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using QuameRex;
using Xunit;

namespace Tests
{
    // Each test signs with a key pair it makes for itself; the plug-in's licence check never sees it.
    public class LicenceProtocolTests
    {
        /// <summary>
        /// PersistKeyInCsp false keeps the generated key out of the machine's key store.
        /// </summary>
        static readonly RSACryptoServiceProvider Rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
        static readonly string PublicKey = Rsa.ToXmlString(false);
        /// <summary>
        /// Device goes through the same Hash as the refused device below, so only the input text
        /// differs between them.
        /// </summary>
        static readonly string Licence = Guid.NewGuid().ToString(), Device = LicenceProtocol.Hash("machine|user");
        static readonly DateTime Now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// By default the payload is valid: it is bound to Licence and Device, issued a day before
        /// Now and expiring a year after it.
        /// </summary>
        static XElement Payload(string device = null, string issued = null) => new XElement("LicenceRequest",
            new XAttribute("product", LicenceProtocol.Product), new XAttribute("protocolVersion", "1"), new XAttribute("licenceId", Licence),
            new XAttribute("deviceFingerprint", device ?? Device), new XAttribute("requestId", Guid.NewGuid().ToString()), new XAttribute("customerId", "C1"),
            new XAttribute("issuedAtUtc", issued ?? Now.AddDays(-1).ToString("o")), new XAttribute("expiresAtUtc", Now.AddYears(1).ToString("o")));

        static string Sign(XElement payload, RSACryptoServiceProvider rsa = null)
        {
            // The signature covers the same UTF-8 bytes that are Base64-encoded as the payload, so
            // the verifier checks exactly the bytes it decodes.
            byte[] data = Encoding.UTF8.GetBytes(payload.ToString());
            byte[] sig = (rsa ?? Rsa).SignData(data, CryptoConfig.MapNameToOID("SHA256"));
            return new XElement("WELROZOAutocadLicence", new XElement("Payload", Convert.ToBase64String(data)), new XElement("Signature", Convert.ToBase64String(sig))).ToString();
        }

        [Fact]
        public void SignedLicenceVerifiesAndItsExpiryIsTrusted()
        {
            XElement request = LicenceProtocol.Request(Licence, "C1", Device, PublicKey, null);
            LicenceProtocol.ValidateRequest(request, PublicKey);
            // An unsigned request gives no trusted expiry. Adding a SignedRequest child with a
            // valid signature makes TrustedExpiry return the payload's expiry.
            Assert.Null(LicenceProtocol.TrustedExpiry(request, PublicKey, Now));
            request.Add(new XElement("SignedRequest", Sign(Payload())));
            Assert.Equal(Now.AddYears(1), LicenceProtocol.TrustedExpiry(request, PublicKey, Now));
        }

        [Fact]
        public void RequestFieldsAreChecked()
        {
            // Each call breaks one field: a public key with a trailing space, a blank customer id,
            // a device value of the same length ending in G, and a licence id that is not a GUID.
            // Only the bad GUID fails with FormatException.
            Assert.Throws<ArgumentException>(() => LicenceProtocol.ValidateRequest(LicenceProtocol.Request(Licence, "C1", Device, PublicKey, null), PublicKey + " "));
            Assert.Throws<ArgumentException>(() => LicenceProtocol.ValidateRequest(LicenceProtocol.Request(Licence, " ", Device, PublicKey, null), PublicKey));
            Assert.Throws<ArgumentException>(() => LicenceProtocol.ValidateRequest(LicenceProtocol.Request(Licence, "C1", Device.Substring(1) + "G", PublicKey, null), PublicKey));
            Assert.Throws<FormatException>(() => LicenceProtocol.ValidateRequest(LicenceProtocol.Request("not-a-guid", "C1", Device, PublicKey, null), PublicKey));
        }

        [Fact]
        public void SignatureFromAnotherKeyIsRefused()
        {
            using (var other = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false })
                Assert.Equal("Invalid signature", Assert.Throws<ArgumentException>(() => LicenceProtocol.Verify(Sign(Payload(), other), PublicKey, Licence, Device, Now)).Message);
        }

        [Fact]
        public void LicenceForAnotherDeviceIsRefused()
        {
            string signed = Sign(Payload(LicenceProtocol.Hash("other|user")));
            Assert.Equal("Licence binding invalid", Assert.Throws<ArgumentException>(() => LicenceProtocol.Verify(signed, PublicKey, Licence, Device, Now)).Message);
        }

        [Fact]
        public void IssueTimeInTheFutureIsRefused()
        {
            // An issue time four minutes after Now is accepted and one six minutes after it is
            // refused, so the allowed clock skew lies between the two.
            Assert.NotNull(LicenceProtocol.Verify(Sign(Payload(issued: Now.AddMinutes(4).ToString("o"))), PublicKey, Licence, Device, Now));
            string signed = Sign(Payload(issued: Now.AddMinutes(6).ToString("o")));
            Assert.Equal("Licence time invalid", Assert.Throws<ArgumentException>(() => LicenceProtocol.Verify(signed, PublicKey, Licence, Device, Now)).Message);
        }

        [Fact]
        public void DateWithoutUtcIsRefused()
        {
            // The issue time has neither Z nor an offset, so it is refused even though it falls
            // before Now.
            string signed = Sign(Payload(issued: "2026-05-31T12:00:00.0000000"));
            Assert.Equal("Licence dates must use UTC", Assert.Throws<ArgumentException>(() => LicenceProtocol.Verify(signed, PublicKey, Licence, Device, Now)).Message);
        }
    }
}
