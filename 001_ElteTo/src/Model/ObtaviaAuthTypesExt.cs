/*
 * Maps each ObtaviaAuthTypes value to a display name read from the resources under the key
 * "SettingsDlgAuthType" plus the member name, in Resources.Culture. GetAuthTypeNames returns these
 * names in the order Enum.GetValues yields the values.
 */
using System;
using System.Linq;
using System.Text;

namespace ElteTo.Model
{
    public static class ObtaviaAuthTypesExt
    {
        public static string[] GetAuthTypeNames()
        {
            var names = Enum.GetValues(typeof(ObtaviaAuthTypes))
                .Cast<ObtaviaAuthTypes>()
                .Select(s => s.GetAuthName()).ToArray();

            return names;
        }

        public static string GetAuthName(this ObtaviaAuthTypes authType)
        {
            return ElteTo.Properties.Resources.ResourceManager.GetString(
                "SettingsDlgAuthType" + Enum.GetName(typeof(ObtaviaAuthTypes), authType),
                ElteTo.Properties.Resources.Culture);
        }


    }
}
