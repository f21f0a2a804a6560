/*
 * Holds the outcome of one SOAP HTTP call and decides success in the constructor. A body that
 * begins with an XML declaration is parsed and searched for a SOAP 1.1 envelope Fault. With no
 * Fault the call counts as successful, and with a Fault, ExtractSoapErrorMessage fills
 * ErrorMessage and ResponseCode. In that XML branch the HTTP status code is not consulted. A body
 * without the declaration never makes Succeeded true, and it only gets an ErrorMessage when the
 * status is 305 or at least 400.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using ElteTo.Extension;

namespace ElteTo.Service.SOAPConnector
{
    /// <summary>
    /// SOAP共通サービスの呼出し結果
    /// </summary>
    public class SoapServiceResult
    {
        /// <summary>
        /// SOAP共通サービスが成功したかどうか
        /// </summary>
        public bool Succeeded { get; private set; }

        /// <summary>
        /// SOAP共通サービスの呼出し結果の状態コード
        /// </summary>
        public HttpStatusCode StatusCode { get; private set; }

        /// <summary>
        /// サービス実行結果のレスポンスボディ部の内容
        /// </summary>
        /// <remarks>
        /// 通常 XML 文字列が格納される。
        /// サービスの実行結果が失敗した場合エラー内容が返却される。
        /// </remarks>
        public string ResponseContent { get; private set; }

        /// <summary>
        /// サービス実行結果の XML データを表す XElement オブジェクト
        /// </summary>
        public XElement Result { get; private set; }

        /// <summary>
        /// サービスのリクエスト URL
        /// </summary>
        public string RequestUrl { get; private set; }

        /// <summary>
        /// サービスのリクエストで指定されたパラメータ
        /// </summary>
        /// <remarks>
        /// GET と POST のいずれかの組み合わせとなる。
        /// 一部のパスワードがエラーログに残らないように、パラメータの一部をマスークしている。
        /// </remarks>
        public string RequestParameters { get; private set; }

        /// <summary>
        /// サービスの実行結果で返却されたレスポンスコード
        /// </summary>
        public string ResponseCode { get; private set; }

        /// <summary>
        /// サービスの実行結果でエラーが発生した場合のエラーメッセージ
        /// </summary>
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Passes empty URL and parameters, so a fault dump built from this instance has no [URL]
        /// or [Params] lines.
        /// </summary>
        public SoapServiceResult(HttpStatusCode status, string content)
            : this(status, content, string.Empty, string.Empty)
        {
        }

        public SoapServiceResult(HttpStatusCode status, string content, string url, string requestParams)
        {
            this.RequestUrl = url;
            this.RequestParameters = requestParams;
            this.Succeeded = false;
            this.StatusCode = status;
            this.ResponseContent = content;

            // The ordinal, case-sensitive prefix test sends a body with leading whitespace, or one
            // without a declaration, to the non-XML branch. A null content throws here, and
            // malformed XML makes XElement.Parse throw, because nothing catches its exception.
            if (content.StartsWith("<?xml", StringComparison.Ordinal))
            {
                this.Result = XElement.Parse(content);

                var soap = XNamespace.Get("http://schemas.xmlsoap.org/soap/envelope/");
                // Descendants searches the whole tree, so the first Fault at any depth is used.
                var fault = this.Result.Descendants(soap + "Fault").FirstOrDefault();

                if (fault == null)
                {
                    // リクエストが成功した場合かつ、レスポンスにSOAPFaultがない場合
                    this.Succeeded = true;
                }
                else
                {
                    // リクエストが成功したがレスポンスにSOAPFaultがある場合
                    this.ExtractSoapErrorMessage(fault, soap);
                    return;
                }
            }
            else
            {
                // 設定サービスの場合はサーバー応答で下記のステータスがよくかえってくる
                // 200 OK - Request fulfilled, document follows
                // 301 Redirect to new location
                // 304 Not Modified  

                // したがって下記は結果としてエラーメッセージにだし、ユーザーがおかしいと判断したら行動してもらうように注意を促す
                // 305 Use Proxy - 設定されているProxyを通してアクセスしてくださいという意味
                // 400 Bad request - The connection could not be understood.
                // 401 Unauthorized - Message authentication required
                // 404 Not Found
                // 407 Proxy認証で失敗した場合
                // 500 Internal Server Error
                // 503 Service Unavailable

                if (status < HttpStatusCode.BadRequest
                    && status != HttpStatusCode.UseProxy)
                {
                    // A status such as 200 with a non-XML body leaves Succeeded false and
                    // ErrorMessage null.
                    return;
                }

                this.Succeeded = false;
                // Builds the number followed by the enum name, for example "503
                // ServiceUnavailable" or "305 UseProxy".
                this.ErrorMessage = (int)status + " " + Enum.GetName(typeof(HttpStatusCode), status);
            }
        }

        /// <summary>
        /// Sets ErrorMessage by priority: the Auth message wins over faultstring, and the full dump
        /// is used only when both leave it null or whitespace. ResponseCode comes from detail, and
        /// an Auth code replaces it.
        /// </summary>
        private void ExtractSoapErrorMessage(XElement fault, XNamespace soap)
        {
            var errorInfo = string.Empty;

            // getErrorResポジションにエラーが出力されるパターン
            // <soap:Fault><faultcode>soap:Client</faultcode><faultstring>Page Not Found</faultstring><detail><getErrorRes><code>1</code><message>実行したスケジュール 行モードは、存在しません。(code=sch_i_033)</message></getErrorRes></detail></soap:Fault>
            this.Succeeded = false;

            errorInfo = "----------- DUMP SOAP.FAULT INFO ..." + fault.ToString();

            if (!String.IsNullOrWhiteSpace(this.RequestParameters))
            {
                // Params are prepended first and the URL second, so the URL ends up as the first
                // line of the dump.
                errorInfo = "[Params]" + this.RequestParameters + Environment.NewLine + errorInfo;
            }
            if (!string.IsNullOrWhiteSpace(this.RequestUrl))
            {
                errorInfo = "[URL]" + this.RequestUrl + Environment.NewLine + errorInfo;
            }

            // detail, code and faultstring are matched without a namespace, so only unqualified
            // elements match. The Auth element is looked up in the envelope namespace instead.
            var detail = fault.Descendants("detail").FirstOrDefault();
            var responseCode = string.Empty;
            var faultMessage = string.Empty;
            var errorMessage = string.Empty;

            if (detail != null)
            {
                responseCode = detail.Descendants("code").Select(c => c.Value).FirstOrDefault() ?? string.Empty;
            }

            // faultstringポジションにエラーが出力されるパターン
            var faultStr = fault.Descendants("faultstring").FirstOrDefault();
            if (faultStr != null)
            {
                faultMessage = faultStr.Value;
                // A present but empty faultstring sets an empty message, which the whitespace
                // check below replaces with the dump.
                this.ErrorMessage = faultMessage;
            }

            // Auth.検出ポジションにエラーが出力されるパターン
            var authElem = fault.Descendants(soap + "Auth").FirstOrDefault();
            if (authElem != null)
            {
                responseCode = authElem.FirstOrDefaultElementValue("ResponseCode", string.Empty);
                errorMessage = authElem.FirstOrDefaultElementValue("ResponseMessage", string.Empty);
                // For example, code 101 with message X produces "Response Code >101< Message >X".
                this.ErrorMessage = "Response Code >" + responseCode + "< Message >" + errorMessage;
            }

            if (string.IsNullOrWhiteSpace(this.ErrorMessage))
            {
                this.ErrorMessage = errorInfo;
            }

            // Stays an empty string when neither detail nor Auth supplied a code.
            this.ResponseCode = responseCode;
        }
    }
}
