/*
 * Result returned for a signing request: a success flag, a status code and message, and the signed
 * XML. The constructor sets all four properties, which remain publicly settable.
 */
namespace RemoteSignatureClientService.Models.Signature
{
    /// <summary>
    /// レスポンス
    /// </summary>
    public class SignResponse
    {
        /// <summary>
        /// 成功失敗
        /// </summary>
        public bool IsSuccess { get; set; }
        /// <summary>
        /// ステータスコード
        /// </summary>
        public string StatusCode { get; set; }
        /// <summary>
        /// ステータスメッセージ
        /// </summary>
        public string StatusMessage { get; set; }
        /// <summary>
        /// 署名付きXMLドキュメント
        /// </summary>
        public string SignedXmlData { get; set; }

        /// <summary>
        /// Arguments map one to one, in declaration order, onto the four properties.
        /// </summary>
        public SignResponse(bool isSuccess, string statusCode, string statusMessage, string signedXmlData)
        {
            IsSuccess = isSuccess;
            StatusCode = statusCode;
            StatusMessage = statusMessage;
            SignedXmlData = signedXmlData;
        }
    }
}
