/*
 * Maps a URL to one of the ObtaviaServiceTypes values and pulls parts out of it. Each service has
 * a regular expression read from the resource file, under a key built from the enum member's name.
 * Every extractor runs that pattern against the URL and returns one named group (SERVER_ADDRESS,
 * SERVER_HOST or URL_PARAM), so each pattern must define those group names. Display names come
 * from the same resources under a second key prefix.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ElteTo.Properties;

namespace ElteTo.Model
{
    public static class ObtaviaServiceTypesExt
    {
        /// <summary>
        /// Returns false instead of throwing. Unknown is rejected before any regex runs, and any
        /// exception also yields false, such as one from a null URL or from a missing pattern
        /// resource that GetString returns as null.
        /// </summary>
        public static bool IsServiceUrl(this ObtaviaServiceTypes service, string url)
        {
            try
            {
                if (service == ObtaviaServiceTypes.Unknown)
                {
                    return false;
                }
                return Regex.IsMatch(url, service.GetUrlPattern());
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string GetUrlPattern(this ObtaviaServiceTypes service)
        {
            // For a member named Foo the key is ServerUrlPatternFoo. This lookup passes no
            // culture, so it uses the thread's current UI culture rather than Resources.Culture.
            return Resources.ResourceManager.GetString("ServerUrlPattern" + Enum.GetName(typeof(ObtaviaServiceTypes), service));
        }

        /// <summary>
        /// サーバのアドレスを取得する
        /// </summary>
        public static string GetServerAddress(this ObtaviaServiceTypes service, string url)
        {
            return service.GetGroupOfAddress(url, "SERVER_ADDRESS");
        }

        /// <summary>
        /// サーバのドメインを取得する
        /// </summary>
        public static string GetServerHost(this ObtaviaServiceTypes service, string url)
        {
            return service.GetGroupOfAddress(url, "SERVER_HOST");
        }

        /// <summary>
        /// URLのサービスに関するパラメーターを取得する（例：m2009/cbag/ag.exe?page=SomethingPage）
        /// </summary>
        public static string GetServiceParams(this ObtaviaServiceTypes service, string url)
        {
            return service.GetGroupOfAddress(url, "URL_PARAM");
        }

        private static string GetGroupOfAddress(this ObtaviaServiceTypes service, string url, string groupName)
        {
            return GetGroupValOfAddress(service.GetUrlPattern(), url, groupName);
        }

        private static string GetGroupValOfAddress(string urlPattern, string url, string groupName)
        {
            // A failed match, or a pattern that lacks the requested group, gives an empty Value,
            // so callers receive an empty string rather than null.
            var mc = Regex.Match(url, urlPattern);
            if (mc.Groups.Count > 0)
            {
                return mc.Groups[groupName].Value;
            }
            return string.Empty;
        }

        /// <summary>
        /// 登録可能なサービスの配列を返す
        /// </summary>
        public static string[] GetServiceNames()
        {
            return Enum.GetValues(typeof(ObtaviaServiceTypes)).Cast<ObtaviaServiceTypes>().Select(s => s.GetServiceName()).ToArray();
        }

        /// <summary>
        /// サービスの表示名を取得する
        /// </summary>
        public static string GetServiceName(this ObtaviaServiceTypes service)
        {
            return Resources.ResourceManager.GetString("SettingsDlgServers" + Enum.GetName(typeof(ObtaviaServiceTypes), service), Resources.Culture);
        }


        public static ObtaviaServiceTypes GetServiceTypeFromAddress(string url)
        {
            // Returns the first type, in Enum.GetValues order, whose pattern matches. Unknown
            // never matches, and when nothing matches FirstOrDefault gives the enum's zero value.
            return Enum.GetValues(typeof(ObtaviaServiceTypes)).Cast<ObtaviaServiceTypes>()
                .DefaultIfEmpty(ObtaviaServiceTypes.Unknown)
                .FirstOrDefault(s => s.IsServiceUrl(url));
        }

        public static string GetDotComHost(string url)
        {
            return GetGroupValOfAddress(Resources.ResourceManager.GetString("ServerUrlPatternDotCom"), url, "SERVER_HOST");
        }

    }
}
