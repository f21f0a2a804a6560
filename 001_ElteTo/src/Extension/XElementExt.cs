/*
 * Reads values from an XElement's first attribute or first direct child element of a given name,
 * and returns a fallback instead of throwing when it is absent. The integer readers build on the
 * string readers. A missing node yields the empty default, which int.TryParse rejects, so they
 * return 0.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace ElteTo.Extension
{
    public static class XElementExt
    {
        /// <summary>
        /// Returns 0 both for a missing attribute and for text that is not a valid Int32. For
        /// example, "42" gives 42, while "abc" or "3000000000" give 0, so a result of 0 cannot be
        /// told apart from absence.
        /// </summary>
        public static int FirstAttributeValueAsInt(this XElement element, XName name)
        {
            string value = element.FirstAttributeValue(name);
            int result;
            if (int.TryParse(value, out result))
            {
                return result;
            }
            else
            {
                return 0;
            }
        }

        public static string FirstAttributeValue(this XElement element, XName name)
        {
            return element.FirstOrDefaultAttributeValue(name);
        }

        public static string FirstOrDefaultAttributeValue(this XElement element,
                                              XName name,
                                              string defaultValue = "")
        {
            var attributes = element.Attributes(name);
            // Count() enumerates the matching attributes once and FirstOrDefault enumerates them
            // again; when nothing matches, the caller's default is returned.
            if (attributes.Count() == 0)
            {
                return defaultValue;
            }
            return attributes.FirstOrDefault().Value;
        }

        /// <summary>
        /// Uses the same parsing rule as FirstAttributeValueAsInt, applied to a child element's
        /// text.
        /// </summary>
        public static int FirstElementValueAsInt(this XElement element, XName name)
        {
            string value = element.FirstElementValue(name);
            int result;
            if (int.TryParse(value, out result))
            {
                return result;
            }
            else
            {
                return 0;
            }
        }

        public static string FirstElementValue(this XElement element, XName name)
        {
            return element.FirstOrDefaultElementValue(name);
        }

        public static string FirstOrDefaultElementValue(this XElement element,
                                              XName name,
                                              string defaultValue = "")
        {
            var first = element.FirstElement(name);
            if (first == null)
            {
                return defaultValue;
            }
            // XElement.Value joins the text of all descendant nodes, so nested markup comes back
            // as plain concatenated text.
            return first.Value;
        }

        public static string FirstOrDefaultElementNotEmptyValue(this XElement element,
                                              XName name,
                                              string defaultValue = "")
        {
            var first = element.FirstElement(name);
            // Empty or whitespace-only content is treated like a missing element, so "  " returns
            // defaultValue.
            if (first == null || string.IsNullOrWhiteSpace(first.Value))
            {
                return defaultValue;
            }
            return first.Value;
        }

        /// <summary>
        /// Looks only at direct children, not deeper descendants, and returns null rather than
        /// throwing when none match.
        /// </summary>
        public static XElement FirstElement(this XElement element,
                                              XName name)
        {
            var elements = element.Elements(name);
            if (elements.Count() == 0)
            {
                return null;
            }
            return elements.FirstOrDefault();
        }
    }
}
