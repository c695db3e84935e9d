/*
 * Request body carrying a token and CSV data for prescription signatures.
 */
using System.Security.Claims;

namespace RemoteSignatureClientService.Models.Signature
{
    public class PrescriptionSignRequest
    {
        public string Token { get; set; }
        public string CsvData { get; set; }
    }
}
