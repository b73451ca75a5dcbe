using System;
using System.Text.RegularExpressions;
using System.Xml;

namespace Commons.Xml.Relaxng.Html
{
    /// <summary>Represent a datatype class defined in html5.rng schema.
    /// </summary>
    public abstract class Html5Datatype : RelaxngDatatype
    {
        public const string NAMESPACE = "http://whattf.org/datatype-draft";

        /// <summary>
        /// A data URI may leave out the MIME type and charset, but needs either a ";base64," block
        /// or a "," followed by printable ASCII. The pattern has no end anchor, so only the start
        /// of the value is checked.
        /// </summary>
        public static readonly Regex regexData = new Regex("^data:"
                + "(?:[a-z]{4,11}/[a-z_0-9.+-]{1,64})?" // mimeType
                + "(?:;charset=[a-z_0-9-]{3,16})?" // charset
                + "(?:;base64,[a-z0-9+/]+|,[\\x21-\\x7E]+)", // text
                RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// The top-level type must be one of the listed names or an "x-" prefix, with a subtype of
        /// 1 to 128 characters.
        /// </summary>
        public static readonly Regex regexMime = new Regex("^(?:application|audio|example|image|message|model|multipart|text|video|x-[a-z_0-9.+-]{1,64})/[a-z_0-9.+-]{1,128}?$",
                RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        public static readonly Regex regexMailto = new Regex("^mailto:[\\x22-\\x7E]+@[\\x22-\\x7E]+$",
                RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// A '+' and a digit are required, then at least four more digits, dots or hyphens.
        /// </summary>
        public static readonly Regex regexTel = new Regex("^tel:[+][0-9][0-9.-]{4,}$",
                RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Group 1 holds the bracketed host of 3 to 39 hex digits and colons, and the caller reads
        /// it.
        /// </summary>
        public static readonly Regex regexHttpIpv6 = new Regex("^https?://\\[([0-9:A-F]{3,39})\\]", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public override string NamespaceURI { get { return NAMESPACE; } }
        protected void Error(string message)
        {
            // Failures are raised as RelaxngException, so every datatype error surfaces as a
            // validation error.
            throw new RelaxngException(message);
        }

    }

    /// <summary>An implementation of Html5Datatype simple datatype.
    /// </summary>
    class Html5DatatypeSimple : Html5Datatype
    {

        /// <summary>Name of the datatype.</summary>
        protected string name;

        /// <summary>An errors checker for when lexical exceptions are found. Receive the text to validate and return an empty string when no error occured, or a error detail string.</summary>
        protected Func<string, string> simpleParse;

        protected internal Html5DatatypeSimple(string name, Func<string, string> simpleParse)
        {
            this.name = name;
            this.simpleParse = simpleParse;
        }

        public override string Name { get { return name; } }

        public override object Parse(string text, XmlReader reader)
        {
            // A null or empty result means the text is valid. The text is returned unchanged as
            // the parsed value.
            var error = simpleParse(text);
            if (!String.IsNullOrEmpty(error))
                Error(error);
            return text;
        }
    }

}
