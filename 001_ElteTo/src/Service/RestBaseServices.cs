using System;

using ElteTo.Model;
using ElteTo.Service;

#if WINDOWS_PHONE
using System.Windows;
#endif

using Newtonsoft.Json;
using ElteTo.Service.RESTConnector;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ElteTo.Service
{
    /// <summary>
    /// RestAPIで使用する共通のサービス
    /// </summary>
    class RestBaseServices
    {
        /// <summary>
        /// kintone Rest APIで利用するConnector
        /// </summary>
        private ObtaviaRestConnector Connector { get; set; }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="connector"></param>
        public RestBaseServices(ObtaviaRestConnector connector)
        {
            this.Connector = connector;
        }

        /// <summary>
        /// サーバのバージョン情報を取得する
        /// </summary>
        /// <returns></returns>
        public async Task<string> RequestBaseVersion()
        {
            string result = string.Empty;
            string response = string.Empty;

            try
            {
                // サーバに接続して取得
                response = await this.Connector.RequestJson(ObtaviaRestConnector.INQUIRY_OBTAVIA_VERSION_REST_URL, new Parameter<string>(this.Connector.ACCEPT_CONTENT_TYPE));
                if (string.IsNullOrWhiteSpace(response))
                {
                    // サーバからのレスポンスが正しくない
                    ElteTo.ReportError(this.Connector
                                            , ServiceType.ServerVersion.ToString().GetHashCode().ToString()
                                            , Properties.Resources.MessageGeneralNetworkError
                                            ,""
                                            , true);
                    result = string.Empty;
                }
                else
                {
                    var settings = new JsonSerializerSettings();
                    settings.DateTimeZoneHandling = DateTimeZoneHandling.Local;
                    var datas = JsonConvert.DeserializeObject<JsonVersionResult>(response, settings);
                    if (!datas.success)
                    {
                        this.Connector.Account.ServerVersion = string.Empty;
                        // サーバからのレスポンスが正しくない
                        result =string.Empty;
                    }
                    else
                    {
                        this.Connector.Account.ServerVersion = datas.row.version;
                        result = datas.row.version;
                    }
                }
            }
            catch (Exception e)
            {
                this.Connector.Account.ServerVersion = string.Empty;
                ElteTo.ReportError(this.Connector
                                            , ServiceType.ServerVersion.ToString().GetHashCode().ToString()
                                            , Properties.Resources.MessageGeneralNetworkError
                                            , "リクエストした先：" + ObtaviaRestConnector.INQUIRY_OBTAVIA_VERSION_REST_URL+ ", 取得したデータ：" + response + ", エラー詳細:" + e.Message
                                            , true);
                result = string.Empty;
            }

            return result;
        }
    }

}
