/*
 * Parses a repeat type name into RepeatEventType while ignoring case, and returns Enum.TryParse's
 * result; on failure the out value is the enum's default.
 */
using System;

namespace ElteTo.Model
{
    public static class RepeatEventTypeParser
    {
        /// <summary>
        /// 繰り返し種別の名前（大文字小文字を区別しない）を解析する。解析できない場合は none
        /// </summary>
        public static bool TryParse(string value, out RepeatEventType type)
        {
            return Enum.TryParse(value, true, out type);
        }
    }
}
