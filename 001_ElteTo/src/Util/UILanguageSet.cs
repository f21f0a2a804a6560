/*
 * Builds and caches the fixed list of UI languages (English, Japanese, Simplified Chinese) and
 * resolves a culture code to one entry. Display names are read from the resources when the list is
 * built. SetLanguage changes Resources.Culture and then rebuilds the cache so the names appear in
 * the new language.
 */
using System;
using System.Linq;

namespace ElteTo.Util
{
    /// <summary>
    /// UI言語セット
    /// </summary>
    public class UILanguageSet
    {
        #region fields

        /// <summary>
        /// A cache shared by all callers; null means it must be rebuilt on the next GetLanguages
        /// call.
        /// </summary>
        private static UILanguageSet[] _setItems = null;

        #endregion

        #region properties

        /// <summary>
        /// 言語の表示名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 言語の言語コード
        /// （また.NETで使える文化コードとも対応している）
        /// 例：en-US, ja-JP, zh-CN など
        /// </summary>
        public string LangCode { get; set; }

        #endregion

        #region static methods

        /// <summary>
        /// 設定
        /// </summary>
        public static void SetLanguage(System.Globalization.CultureInfo value)
        {
            // キャッシュのクリア
            _setItems = null;
            // 言語情報の設定
            Properties.Resources.Culture = value;
            GetLanguages();
        }

        /// <summary>
        /// 設定可能な言語情報の配列を取得する
        /// </summary>
        public static UILanguageSet[] GetLanguages()
        {
            if (_setItems != null) return _setItems;

            _setItems = new UILanguageSet[]{
                new UILanguageSet() { Name = Properties.Resources.LangSetNameEnUs, LangCode = "en-us" },
                new UILanguageSet() { Name = Properties.Resources.LangSetNameJaJp, LangCode = "ja-jp" },
                new UILanguageSet() { Name = Properties.Resources.LangSetNameZhCn, LangCode = "zh-cn" },
            };
            return _setItems;
        }

        /// <summary>
        /// 文化コードからLanguageSetオブジェクトを取得する
        /// （文化コードは大文字小文字の区別が無い、見つからない場合はDefaultの値が返される）
        /// </summary>
        public static UILanguageSet GetLangSet(string langcode)
        {
            var l = GetLanguages();
            // LangCodes are stored lowercase, so the argument is lowercased first: en-US matches
            // en-us. An unknown code falls back through ?? to the first entry, English. A null
            // langcode throws at ToLower.
            return l.DefaultIfEmpty(l[0]).FirstOrDefault(s => s.LangCode == langcode.ToLower()) ?? l[0];
        }
        #endregion
    }
}
