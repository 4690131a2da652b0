/*
 * Encodes the invoice QR payload as five TLV fields (a one-byte tag, a one-byte length, then the
 * UTF-8 value) in tag order 1 to 5, and returns the whole buffer as base64.
 */
using System.Globalization;
using System.Text;

namespace Evvano.Pos.Offline;

/// <summary>رمز QR للفاتورة المبسطة (هيئة الزكاة): حقول TLV بترميز base64.</summary>
public static class ZatcaTlv
{
    public static string Build(string sellerName, string vatNumber, DateTime timeUtc, decimal totalWithVat, decimal vat)
    {
        var ms = new MemoryStream();
        void Field(byte tag, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            ms.WriteByte(tag);
            // The length counts UTF-8 bytes, not characters, so each Arabic letter in the name
            // adds two.
            ms.WriteByte((byte)bytes.Length);
            ms.Write(bytes);
        }
        Field(1, sellerName);
        Field(2, vatNumber);
        Field(3, timeUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
        Field(4, totalWithVat.ToString("0.00", CultureInfo.InvariantCulture));
        Field(5, vat.ToString("0.00", CultureInfo.InvariantCulture));
        return Convert.ToBase64String(ms.ToArray());
    }
}
