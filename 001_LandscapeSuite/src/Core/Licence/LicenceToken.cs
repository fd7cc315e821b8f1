/*
 * Turns a licence token into a LicencePayload only when its signature verifies against a fixed
 * P-256 public key. A token is two base64url parts joined by one dot: the encoded JSON payload and
 * a 64-byte signature over that payload text. Every failure gives null instead of an exception,
 * and Licence treats null as no usable licence.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using LandscapeSuite.Core;

namespace LandscapeSuite.Core.Licence
{
    public sealed class LicencePayload
    {
        public string Account;
        public string Email;
        public string Pc;
        public string Kind;
        public DateTime EndsAt;
        public DateTime OfflineUntil;
        public DateTime IssuedAt;
        public bool IsTrial { get { return Kind == "trial"; } }
    }

    public static class LicenceToken
    {
        /// <summary>
        /// These are the X and Y coordinates of the verifying public key, base64url encoded.
        /// </summary>
        const string X = "gzY7mDDpJsdSqPUWsvGS2CdaHRQ_AiElEHcWAAL9DK0";
        const string Y = "IlmseRXL-nW7jgfxtjcqs-idLEi3m4RTZG4QCSxwSfQ";

        public static LicencePayload Read(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            var parts = token.Trim().Split('.');
            if (parts.Length != 2) return null;

            try
            {
                var signature = B64Url(parts[1]);
                // 64 bytes is the fixed-length r and s form that ECDsa.VerifyData expects for a
                // P-256 signature.
                if (signature.Length != 64) return null;

                using (var key = ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = B64Url(X), Y = B64Url(Y) }
                }))
                    if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0]), signature, HashAlgorithmName.SHA256))
                        return null;

                var j = Json.Parse(Encoding.UTF8.GetString(B64Url(parts[0])));
                // Only version 1 payloads are accepted.
                if (j == null || j["v"] == null || j["v"].AsLong != 1) return null;

                // All three dates are required. A missing one makes DateTime.Parse(null) throw,
                // and the catch turns that into null.
                return new LicencePayload
                {
                    Account      = Str(j, "account"),
                    Email        = Str(j, "email"),
                    Pc           = Str(j, "pc"),
                    Kind         = Str(j, "kind"),
                    EndsAt       = Utc(Str(j, "endsAt")),
                    OfflineUntil = Utc(Str(j, "offlineUntil")),
                    IssuedAt     = Utc(Str(j, "issuedAt"))
                };
            }
            catch (Exception) { return null; }  
        }

        static string Str(Json.Node j, string k) { var v = j[k]; return v == null ? null : v.AsString; }
        /// <summary>
        /// A time with no offset is taken as UTC, and any offset is converted to UTC.
        /// </summary>
        static DateTime Utc(string iso) { return DateTime.Parse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal); }

        internal static byte[] B64Url(string s)
        {
            var t = s.Replace('-', '+').Replace('_', '/');
            // Example: a 22-character string gets "==" to reach 24. A length of 4n+1 can never be
            // valid, and FromBase64String throws.
            switch (t.Length % 4) { case 2: t += "=="; break; case 3: t += "="; break; }
            return Convert.FromBase64String(t);
        }
    }
}
