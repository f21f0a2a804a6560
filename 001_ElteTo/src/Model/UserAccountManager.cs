/*
 * Keeps an in-memory list of accounts identified by server name. Adding or updating an account
 * raises SaveRequest, but bulk loading does not. All lookups read this same list.
 */
namespace ElteTo.Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// ユーザーアカウント管理クラス
    /// </summary>
    public class UserAccountManager
    {
        /// <summary>
        /// 保存要求イベント
        /// </summary>
        public event EventHandler SaveRequest;

        /// <summary>
        /// アカウント情報を取得し、保持するリスト
        /// </summary>
        public List<IObtaviaAccount> Accounts { get; private set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public UserAccountManager()
        {
            Accounts = new List<IObtaviaAccount>();
        }

        /// <summary>
        /// アカウント情報をリストに追加します。
        /// </summary>
        /// <param name="accounts">追加するアカウント情報</param>
        public void LoadAccounts(IEnumerable<IObtaviaAccount> accounts)
        {
            // Appends to whatever is already held, with no check for duplicate names, and raises
            // no SaveRequest.
            Accounts.AddRange(accounts);
        }

        /// <summary>
        /// サーバ名一覧を取得します
        /// </summary>
        public IEnumerable<string> ServerNames
        {
            // Deferred query, so it reflects the list at enumeration time, and adding or updating
            // during that enumeration throws.
            get { return Accounts.Select(a => a.Name); }
        }

        /// <summary>
        /// アカウント情報を取得します。
        /// </summary>
        public IEnumerable<IObtaviaAccount> GetAccountsByType(ObtaviaServiceTypes type)
        {
            return Accounts.Where(a => a.ServiceType == type);
        }

        /// <summary>
        /// 指定されたサーバ名からアカウント情報を取得します。
        /// </summary>
        /// <param name="name">サーバ名</param>
        public IObtaviaAccount GetAccountFromName(string name)
        {
            // Ordinal name match that returns the first hit or null, so later duplicates are
            // unreachable.
            return Accounts.FirstOrDefault(a => a.Name == name);
        }

        /// <summary>
        /// 新規アカウントを追加します
        /// </summary>
        /// <param name="account">追加するアカウント</param>
        public void AddAcount(IObtaviaAccount account)
        {
            Accounts.Add(account);

            InvokeSave();
        }

        /// <summary>
        /// 指定したアカウント情報を更新します
        /// </summary>
        /// <param name="account">アカウント情報</param>
        public void UpdateAcount(IObtaviaAccount account)
        {
            // Replaces by name by removing the first match and appending the new entry at the end.
            // For example, updating B in [A, B, C] yields [A, C, B']. With no match this behaves
            // like an add.
            var target = Accounts.FirstOrDefault(a => a.Name == account.Name);

            if (target != null)
            {
                Accounts.Remove(target);
            }

            Accounts.Add(account);

            InvokeSave();
        }

        /// <summary>
        /// 保存要求イベントを実行します
        /// </summary>
        private void InvokeSave()
        {
            // Skips raising when no handler is subscribed.
            if (SaveRequest != null)
            {
                SaveRequest.Invoke(this, new EventArgs());
            }
        }
    }
}
