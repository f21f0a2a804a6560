/*
 * Holds a server's connection settings as an IObtaviaAccount without being a stored account. The
 * constructor copies address, service and API type, credentials and auth type into
 * auto-properties. ID, Name, Connector and NotificationLastUpdatedAt are fixed: their getters
 * return 0, an empty string, null and DateTime.MinValue, and their setters discard the value.
 */
using System;

using ElteTo.Model;
using ElteTo.Service;

namespace ElteTo.Model
{
    /// <summary>
    /// サーバのイニシャライズ情報
    /// </summary>
    public class DummyAccount : IObtaviaAccount
    {
        /// <summary>
        /// ServerType and UseBasicAuthentication are not assigned here, so they keep their defaults
        /// (the enum's zero value and false) even when BasicAuth credentials are passed.
        /// </summary>
        public DummyAccount(string address, ObtaviaServiceTypes service, ObtaviaAPITypes api, string username, string password, ObtaviaAuthTypes authType, string basicauthUsername, string basicauthPassword)
        {
            this.ServerAddress = address;
            this.ServiceType = service;
            this.APIType = api;
            this.Username = username;
            this.Password = password;
            this.AuthType = authType;
            // Starts empty and stays that way until something later assigns ServerVersion.
            this.ServerVersion = string.Empty;

            this.BasicAuthUsername = basicauthUsername;
            this.BasicAuthPassword = basicauthPassword;
        }

        #region IObtaviaAccount メンバー

        /// <summary>
        /// UniqueKey
        /// </summary>
        public int ID
        {
            get { return 0; }
            // Assignments are ignored, so reading ID after setting it to 5 still gives 0.
            set { }
        }

        /// <summary>
        /// アカウント名
        /// </summary>
        public string Name
        {
            get { return string.Empty; }
            set { }
        }

        /// <summary>
        /// サーバのアドレス
        /// </summary>
        public string ServerAddress { get; set; }

        /// <summary>
        /// サーバタイプ
        /// </summary>
        public ObtaviaServerTypes ServerType { get; set; }

        /// <summary>
        /// サーバのバージョン
        /// </summary>
        public string ServerVersion { get; set; }

        /// <summary>
        /// サービスタイプ
        /// </summary>
        public ObtaviaServiceTypes ServiceType { get; set; }

        /// <summary>
        /// APIタイプ
        /// </summary>
        public ObtaviaAPITypes APIType { get; set; }

        /// <summary>
        /// 通信クラス
        /// </summary>
        public IObtaviaConnector Connector
        {
            get { return null; }
            // Setting a connector has no effect; the getter keeps returning null.
            set { }
        }

        /// <summary>
        /// Notification 最終更新日時
        /// </summary>
        public DateTime NotificationLastUpdatedAt
        {
            get { return DateTime.MinValue; }
            set { }
        }

        /// <summary>
        /// 認証処理のタイプ
        /// </summary>
        public ObtaviaAuthTypes AuthType { get; set; }

        /// <summary>
        /// BasicAuthを使用しているか
        /// </summary>
        public bool UseBasicAuthentication { get; set; }

        /// <summary>
        /// ユーザ名
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// パスワード
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// BasicAuthユーザ名
        /// </summary>
        public string BasicAuthUsername { get; set; }

        /// <summary>
        /// BasicAuthパスワード
        /// </summary>
        public string BasicAuthPassword { get; set; }

        #endregion
    }
}
