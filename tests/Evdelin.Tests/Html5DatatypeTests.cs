/*
 * Looks up named datatypes from the HTML5 provider and checks that each parses its accepted value
 * back unchanged and throws RelaxngException on the rejected one, such as "0" for
 * float-exp-positive.
 */
using Commons.Xml.Relaxng;
using Commons.Xml.Relaxng.Html;
using Xunit;

namespace Evdelin.Tests {
	public sealed class Html5DatatypeTests {
		[Theory]
		[InlineData("IDREFS", "a", " ")]
		[InlineData("browsing-context-or-keyword", "_blank", "_foo")]
		[InlineData("float-non-negative", "1.5", "-1")]
		[InlineData("float-exp-positive", "2e-3", "-5")]
		[InlineData("float-exp-positive", "0.5e3", "0")]
		[InlineData("keylabellist", "a b", "ab")]
		public void AcceptsAndRejects(string name, string accepted, string rejected) {
			RelaxngDatatype datatype= Html5DatatypeProvider.Instance.GetDatatype(name, Html5Datatype.NAMESPACE, null);
			Assert.Equal(accepted, datatype.Parse(accepted, null));
			Assert.Throws<RelaxngException>(() => datatype.Parse(rejected, null));
		}
	}
}
