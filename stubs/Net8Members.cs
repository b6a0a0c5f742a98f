// The few .NET 8 members that .NET Framework 4.8 and Mono lack and the Polyfill package does not give.
// Compiled into the add-in (see README); C# 14 extension members, so the callers stay as they are.
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace InvExport;

internal static class Net8Members
{
    // Placeholder text and the description as title: no such feature on this framework, nothing to do.
    extension(TextBox box)
    {
        public string PlaceholderText { get => ""; set { } }
    }

    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle { get => false; set { } }
    }

    extension(MatchCollection matches)
    {
        public IEnumerable<TResult> Select<TResult>(Func<Match, TResult> selector) => matches.Cast<Match>().Select(selector);
    }

    extension(ECDsa key)
    {
        // Reads a P-256 SubjectPublicKeyInfo (DER) into ECParameters and imports them.
        public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
        {
            var der = source.ToArray();
            int pos = 0;
            Expect(der, ref pos, 0x30, out int end);              // SubjectPublicKeyInfo
            Expect(der, ref pos, 0x30, out int algEnd);           // AlgorithmIdentifier
            Expect(der, ref pos, 0x06, out int oidEnd);           // id-ecPublicKey
            pos = oidEnd;
            Expect(der, ref pos, 0x06, out int curveEnd);         // named curve
            var curve = Convert.ToBase64String(der, pos, curveEnd - pos);
            if (curve != "KoZIzj0DAQc=") throw new CryptographicException("Only P-256 keys are supported.");
            pos = algEnd;
            Expect(der, ref pos, 0x03, out int bitsEnd);          // BIT STRING: 0 unused bits, 04 X Y
            if (der[pos] != 0 || der[pos + 1] != 4 || bitsEnd - pos != 66) throw new CryptographicException("Not an uncompressed P-256 point.");
            key.ImportParameters(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = der.Skip(pos + 2).Take(32).ToArray(), Y = der.Skip(pos + 34).Take(32).ToArray() },
            });
            bytesRead = end;
        }
    }

    // One DER tag and length; pos moves to the contents, end is where they stop.
    private static void Expect(byte[] der, ref int pos, byte tag, out int end)
    {
        if (der[pos++] != tag) throw new CryptographicException("Unexpected DER tag.");
        int len = der[pos++];
        if (len > 0x80)
        {
            int n = len & 0x7f; len = 0;
            while (n-- > 0) len = len << 8 | der[pos++];
        }
        end = pos + len;
    }
}
