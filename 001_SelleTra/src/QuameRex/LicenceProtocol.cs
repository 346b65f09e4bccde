/*
 * Builds and checks the XML of a signed licence exchange. Request creates a request tied to a
 * licence id, customer, device fingerprint and the SHA-256 fingerprint of a public key, and
 * ValidateRequest rechecks such an element. Verify loads a signed licence document and checks the
 * RSA signature over its Payload bytes before parsing them. It then confirms that the payload
 * names the same product, version, licence and device. TrustedExpiry links the two by verifying a
 * request's SignedRequest child and returning its expiry, and failures surface as exceptions
 * rather than false results.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace QuameRex
{
    public static class LicenceProtocol
    {
        public const string Product = "WELROZO2027";
        /// <summary>
        /// Input over 65536 characters is refused before parsing, and with DTD processing
        /// prohibited the reader throws on any document that declares a DTD instead of loading it.
        /// </summary>
        public static XElement Parse(string xml)
        {
            if (xml == null || xml.Length > 65536) throw new ArgumentException("Licence XML is missing or too large");
            using (StringReader reader = new StringReader(xml))
            using (XmlReader secure = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) return XElement.Load(secure);
        }
        public static string Need(XElement x, string name) { string value = (string)x.Attribute(name); if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Missing " + name); return value; }
        /// <summary>
        /// Accepts only the round-trip "o" format and only UTC kind: a string ending in Z passes,
        /// while one ending in an offset such as +00:00 parses as local kind and is rejected.
        /// </summary>
        public static DateTime Date(string s) { DateTime value = DateTime.ParseExact(s, "o", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind); if (value.Kind != DateTimeKind.Utc) throw new ArgumentException("Licence dates must use UTC"); return value; }
        /// <summary>
        /// Yields 64 uppercase hex characters, the same length and alphabet that ValidateRequest
        /// demands of a device fingerprint.
        /// </summary>
        public static string Hash(string s) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", string.Empty); }
        public static XElement Request(string licence, string customer, string device, string key, DateTime? expiry)
        { return new XElement("WELROZOAutocadLicenceRequest", new XAttribute("product", Product), new XAttribute("protocolVersion", "1"), new XAttribute("licenceId", licence), new XAttribute("customerId", customer), new XAttribute("deviceFingerprint", device), new XAttribute("publicKeyFingerprint", Hash(key)), new XAttribute("requestedExpiryUtc", expiry.HasValue ? expiry.Value.ToString("o") : string.Empty)); }
        public static void ValidateRequest(XElement x, string publicKey)
        {
            if (x.Name != "WELROZOAutocadLicenceRequest" || Need(x, "product") != Product || Need(x, "protocolVersion") != "1" || Need(x, "publicKeyFingerprint") != Hash(publicKey)) throw new ArgumentException("Licence request is invalid");
            // Guid.Parse is called only for its exception, so a malformed licence id throws
            // FormatException rather than ArgumentException.
            Guid.Parse(Need(x, "licenceId")); Need(x, "customerId"); string device = Need(x, "deviceFingerprint"); if (device.Length != 64 || Regex.IsMatch(device, "[^0-9A-Fa-f]")) throw new ArgumentException("Device fingerprint is invalid");
        }
        public static DateTime? TrustedExpiry(XElement request, string publicKey, DateTime now)
        {
            // A request with no SignedRequest child, or with empty text, has no trusted expiry and
            // gets null instead of an error.
            string signed = (string)request.Element("SignedRequest"); if (string.IsNullOrEmpty(signed)) return null;
            XElement req = Verify(signed, publicKey, Need(request, "licenceId"), Need(request, "deviceFingerprint"), now);
            if (Need(req, "customerId") != Need(request, "customerId")) throw new ArgumentException("Customer binding mismatch");
            return Date(Need(req, "expiresAtUtc"));
        }
        public static XElement Verify(string xml, string publicKey, string licence, string device, DateTime now)
        {
            XElement root = Parse(xml); if (root.Name != "WELROZOAutocadLicence") throw new ArgumentException("Root must be WELROZOAutocadLicence");
            // A missing Payload or Signature becomes an empty array, which then fails signature
            // verification rather than throwing here.
            byte[] payload = Convert.FromBase64String((string)root.Element("Payload") ?? string.Empty), sig = Convert.FromBase64String((string)root.Element("Signature") ?? string.Empty); XElement req;
            // The payload is parsed only after VerifyData succeeds, so unverified bytes are never
            // loaded as XML, and PersistKeyInCsp false keeps the imported key out of a stored key
            // container.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey); if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new ArgumentException("Invalid signature"); req = Parse(Encoding.UTF8.GetString(payload)); }
            if (req.Name != "LicenceRequest" || Need(req, "product") != Product || Need(req, "protocolVersion") != "1" || Need(req, "licenceId") != licence || Need(req, "deviceFingerprint") != device) throw new ArgumentException("Licence binding invalid");
            // The issue time may lie up to five minutes after now: with now at 12:00, issued 12:04
            // passes and 12:06 throws, and expiry must be strictly later than issue.
            Guid.Parse(Need(req, "requestId")); Need(req, "customerId"); DateTime issued = Date(Need(req, "issuedAtUtc")); if (Date(Need(req, "expiresAtUtc")) <= issued || issued > now.AddMinutes(5)) throw new ArgumentException("Licence time invalid");
            return req;
        }
    }
}
