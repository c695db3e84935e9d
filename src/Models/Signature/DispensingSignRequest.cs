/*
 * Request body carrying a token, CSV data and prescription XML for dispensing signatures.
 */
namespace RemoteSignatureClientService.Models.Signature
{
    public class DispensingSignRequest
    {
        public string Token { get; set; }
        public string CsvData { get; set; }
        public string PrescriptionXml { get; set; }
    }
}
