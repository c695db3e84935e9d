/*
 * Request body carrying a token and JSON data for document signatures.
 */
namespace RemoteSignatureClientService.Models.Signature
{
    public class DocumentSignRequest
    {
        public string Token { get; set; }
        public string JsonData { get; set; }
    }
}
