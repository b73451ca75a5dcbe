/*
 * Loads one document into memory, from an http(s) address or a file path, and reads it with DTD
 * validation. Only when that read succeeds does it go on to the schema, chosen by extension: RELAX
 * NG in XML or compact syntax (each also given a Schematron pass), Schematron, or RDFS turned into
 * XSD. Every reader and transform shares one ValideXmlUrlResolver. Validate fills document and
 * documentUri, which each later pass reads afresh from memory, and Report files each finding in
 * the main window.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Xsl;
using Commons.Xml.Relaxng;
using Commons.Xml.Relaxng.Html;
using Commons.Xml.Relaxng.Rnc;

namespace Evdelin {
	/// <summary>Validates one document against its DTD, then against the schema given beside it.</summary>
	sealed class ValideManager {
		/// <summary>
		/// Category shown after the type in each entry; whether it counts as an error or a warning
		/// is the separate error flag.
		/// </summary>
		internal enum Severity { LACK, DTD, RELAXNG, RDFS, SCHEMATRON, OTHER }
		/// <summary>The Schematron implementation, beside Evdelin.exe as the other stylesheets.</summary>
		static readonly string schematron= Stylesheet("schematron.xsl");
		readonly ValideXmlUrlResolver resolver= new ValideXmlUrlResolver();
		readonly string address;
		string documentUri;
		byte[] document;
		static ValideManager() {
			// Registers the HTML5 datatype provider under its namespace before any pattern is
			// read, so schemas that declare that library can use its types.
			RelaxngMergedProvider.DefaultProvider[Html5Datatype.NAMESPACE]= Html5DatatypeProvider.Instance;
		}
		static string Stylesheet(string name) {
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
		}
		internal ValideManager(string address) {
			this.address= address;
		}
		/// <summary>Reports under its original http address an error raised inside a cached or compiled resource, any other under <paramref name="url"/>.</summary>
		void Report(string url, string source, string message, string type, int line, Severity severity, bool error) {
			// An error raised in a cached copy maps back to the address it was fetched from; when
			// the mapping leaves source as it was, the entry goes under url.
			string original= ValideXmlUrlResolver.CacheOriginalCompiledAddress(ValideXmlUrlResolver.CacheOriginalAddress(source));
			MainForm.mainForm.ValidationWarningEventGUI(original==source ? url : original, message, type, line>0 ? line.ToString() : "", severity, error);
		}
		void Report(string url, Exception ex, string type, Severity severity) {
			XmlException xml= ex as XmlException;
			XmlSchemaException schema= ex as XmlSchemaException;
			if (xml!=null) {
				Report(url, xml.SourceUri, xml.Message, type, xml.LineNumber, severity, true);
			} else if (schema!=null) {
				Report(url, schema.SourceUri, schema.Message, type, schema.LineNumber, severity, true);
			} else {
				Report(url, null, ex.Message, type, 0, severity, true);
			}
		}
		/// <summary>A reader on the document, its DTD and entities resolved through the cache.</summary>
		XmlReader Read(XmlReaderSettings settings) {
			// DTD parsing has to be turned on, since XmlReaderSettings prohibits it by default;
			// the resolver routes the DTD and its entities through the cache.
			settings.DtdProcessing= DtdProcessing.Parse;
			settings.XmlResolver= resolver;
			return XmlReader.Create(new MemoryStream(document), settings, documentUri);
		}
		/// <summary>Reads the document to its end, reporting what <paramref name="settings"/> validate.</summary>
		void ReadAll(XmlReaderSettings settings, string type, Severity severity) {
			// With a handler attached the reader reports each problem and goes on instead of
			// throwing at the first one; warnings come out orange, errors red.
			settings.ValidationEventHandler+= delegate(object sender, ValidationEventArgs e) {
				Report(address, e.Exception.SourceUri, e.Message, type, e.Exception.LineNumber, severity, e.Severity==XmlSeverityType.Error);
			};
			using (XmlReader reader= Read(settings)) {
				while (reader.Read()) {
				}
			}
		}
		internal void Validate(string schema) {
			try {
				if (address.StartsWith("http://") || address.StartsWith("https://")) {
					using (WebClient download= new WebClient()) {
						download.Headers.Add("User-Agent", ValideConnection.USER_AGENT);
						document= download.DownloadData(address);
					}
					documentUri= address;
				} else {
					document= File.ReadAllBytes(address);
					documentUri= new Uri(Path.GetFullPath(address)).AbsoluteUri;
				}
				XmlReaderSettings settings= new XmlReaderSettings();
				settings.ValidationType= ValidationType.DTD;
				ReadAll(settings, "DTD", Severity.DTD);
			} catch (Exception ex) {
				// the schema's readers would fail on the same document or DTD
				Report(address, ex, "XML", Severity.OTHER);
				// A failed download, file read or parse gives one XML OTHER entry, and the schema
				// step is skipped.
				return;
			}
			if (!String.IsNullOrEmpty(schema)) {
				try {
					ValidateSchema(schema);
				} catch (Exception ex) {
					Report(schema, ex, "Schema", Severity.OTHER);
				}
			}
		}
		void ValidateSchema(string schema) {
			Uri compiled= null;
			// Any other extension, including a differently cased one, leaves compiled null and
			// does nothing more.
			switch (Path.GetExtension(schema)) {
				case ".rng":
					using (XmlReader reader= XmlReader.Create(resolver.ResolveUri(null, schema).AbsoluteUri, new XmlReaderSettings { XmlResolver= resolver })) {
						ValidateRelaxng(RelaxngPattern.Read(reader, RelaxngMergedProvider.DefaultProvider, resolver));
					}
					compiled= resolver.ResolveSchematron(schema, schematron, Stylesheet("rng2sch.xsl"));
					break;
				case ".rnc":
					// Compact syntax is not XML, so it is read as text from the resolved URI's
					// local path, with its absolute URI as the base for relative references.
					Uri cached= resolver.ResolveUri(null, schema);
					using (StreamReader reader= new StreamReader(cached.LocalPath)) {
						ValidateRelaxng(RncParser.ParseRnc(reader, null, cached.AbsoluteUri));
					}
					compiled= resolver.ResolveSchematron(schema, schematron, "rnc2sch");
					break;
				case ".sch":
					compiled= resolver.ResolveSchematron(schema, schematron, null);
					break;
				case ".rdfs":
					Uri xsd= resolver.ResolveRdfs(schema, Stylesheet("rdfs2xsd.xsl"));
					if (xsd!=null) {
						XmlReaderSettings settings= new XmlReaderSettings();
						settings.ValidationType= ValidationType.Schema;
						settings.Schemas.XmlResolver= resolver;
						// A null target namespace takes the one declared in the XSD, and the set's
						// resolver serves the XSD and its imports.
						settings.Schemas.Add(null, xsd.AbsoluteUri);
						ReadAll(settings, "RDFS", Severity.RDFS);
					}
					break;
			}
			if (compiled!=null) {
				XslCompiledTransform transform= new XslCompiledTransform();
				transform.Load(compiled.AbsoluteUri);
				StringWriter messages= new StringWriter();
				using (XmlReader reader= Read(new XmlReaderSettings())) {
					transform.Transform(reader, null, messages);
				}
				// Each non-blank line of the transform's output is one error without a line
				// number; Trim also drops a trailing \r.
				foreach (string message in messages.ToString().Split('\n')) {
					if (message.Trim()!="")
						Report(address, null, message.Trim(), "Schematron", 0, Severity.SCHEMATRON, true);
				}
			}
		}
		/// <summary>Reports each invalid node that <paramref name="pattern"/> finds, and goes on.</summary>
		void ValidateRelaxng(RelaxngPattern pattern) {
			pattern.XmlResolver= resolver;
			pattern.Compile();
			using (RelaxngValidatingReader reader= new RelaxngValidatingReader(Read(new XmlReaderSettings()), pattern)) {
				reader.InvalidNodeFound+= delegate(XmlReader source, string message) {
					Report(address, source.BaseURI, message, "RELAX NG", ((IXmlLineInfo)source).LineNumber, Severity.RELAXNG, true);
					return true;
				};
				while (reader.Read()) {
				}
			}
		}
	}
}
