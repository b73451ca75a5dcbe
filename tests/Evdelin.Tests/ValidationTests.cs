/*
 * Runs whole validations through the main window against a local SchemaServer: DTD and entity
 * caching, where errors are filed, missing DTDs and the download switch, and each schema kind.
 * Documents are written as local files while DTDs and schemas are served, so server.requests lists
 * each fetch the program made. Validate flattens the results tree into "root | entry" strings.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Evdelin.Tests {
	public sealed class ValidationTests {
		/// <summary>Types the addresses in the main window, clicks Validate and gives each result as "root | entry".</summary>
		static string[] Validate(MainForm form, string address, string schema= "") {
			form.Controls.Find("textBoxAddress", true)[0].Text= address;
			form.Controls.Find("textBoxSchema", true)[0].Text= schema;
			((Button)form.Controls.Find("buttonValidate", true)[0]).PerformClick();
			TreeView tree= (TreeView)form.Controls.Find("treeViewResults", true)[0];
			return tree.Nodes.Cast<TreeNode>().SelectMany(root => root.Nodes.Cast<TreeNode>().Select(node => root.Text+" | "+node.Text)).ToArray();
		}

		static string Cache(string folder, string address) {
			return Path.Combine(Application.StartupPath, "cache", folder, address.Substring("http://".Length));
		}

		[Fact]
		public void DtdAndEntityAreDownloadedOnceToTheCache() {
			using (SchemaServer server= new SchemaServer())
			using (MainForm form= new MainForm()) {
				form.Show();
				string dtd= server.Write("doc.dtd", "<!ELEMENT doc (title)>\n<!ELEMENT title (#PCDATA)>\n<!ENTITY % names SYSTEM \"names.ent\">\n%names;\n");
				server.Write("names.ent", "<!ENTITY author \"Ann\">\n");
				string document= server.Write("doc.xml", "<!DOCTYPE doc SYSTEM \""+dtd+"\">\n<doc><title>&author;</title>\n<extra/></doc>", false);
				// The error is on the third line, since the DOCTYPE takes the first and
				// <doc><title> the second; &author; is declared in names.ent, so only extra fails.
				string error= document+" | DTD DTD line 3: The 'extra' element is not declared.";
				Assert.Contains(error, Validate(form, document));
				Assert.Contains(error, Validate(form, document));
				// The dotted path climbs past the server root and back into the folder, which
				// normalises to the same doc.dtd, so it must not be fetched again.
				Validate(form, server.Write("dotted.xml", "<!DOCTYPE doc SYSTEM \""+server.root+"a/../../../../"+Path.GetFileName(server.folder)+"/doc.dtd\">\n<doc/>", false));
				Assert.Equal(new[] { "doc.dtd", "names.ent" }, server.requests);
				Assert.True(File.Exists(Cache("http", dtd)));
			}
		}

		[Fact]
		public void ErrorInCachedDtdIsReportedUnderItsAddress() {
			using (SchemaServer server= new SchemaServer())
			using (MainForm form= new MainForm()) {
				form.Show();
				string dtd= server.Write("bad.dtd", "<!ELEMENT doc EMPTY>\n<!ELEMENT>\n");
				string[] results= Validate(form, server.Write("doc.xml", "<!DOCTYPE doc SYSTEM \""+dtd+"\">\n<doc/>", false));
				// The malformed second line of bad.dtd is filed under the DTD's own address as XML
				// OTHER, and it is the only entry.
				Assert.StartsWith(dtd+" | XML OTHER line 2: ", Assert.Single(results));
			}
		}

		[Fact]
		public void MissingDtdIsReportedThenNotAvailableAndNotDownloadedWhenUnchecked() {
			using (SchemaServer server= new SchemaServer())
			using (MainForm form= new MainForm()) {
				form.Show();
				string dtd= server.root+"missing.dtd";
				string document= server.Write("doc.xml", "<!DOCTYPE doc SYSTEM \""+dtd+"\">\n<doc/>", false);
				// The 404 appears under the DTD address as HTTP LACK.
				Assert.Contains(dtd+" | HTTP LACK: The remote server returned an error: (404) Not Found.", Validate(form, document));
				// The second run does not ask the server again but reports the DTD as not
				// available, which the request list confirms.
				Assert.Contains(dtd+" | HTTP LACK: Schema not available", Validate(form, document));
				CheckBox download= (CheckBox)form.Controls.Find("checkBoxDownload", true)[0];
				download.Checked= false;
				try {
					Validate(form, server.Write("other.xml", "<!DOCTYPE doc SYSTEM \""+server.root+"other.dtd\">\n<doc/>", false));
				} finally {
					// canDownload is static, so it is restored even on failure, or later tests
					// would run with downloads off.
					download.Checked= true;
				}
				Assert.Equal(new[] { "missing.dtd" }, server.requests);
			}
		}

		[Fact]
		public void CompactSchemaChecksHtml5DatatypesAndEmbeddedRules() {
			using (SchemaServer server= new SchemaServer())
			using (MainForm form= new MainForm()) {
				form.Show();
				// The start pattern carries a Schematron rule, and size uses an HTML5 datatype
				// through the registered library.
				string schema= server.Write("doc.rnc", "namespace sch = \"http://www.ascc.net/xml/schematron\"\ndatatypes h = \"http://whattf.org/datatype-draft\"\n"
					+"start = [ sch:rule [ context = \"doc\" sch:assert [ test = \"title\" \"A doc needs a title.\" ] ] ]\n"
					+"  element doc { attribute size { h:integer-positive }, element title { text }? }\n");
				// size="0" is not a positive integer and title is missing, giving one finding each
				// from RELAX NG and Schematron.
				string document= server.Write("doc.xml", "<doc size=\"0\"/>", false);
				string[] results= Validate(form, document, schema);
				Assert.Contains(document+" | RELAX NG RELAXNG line 1: Invalid attribute value is found. Value = '0'", results);
				Assert.Contains(document+" | Schematron SCHEMATRON: A doc needs a title.", results);
				// The compiled Schematron stylesheet is kept in cache/http~ under the schema's
				// path with an .xsl extension.
				Assert.True(File.Exists(Path.ChangeExtension(Cache("http~", schema), ".xsl")));
			}
		}

		[Theory]
		[InlineData("doc.rng", "<grammar xmlns=\"http://relaxng.org/ns/structure/1.0\" xmlns:sch=\"http://www.ascc.net/xml/schematron\"><start><element name=\"doc\">"
			+"<sch:rule context=\"doc\"><sch:assert test=\"title\">A doc needs a title.</sch:assert></sch:rule>"
			+"<optional><element name=\"title\"><text/></element></optional></element></start></grammar>",
			"<doc><title>t</title></doc>", "<doc/>", "Schematron SCHEMATRON: A doc needs a title.")]
		[InlineData("doc.sch", "<schema xmlns=\"http://www.ascc.net/xml/schematron\"><ns prefix=\"d\" uri=\"urn:d\"/><pattern name=\"p\">"
			+"<rule context=\"d:doc\"><report test=\"not(d:title)\">A doc needs a title.</report><assert test=\"@id\">A doc needs an id.</assert></rule></pattern></schema>",
			"<doc xmlns=\"urn:d\" id=\"a\"><title>t</title></doc>", "<doc xmlns=\"urn:d\"/>", "Schematron SCHEMATRON: A doc needs an id.")]
		[InlineData("vocabulary.rdfs", "<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\" xmlns:rdfs=\"http://www.w3.org/2000/01/rdf-schema#\">"
			+"<rdfs:Class rdf:about=\"http://example.org/terms/Book\"/><rdf:Property rdf:about=\"http://example.org/terms/title\"/></rdf:RDF>",
			"<Book xmlns=\"http://example.org/terms/\" title=\"t\"><title>t</title></Book>", "<Book xmlns=\"http://example.org/terms/\"><author/></Book>",
			"RDFS RDFS line 1: The 'http://example.org/terms/:author' element is not declared.")]
		public void SchemaReportsInvalidAndNothingForValid(string name, string schema, string valid, string invalid, string expected) {
			using (SchemaServer server= new SchemaServer())
			using (MainForm form= new MainForm()) {
				form.Show();
				string address= server.Write(name, schema);
				string document= server.Write("valid.xml", valid, false);
				// No DOCTYPE, so the DTD pass gives only "No DTD found."; equality with that
				// single entry shows the schema reports nothing for a valid document.
				Assert.Equal(new[] { document+" | DTD DTD line 1: No DTD found." }, Validate(form, document, address));
				document= server.Write("invalid.xml", invalid, false);
				Assert.Contains(document+" | "+expected, Validate(form, document, address));
			}
		}
	}
}
