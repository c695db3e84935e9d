/*
 * Exposes HTTP endpoints that take a token plus a base64-encoded CSV or JSON payload, decode it as
 * UTF-8 text, and pass it to a signing facade built by the injected RemoteSignatureHelper. Each
 * signing action runs in the same order: validate the inputs, create the token, decode the
 * payload, look up an institution code for CSV input to build the facade, sign, then wrap the
 * facade's status in a SignResponse. The signed XML is added to that response as base64 only when
 * signing succeeded. Web failures return their own message with status 500 and other failures a
 * fixed message; both first call the debug helper.
 */
using Microsoft.AspNetCore.Mvc;
using RemoteSignature;
using RemoteSignatureClientService.Models;
using RemoteSignatureClientService.Models.Signature;
using System.Net;
using System.Text;
using System.Text.Json;

namespace RemoteSignatureClientService.Controllers
{
    /// <summary>
    /// The "[controller]" token resolves to "Signature", so actions are reached at paths such as
    /// Signature/EchoTime and Signature/Prescription/Sign.
    /// </summary>
    [ApiController]
    [Route("[controller]")]
    public class SignatureController : ControllerBase
    {
        /// <summary>
        /// These are set once by the constructor and only read by every action.
        /// </summary>
        private readonly ILogger<SignatureController> _logger;
        private readonly RemoteSignatureHelper _rsHelper;
        private readonly DebugHelper _debugHelper;

        public SignatureController(ILogger<SignatureController> logger, RemoteSignatureHelper rsHelper, DebugHelper debugHelper)
        {
            this._logger = logger;
            this._rsHelper = rsHelper;
            this._debugHelper = debugHelper;
        }

        /// <summary>
        /// 現在のサーバー時間を返却する
        /// </summary>
        [HttpGet("EchoTime")]
        public IActionResult EchoTime()
        {
            _logger.LogInformation("【Called EchoTime】");
            var now = DateTime.Now;
            // Rebuilds the timestamp from its parts to drop the sub-second portion while keeping
            // Kind, so 10:15:30.789 is returned as 10:15:30.000.
            return Ok(new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Kind));
        }

        /// <summary>
        /// 電子処方箋（処方）を電子署名を付与する
        /// </summary>
        [HttpPost("Prescription/Sign")]
        public IActionResult PrescriptionSign(PrescriptionSignRequest request)
        {
            // Each logging call fills the {status} placeholder with start, end or error text,
            // giving one structured message template per action.
            var baseLogStr = "【署名API_電子処方箋（処方）作成_{status}】";
            _logger.LogInformation(baseLogStr, "開始");

            try
            {
                // Whitespace-only values count as missing, so a token of three spaces returns 400
                // before any helper is called.
                if (string.IsNullOrWhiteSpace(request.Token) || string.IsNullOrWhiteSpace(request.CsvData))
                {
                    // The request without its token is serialized into the error log.
                    _logger.LogError("400 BadRequest: {parameter}", JsonSerializer.Serialize(new { request.CsvData }));
                    return BadRequest("TokenまたはCsvDataがありません");
                }

                // トークンインスタンス
                var token = _rsHelper.CreateToken(request.Token);

                // CSVストリーム処理
                var csvStr = Base64ToString(request.CsvData);

                // 医療機関コード取得
                var institutionRecord = SignatureFacadeUtility.FindRecord(csvStr, "1");
                // When no record is found, the code stays null and is still passed to the facade
                // factory. The three numeric arguments passed to GetInstitutionCode differ from
                // those used by the dispensing endpoint.
                var instCode = institutionRecord == null ? null : SignatureFacadeUtility.GetInstitutionCode(institutionRecord, 3, 1, 2);
                _logger.LogDebug("InstitutionCode: {code}", instCode);

                // ファサードインスタンス
                var facade = _rsHelper.CreatePrescriptionFacade(instCode);

                // 署名処理
                var prescriptionXml = facade.Sign(token, csvStr);

                // レスポンスデータ
                var result = new SignResponse(
                    prescriptionXml.SignStatus.IsSuccess,
                    prescriptionXml.SignStatus.Code,
                    prescriptionXml.SignStatus.Message,
                    prescriptionXml.SignStatus.IsSuccess ? StringToBase64(prescriptionXml.ToXml()) : null
                    );

                _logger.LogInformation(baseLogStr, "終了");
                // Status 200 is returned even when signing fails, so callers must read the success
                // flag, code and message in the body, where the XML is then null.
                return Ok(result);

            }
            catch (WebException ex)
            {
                // WebException is caught before the general handler so that its own message
                // becomes the 500 body. Any other exception, including a FormatException from bad
                // base64, gets the fixed message.
                _debugHelper.Log();
                _logger.LogError(ex, baseLogStr, "WEBエラー");
                return StatusCode(500, ex.Message);
            }
            catch (Exception ex)
            {
                _debugHelper.Log();
                _logger.LogError(ex, baseLogStr, "サーバーエラー");
                return StatusCode(500, "サーバーでエラーが発生しました");
            }
        }

        /// <summary>
        /// 電子調剤済通知に電子署名を付与する
        /// </summary>
        [HttpPost("Dispensing/Sign")]
        public IActionResult DispensingSign(DispensingSignRequest request)
        {
            var baseLogStr = "【署名API_電子処方箋（調剤）作成_{status}】";
            _logger.LogInformation(baseLogStr, "開始");

            try
            {
                // Only the token and CSV are required here; an empty PrescriptionXml is passed to
                // the facade as null instead of being decoded.
                if (string.IsNullOrWhiteSpace(request.Token) || string.IsNullOrWhiteSpace(request.CsvData))
                {
                    _logger.LogError("400 BadRequest: {parameter}", JsonSerializer.Serialize(new { request.CsvData, request.PrescriptionXml }));
                    return BadRequest("TokenまたはCsvDataまたはPrescriptionXmlがありません");
                }

                // トークンインスタンス
                var token = _rsHelper.CreateToken(request.Token);

                // CSVストリーム処理
                var csvStr = Base64ToString(request.CsvData);

                // XMLストリーム処理
                var xmlStr = string.IsNullOrEmpty(request.PrescriptionXml) ? null : Base64ToString(request.PrescriptionXml);

                // 医療機関コード取得
                var institutionRecord = SignatureFacadeUtility.FindRecord(csvStr, "11");
                // Searches with "11" rather than the prescription endpoint's "1" and uses
                // different numeric arguments; a missing record again yields a null institution
                // code.
                var instCode = institutionRecord == null ? null : SignatureFacadeUtility.GetInstitutionCode(institutionRecord, 2, 3, 4);
                _logger.LogDebug("InstitutionCode: {code}", instCode);

                // ファサードインスタンス
                var facade = _rsHelper.CreateDispensingFacade(instCode);

                // 署名処理
                var dispensingXml = facade.Sign(token, csvStr, xmlStr);

                // レスポンスデータ
                var result = new SignResponse(
                    dispensingXml.SignStatus.IsSuccess,
                    dispensingXml.SignStatus.Code,
                    dispensingXml.SignStatus.Message,
                    dispensingXml.SignStatus.IsSuccess ? StringToBase64(dispensingXml.ToXml()) : null
                    );

                _logger.LogInformation(baseLogStr, "終了");
                return Ok(result);

            }
            catch (WebException ex)
            {
                _debugHelper.Log();
                _logger.LogError(ex, baseLogStr, "WEBエラー");
                return StatusCode(500, ex.Message);
            }
            catch (Exception ex)
            {
                _debugHelper.Log();
                _logger.LogError(ex, baseLogStr, "サーバーエラー");
                return StatusCode(500, "サーバーでエラーが発生しました");
            }
        }

        /// <summary>
        /// 文書情報に電子署名を付与する
        /// </summary>
        [HttpPost("Document/Sign")]
        public IActionResult DocumentSign(DocumentSignRequest request)
        {
            var baseLogStr = "【署名API_文書情報作成_{status}】";
            _logger.LogInformation(baseLogStr, "開始");

            try
            {
                // Uses the same validation as the CSV endpoints, but JSON payloads skip the
                // institution lookup, so the facade below is built from a fixed argument rather
                // than from request data.
                if (string.IsNullOrWhiteSpace(request.Token) || string.IsNullOrWhiteSpace(request.JsonData))
                {
                    _logger.LogError("400 BadRequest: {parameter}", JsonSerializer.Serialize(new { request.JsonData }));
                    return BadRequest("TokenまたはJsonDataがありません");
                }

                // トークンインスタンス
                var token = _rsHelper.CreateToken(request.Token);

                // JSONストリーム処理
                var jsonStr = Base64ToString(request.JsonData);

                // ファサードインスタンス
                var facade = _rsHelper.CreateDocumentFacade("");

                // 署名処理
                var documentXml = facade.Sign(token, jsonStr);

                // レスポンスデータ
                var result = new SignResponse(
                    documentXml.SignStatus.IsSuccess,
                    documentXml.SignStatus.Code,
                    documentXml.SignStatus.Message,
                    documentXml.SignStatus.IsSuccess ? StringToBase64(documentXml.ToXml()) : null
                    );

                _logger.LogInformation(baseLogStr, "終了");
                return Ok(result); 
            }
            catch (WebException ex)
            {
                _debugHelper.Log();
                _logger.LogError(ex, baseLogStr, "WEBエラー");
                return StatusCode(500, ex.Message);
            }
            catch (Exception ex)
            {
                _debugHelper.Log();
                _logger.LogError(ex, baseLogStr, "サーバーエラー");
                return StatusCode(500, "サーバーでエラーが発生しました");
            }
        }

        /// <summary>
        /// Throws FormatException when the value is not valid base64, and the actions' general
        /// catch turns that into a 500. Bytes that are not valid UTF-8 become replacement
        /// characters rather than raising an error.
        /// </summary>
        private string Base64ToString(string value)
        {
            // base64 → byte[] → stringへ変換
            var bytes = Convert.FromBase64String(value);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Reverses Base64ToString: "abc" becomes bytes 61 62 63 and returns "YWJj".
        /// </summary>
        private string StringToBase64(string value)
        {
            // string → byte[] → base64文字へ変換
            var bytes = Encoding.UTF8.GetBytes(value);
            return Convert.ToBase64String(bytes);
        }
    }
}
