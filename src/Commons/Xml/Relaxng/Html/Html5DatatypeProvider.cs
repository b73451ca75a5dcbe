/*
 * Supplies RELAX NG datatypes for the html5 schema by pairing each datatype name with a check that
 * returns null for valid text or an error message otherwise. GetDatatype picks the check by name
 * and passes it to CacheDatatype, which wraps it in an Html5DatatypeSimple once per name and
 * returns that same instance on later calls. The wrapper's Parse runs the check and throws a
 * RelaxngException when a message comes back. Names with no specific check get one that accepts
 * any text.
 */
using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Net;

namespace Commons.Xml.Relaxng.Html
{
    /// <summary>Re-creates html5.rng's datatypes in C#, to allow local verifications.
    /// </summary>
    public class Html5DatatypeProvider : RelaxngDatatypeProvider
    {
        /// <summary>
        /// The constructor is private, so every caller goes through this one instance and shares
        /// its cache.
        /// </summary>
        public static readonly Html5DatatypeProvider Instance = new Html5DatatypeProvider();

        private Html5DatatypeProvider()
        {
        }

        /// <summary>
        /// Keyed only by datatype name; the ns and parameters given to GetDatatype play no part, so
        /// one name always yields one instance.
        /// </summary>
        private ConcurrentDictionary<string, Html5DatatypeSimple> html5SimpleDatatypesCache = new ConcurrentDictionary<string, Html5DatatypeSimple>();

        /// <summary>Acquire cached datatype.</summary>
        /// <param name="name">Datatype name.</param>
        /// <param name="simpleParse">Error handler for simple datatype. Null or empty in case of no errors, or the returned string are some error detail.</param>
        /// <returns>Instance of the datatype.</returns>
        private Html5DatatypeSimple CacheDatatype(string name, Func<string, string> simpleParse)
        {
            // The first lookup runs without the lock so that names already cached return at once.
            Html5DatatypeSimple datatype;
            if (!html5SimpleDatatypesCache.TryGetValue(name, out datatype))
            {
                // The lock makes sure only one wrapper is built for a name when several threads
                // ask for it at the same time.
                lock (html5SimpleDatatypesCache)
                {
                    // Checked again because another thread may have added the name between the
                    // first lookup and taking the lock; every add in this class happens under the
                    // lock, so the TryAdd below succeeds.
                    if (!html5SimpleDatatypesCache.TryGetValue(name, out datatype))
                    {
                        datatype = new Html5DatatypeSimple(name, simpleParse);
                        html5SimpleDatatypesCache.TryAdd(name, datatype);
                    }
                }
            }
            return datatype;
        }

        /// <summary>
        /// The result depends only on name, and the switch matches it case-sensitively, so
        /// "Integer" falls to the default and accepts any text.
        /// </summary>
        public override RelaxngDatatype GetDatatype(string name, string ns, RelaxngParamList parameters)
        {
            switch (name)
            {
                case "ID":
                case "IDREF":
                    // Empty text fails first, then any whitespace character, so "ab" passes while
                    // "a b" fails.
                    return CacheDatatype(name, text =>
                    {
                        return String.IsNullOrEmpty(text) ? "A '" + name + "' must not be the empty string."
                                : (Regex.Match(text, @"\s", RegexOptions.None).Success ? "A '" + name + "' must not contain whitespace."
                                    : null);
                    });
                case "IDREFS":
                    // The pattern passes when the value holds at least one non-whitespace
                    // character, as in "a" or "a b".
                    return CacheDatatype(name, text =>
                    {
                        return Regex.Match(text, @"\S", RegexOptions.IgnoreCase).Success ? null
                                : "An IDREFS value must contain at least one non-whitespace character.";
                    });
                case "iri":
                case "iri-ref":
                    return CacheDatatype(name, text =>
                    {
                        // The mailto, tel and data schemes are checked only by their own patterns
                        // and return before the general URI check below.
                        if (text.StartsWith("mailto:", StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (!Html5Datatype.regexMailto.Match(text).Success)
                                return "Probably invalid e-mail format [" + text + "]";
                            return null;
                        }
                        if (text.StartsWith("tel:", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The pattern needs "+", a digit, then at least four digits, dots or
                            // hyphens, so "tel:+12345" passes and "tel:+1234" fails.
                            if (!Html5Datatype.regexTel.Match(text).Success)
                                return "Probably invalid telephone format [" + text + "]";
                            return null;
                        }
                        if (text.StartsWith("data:", StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (!Html5Datatype.regexData.Match(text).Success)
                                return "Invalid data URI format [" + text.Substring(0, Math.Min(64, text.Length)) + "]";
                            return null;
                        }
                        var test = text;
                        {
                            // Everything from the first '#' on is dropped before checking, so
                            // "page.html#top" is checked as "page.html", and "#top" is accepted at
                            // once.
                            int pos = test.IndexOf('#');
                            if (pos == 0) // i.e., just anchor reference
                                return null;
                            if (pos > 0)
                                test = test.Substring(0, pos);
                        }
                        {
                            var m = Html5Datatype.regexHttpIpv6.Match(test);
                            if (m.Success)
                            {
                                var ipv6 = m.Groups[1].Value;
                                IPAddress ipadr;
                                if (!IPAddress.TryParse(ipv6, out ipadr))
                                    return "'" + ipv6 + "' is not a valid IPv6 address.";
                                test = test.Replace("[" + ipv6 + "]", "example.net");
                            }
                        }
                        // "iri" requires an absolute URI while "iri-ref" also allows relative
                        // ones, so "page.html" passes as iri-ref but fails as iri.
                        if (!Uri.IsWellFormedUriString(test, name.Equals("iri", StringComparison.InvariantCultureIgnoreCase) ? UriKind.Absolute : UriKind.RelativeOrAbsolute))
                            return "'" + text.Substring(0, Math.Min(64, text.Length)) + "' is not a valid " + name + " address.";
                        return null;
                    });
                case "string":
                    return CacheDatatype(name, text => null);
                case "non-empty-string":
                    // Whitespace-only text such as " " passes; only empty or null text fails.
                    return CacheDatatype(name, text => String.IsNullOrEmpty(text) ? "'" + text + "' is not a valid " + name + "." : null);
                case "string-without-line-breaks":
                    // The excluded class covers characters 0x00 to 0x08, line feed and carriage
                    // return; tab (0x09) is still allowed.
                    return CacheDatatype(name, text => Regex.Match(text, @"^[^\x00-\x08\n\r]*$", RegexOptions.None).Success ? null : "'" + text + "' is not a valid " + name + ".");
                case "keylabellist":
                    // Single printable, non-space characters separated by whitespace: "a b c"
                    // passes, "ab" fails.
                    return CacheDatatype(name, text => Regex.Match(text, @"^[\x22-\x7E](\s+[\x22-\x7E])*$", RegexOptions.IgnoreCase).Success ? null : "'" + text + "' is not a valid " + name + ".");
                case "a-rel":
                    // Allows '#', which link-rel below does not; both take 2 to 128 characters,
                    // spaces included, so "nofollow noopener" passes.
                    return CacheDatatype(name, text => Regex.Match(text, @"^[a-z_.:/# 0-9-]{2,128}$", RegexOptions.IgnoreCase).Success ? null : "'" + text + "' is not a valid " + name + ".");
                case "link-rel":
                    return CacheDatatype(name, text => Regex.Match(text, @"^[a-z_.:/ 0-9-]{2,128}$", RegexOptions.IgnoreCase).Success ? null : "'" + text + "' is not a valid " + name + ".");
                case "meta-name":
                    // Four to 37 characters, so "author" passes and "og" fails.
                    return CacheDatatype(name, text => Regex.Match(text, @"^[a-z_.0-9-]{4,37}$", RegexOptions.IgnoreCase).Success ? null : "'" + text + "' is not a valid " + name + ".");
                case "mime-type":
                    return CacheDatatype(name, text => Html5Datatype.regexMime.Match(text).Success ? null : "'" + text + "' is not a valid " + name + ".");
                case "browsing-context":
                    // Empty text passes, as does any name not starting with '_'; "_blank" fails
                    // here.
                    return CacheDatatype(name, text => String.IsNullOrEmpty(text) || !text.StartsWith("_") ? null : "Browsing context name started with the underscore.");
                case "browsing-context-or-keyword":
                    // Empty names, the four keywords and names that do not start with '_' pass.
                    return CacheDatatype(name, text => Regex.Match(text, @"^(|_(?:blank|self|top|parent)|[^_].*)$", RegexOptions.IgnoreCase).Success ? null : "Reserved keyword '" + text + "' used.");
                case "hash-name":
                    // "#main" passes, and so does a lone "#".
                    return CacheDatatype(name, text => text.StartsWith("#") ? null : "A hash-name reference must start with #");
                case "integer":
                    // An optional minus then digits; "-0" passes and "+1" fails.
                    return CacheDatatype(name, text => Regex.Match(text, @"^-?\d+$", RegexOptions.None).Success ? null : "'" + text + "' is not a valid " + name + " number.");
                case "integer-non-negative":
                    return CacheDatatype(name, text => Regex.Match(text, @"^\d+$", RegexOptions.None).Success ? null : "'" + text + "' is not a valid " + name + " number.");
                case "integer-positive":
                    // Leading zeros are allowed but a nonzero digit is required, so "007" passes
                    // and "000" fails.
                    return CacheDatatype(name, text => Regex.Match(text, @"^0*[1-9]\d*$", RegexOptions.None).Success ? null : "'" + text + "' is not a valid " + name + " number.");
                case "float":
                    // Forms such as "3", "3." and "-.5" pass; a lone "." fails and no exponent is
                    // accepted.
                    return CacheDatatype(name, text => Regex.Match(text, @"^-?((\.\d+)|(\d+(\.\d*)?))$", RegexOptions.None).Success ? null : "'" + text + "' is not a valid " + name + " number.");
                case "float-non-negative":
                    return CacheDatatype(name, text => Regex.Match(text, @"^(\.\d+|\d+(\.\d*)?)$", RegexOptions.None).Success ? null : "'" + text + "' is not a valid " + name + " number.");
                case "float-positive":
                    // A nonzero digit must appear before or after the point: "0.01" passes, "0.0"
                    // and "0" fail.
                    return CacheDatatype(name, text => Regex.Match(text, @"^0*((\.0*[1-9]\d*)|([1-9]\d*(\.\d*)?))$", RegexOptions.None).Success ? null : "'" + text + "' is not a valid " + name + " number.");
                case "float-exp":
                    // The exponent takes only a lowercase 'e', so "1.5e-3" passes and "1.5E3"
                    // fails; ".5" also fails because digits are needed before the point.
                    return CacheDatatype(name, text => Regex.Match(text, @"^-?\d+(\.\d+)?(e-?\d+)?$", RegexOptions.None).Success ? null : "'" + text + "' is not a valid " + name + " number.");
                case "float-exp-positive":
                    // "0.5e2" passes through the second alternative; "0.0e1" fails because no
                    // nonzero digit appears.
                    return CacheDatatype(name, text => Regex.Match(text, @"^(0*[1-9]\d*(\.\d+)?|\d+\.0*[1-9]\d*)(e-?\d+)?$", RegexOptions.None).Success ? null : "'" + text + "' is not a valid " + name + " number.");
                case "circle":
                    // Two optionally negative numbers then a non-negative third: "10,20,5" passes
                    // and "10,20,-5" fails.
                    return CacheDatatype(name, text => Regex.Match(text, @"^-?\d+,-?\d+,\d+$", RegexOptions.None).Success ? null : "'" + text + "' is not a valid " + name + " number.");
                case "rectangle":
                    return CacheDatatype(name, text =>
                    {
                        // The first number must be less than the third and the second less than
                        // the fourth, so "0,0,10,10" passes and "10,0,0,10" fails.
                        var m = Regex.Match(text.Trim(), @"^(-?\d{1,9}),(-?\d{1,9}),(-?\d{1,9}),(-?\d{1,9})$", RegexOptions.None);
                        // Parsing happens only after a match, and nine digits at most always fit in
                        // an int.
                        return m.Success && int.Parse(m.Groups[1].Value) < int.Parse(m.Groups[3].Value) && int.Parse(m.Groups[2].Value) < int.Parse(m.Groups[4].Value) ? null : "'" + text + "' is not a valid list of integers for a " + name + ".";
                    });
                case "polyline":
                    // At least three pairs and a whole number of pairs: six or eight numbers pass,
                    // four or seven fail.
                    return CacheDatatype(name, text => Regex.Match(text, @"^(-?\d+,){5}-?\d+(,-?\d+,-?\d+)*$", RegexOptions.None).Success ? null : "'" + text + "' is not a valid list of integers for a " + name + ".");
                case "pattern":
                    return CacheDatatype(name, text =>
                    {
                        try
                        {
                            // Building and running the wrapped pattern against an empty string
                            // surfaces syntax errors as exceptions, so "[" is reported as invalid
                            // while its match result is ignored.
                            Regex.Match("", @"^(?:" + text + ")$");
                            return null;
                        }
                        catch (Exception)
                        {
                            return "Invalid regex pattern.";
                        }
                    });
                case "date":
                case "datetime":
                case "datetime-local":
                case "datetime-tz":
                case "date-or-time":
                case "date-or-time-content":
                case "email-address":
                case "email-address-list":
                case "functionbody":
                case "language":
                case "month":
                case "refresh":
                case "time":
                case "week":
                    // These names get the same accept-anything check as the default case.
                    return CacheDatatype(name, text => null);
                default:
                    // Any other name, including a misspelled one, is cached under that name with a
                    // check that accepts all text.
                    return CacheDatatype(name, text => null);
            }
        }
    }
}
