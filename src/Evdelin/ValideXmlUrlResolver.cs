/*
 * Maps schema, DTD and stylesheet references to a disk cache under the startup folder, downloading
 * missing http(s) resources on demand. Raw downloads sit under cache/http/ at a path mirroring
 * host and path, and compiled results (RDFS to XSD, Schematron to XSL) sit under cache/http~/. The
 * three resolve methods compute a cache path, return it if present, and otherwise download and,
 * where needed, compile it while holding one static lock. Failures are reported through the main
 * form's message and warning events instead of being thrown.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Xsl;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;

namespace Evdelin {
	
	sealed class ValideXmlUrlResolver : XmlUrlResolver {
		/// <summary>
		/// Replaces each of '|', '*' and '?' with its %XX escape so a URL can serve as a file path;
		/// for example 'a?b' becomes 'a%3Fb'.
		/// </summary>
		public static string EscapeFilename(string filename) {
			foreach (char escape in invalidChars) {
				filename= filename.Replace(escape.ToString(), Uri.HexEscape(escape));
			}
			
			return filename;
		}
		
		/// <summary>
		/// DownloadSchema writes a marker like this for a 403, 404 or 410 response; all three are
		/// 10 characters long, which is how ResolveUri recognises a cached failure.
		/// </summary>
		private const string Schema404= "<!--404-->";
		/// <summary>
		/// When false, DownloadSchema returns the cache path without fetching, even if no file
		/// exists there.
		/// </summary>
		internal static bool canDownload= true;
		private static readonly string rootCache= Application.StartupPath+Path.DirectorySeparatorChar+"cache"+Path.DirectorySeparatorChar+"http"+Path.DirectorySeparatorChar;
		private static readonly string rootCacheCompiled= Application.StartupPath+Path.DirectorySeparatorChar+"cache"+Path.DirectorySeparatorChar+"http~"+Path.DirectorySeparatorChar;
		private static readonly char[] invalidChars= new char[] { '|', '*', '?' };
		/// <summary>
		/// Static, so every instance shares one lock and only one download or compilation runs at a
		/// time.
		/// </summary>
		private static readonly object mutex= new object();
		internal Uri forcedBaseUrl;
		public override Uri ResolveUri(Uri baseUri, string relativeUri) {
			if (relativeUri.StartsWith("file://")) {
				Uri file= new Uri(relativeUri, UriKind.Absolute);
				string local= file.LocalPath;
				if (File.Exists(local)) {
					return file;
				}
				lock (mutex) {
					return DownloadSchema(CacheOriginalAddress(local), local);
				}
			} else if (relativeUri.StartsWith("http://") || relativeUri.StartsWith("https://")) {
				string absolute= new Uri(relativeUri).AbsoluteUri;
				string fileName= rootCache+EscapeFilename(absolute.Substring(absolute.IndexOf("://")+"://".Length));
				if (Path.GetFileName(fileName) == "") {
					fileName= fileName+"default.evdelin.xml";
				}
				FileInfo info= new FileInfo(fileName);
				if (info.Exists) {
					// A cached file exactly the marker's length counts as a recorded missing
					// resource: a warning is raised, but the marker file is still returned.
					if (info.Length == Schema404.Length) {
						MainForm.mainForm.ValidationWarningEventGUI(relativeUri, "Schema not available", "HTTP", "", ValideManager.Severity.LACK, false);
					}
					return new Uri(fileName);
				}
				lock (mutex) {
					 return DownloadSchema(relativeUri, fileName);
				}
			} else if (relativeUri.StartsWith("-//") || relativeUri.EndsWith("//EN") || relativeUri.StartsWith("+//")) {
				return base.ResolveUri(baseUri, relativeUri);
			} else if (baseUri!=null && baseUri.LocalPath.StartsWith(rootCache)) {
				string rel= Path.GetDirectoryName(baseUri.LocalPath)+Path.DirectorySeparatorChar+relativeUri;
				if (File.Exists(rel)) {
					return new Uri(rel);
				}
				lock (mutex) {
					return DownloadSchema(CacheOriginalAddress(rel), rel);
				}
			} else if (baseUri!=null && baseUri.LocalPath.StartsWith(rootCacheCompiled)) {
				string rel= Path.GetDirectoryName(baseUri.LocalPath)+Path.DirectorySeparatorChar+relativeUri;
				// References from a compiled file are redirected to the same relative place in the
				// raw cache tree before lookup or download.
				rel= rel.Replace(rootCacheCompiled, rootCache);
				if (File.Exists(rel)) {
					return new Uri(rel);
				}
				lock (mutex) {
					return DownloadSchema(CacheOriginalAddress(rel), rel);
				}
			}
			return base.ResolveUri(baseUri, relativeUri);
		}
		internal static string CacheOriginalAddress(string localAddress) {
			if (String.IsNullOrEmpty(localAddress))
				return localAddress;
			Uri uri= new Uri(localAddress);
			if (uri.IsFile || uri.IsUnc) {
				if (uri.LocalPath.Contains(rootCache)) {
					return new Uri("http://"+uri.LocalPath.Substring(rootCache.Length).Replace('\\', '/')).AbsoluteUri;
				}
			}
			return localAddress;
		}
		internal static string CacheOriginalCompiledAddress(string localAddress) {
			if (String.IsNullOrEmpty(localAddress))
				return localAddress;
			Uri uri= new Uri(localAddress);
			if (uri.IsFile || uri.IsUnc) {
				if (uri.LocalPath.Contains(rootCacheCompiled)) {
					return new Uri("http://"+uri.LocalPath.Substring(rootCacheCompiled.Length).Replace('\\', '/')).AbsoluteUri;
				}
			}
			return localAddress;
		}
		internal Uri ResolveRdfs(string relativeUri, string precompile) {
			if (relativeUri.StartsWith("http://")) {
				string address= new Uri(relativeUri).AbsoluteUri.Substring("http://".Length);
				// The compiled path uses the unescaped address with backslashes and a .xsd
				// extension, so 'example.org/ns/v.rdf' becomes http~\example.org\ns\v.xsd.
				string fileNameCompiled= rootCacheCompiled+Uri.UnescapeDataString(address.Replace('/','\\'));
				if (Path.GetFileName(fileNameCompiled) == "") {
					fileNameCompiled= fileNameCompiled+"default.evdelin.xsd";
				} else {
					fileNameCompiled= Path.ChangeExtension(fileNameCompiled, ".xsd");
				}
				if (File.Exists(fileNameCompiled)) {
					return new Uri(fileNameCompiled);
				}
				string fileName= rootCache+EscapeFilename(address);
				if (Path.GetFileName(fileName) == "") {
					fileName= fileName+"default.evdelin.xml";
				}
				lock (mutex) {
					return RdfsToXsd(DownloadSchema(relativeUri, fileName), precompile, fileNameCompiled, relativeUri);
				}
			} else {
				return base.ResolveUri(null, relativeUri);
			}
		}
		/// <summary>
		/// Applies the precompile stylesheet to the downloaded RDFS and stores the result at
		/// fileNameCompiled. If any step throws, it reports the error, removes partial files and
		/// returns null.
		/// </summary>
		private Uri RdfsToXsd(Uri rdfs, string precompile, string fileNameCompiled, string originalUri) {
			if (File.Exists(fileNameCompiled)) {
				return new Uri(fileNameCompiled);
			}
			MainForm.mainForm.GeneralMessageEventGUI("Compile RDFS to XSD ["+originalUri+"]"+"\n");
			XmlReader reader= null;
			XmlWriter writer= null;
			
			XmlReaderSettings settings= new XmlReaderSettings();
			settings.CloseInput= true;
			settings.DtdProcessing= DtdProcessing.Parse;
			// Entities and includes in the source resolve through this same resolver, so they also
			// go through the cache.
			settings.XmlResolver= this;
			string outTemp = "";
			bool error= false;
			try {
				string directory= Path.GetDirectoryName(fileNameCompiled);
				if (!Directory.Exists(directory)) {
					Directory.CreateDirectory(directory);
				}
				reader= XmlReader.Create(rdfs.AbsoluteUri, settings);
				XslCompiledTransform pre= new XslCompiledTransform();
				pre.Load(precompile, new XsltSettings(), this);
				// Output goes to a temporary file and is moved to the cached name only after both
				// streams close, so a failed transform leaves no half-written file there.
				outTemp= Path.GetTempFileName();
				writer= XmlWriter.Create(outTemp);
				pre.Transform(reader, null, writer, this);
				writer.Close(); writer= null;
				reader.Close(); reader= null;
				File.Move(outTemp, fileNameCompiled);
			} catch (Exception ex) {
				error= true;
				MainForm.mainForm.ValidationWarningEventGUI(originalUri, ex.Message, "RDFS", "", ValideManager.Severity.RDFS, false);
			} finally {
				if (reader!=null)
					reader.Close();
				if (writer!=null)
					writer.Close();
			}
			
			if (error) {
				try {
					if (File.Exists(fileNameCompiled)) {
						File.Delete(fileNameCompiled);
					}
					if (File.Exists(outTemp)) {
						File.Delete(outTemp);
					}
				} catch (Exception ex2) {
					MainForm.mainForm.GeneralMessageEventGUI(ex2.Message+" ["+originalUri+"]"+"\n");
				}
				MainForm.mainForm.GeneralMessageEventGUI("Error when compiling RDFS to XSD ["+originalUri+"]"+"\n");
				return null;
			}
			Application.DoEvents();
			return new Uri(fileNameCompiled);
		}

		/// <summary>
		/// Schematron counterpart of ResolveRdfs: the compiled stylesheet gets an .xsl extension,
		/// and a missing one is built by downloading the source and calling CompileSchematron.
		/// </summary>
		internal Uri ResolveSchematron(string relativeUri, string schematronImplementation, string precompile) {
			if (relativeUri.StartsWith("http://")) {
				string address= new Uri(relativeUri).AbsoluteUri.Substring("http://".Length);
				string fileNameCompiled= rootCacheCompiled+Uri.UnescapeDataString(address.Replace('/','\\'));
				if (Path.GetFileNameWithoutExtension(fileNameCompiled) == "") {
					fileNameCompiled= fileNameCompiled+"default.evdelin.xsl";
				} else {
					fileNameCompiled= Path.ChangeExtension(fileNameCompiled, ".xsl");
				}
				if (File.Exists(fileNameCompiled)) {
					return new Uri(fileNameCompiled);
				}
				string fileName= rootCache+EscapeFilename(address);
				if (Path.GetFileName(fileName) == "") {
					fileName= fileName+"default.evdelin.xml";
				}
				lock (mutex) {
					return CompileSchematron(DownloadSchema(relativeUri, fileName), schematronImplementation, precompile, fileNameCompiled, relativeUri);
				}
			} else {
				return base.ResolveUri(null, relativeUri);
			}
		}
		
		/// <summary>
		/// Extracts Schematron rules embedded in a RELAX NG compact schema by regex and wraps them
		/// in a Schematron schema document.
		/// </summary>
		public static string RncToSchematron(string rnc) {
			// Joins string literals split across lines by the '~' continuation operator, so "ab",
			// a line break, ~ and "cd" become "abcd".
			rnc= Regex.Replace(rnc, @"[""'][ \t]*[\r\n]\s*~\s*[""']", "");
			
			StringBuilder schema= new StringBuilder("<schema xmlns=\"http://www.ascc.net/xml/schematron\">\n");
			string nsSCH= "";
			
			// Unnamed groups are numbered before the named group st, so Groups[1] is the prefix
			// and Groups[2] the URI. Declaring the Schematron namespace sets the prefix that rule
			// and assert names must carry.
			MatchCollection matches= Regex.Matches(rnc,
				@"\bnamespace\s+(\w+)\s*=\s*(?<st>[""'])(.+?)\k<st>");
			foreach (Match ns in matches) {
				schema.AppendLine("<ns prefix=\""+ns.Groups[1].Value+"\" uri=\""+ns.Groups[2].Value+"\"/>");
				if (ns.Groups[2].Value == "http://www.ascc.net/xml/schematron") {
					nsSCH= ns.Groups[1].Value+':';
				}
			}
			schema.AppendLine("<pattern name=\"schematron\">");
			
			// Each match is a rule following '[' or ']': group 1 is the context, 2 is assert or
			// report, 3 is the test and 4 is the message; with no Schematron prefix declared,
			// unprefixed names match.
			matches= Regex.Matches(rnc,
				@"[\[\]]\s*"+nsSCH+@"rule\s*\[\s*context\s*=\s*(?<st>[""'])(.*?)\k<st>\s+"+nsSCH+@"(assert|report)\s*\[\s*test\s*=\s*(?<st>[""'])(.*?)\k<st>\s+(?<st>[""'])(.*?)\k<st>\s*\]");
			foreach (Match rule in matches) {
				schema.AppendLine("<rule context=\""+rule.Groups[1].Value+"\">\n<"+rule.Groups[2].Value+" test=\""+rule.Groups[3].Value+"\">\n"+rule.Groups[4].Value+"\n</"+rule.Groups[2].Value+">\n</rule>");
			}
			schema.AppendLine("</pattern>\n</schema>");
			return schema.ToString();
		}
		/// <summary>
		/// Turns the download into Schematron, transforms it with the schematronImplementation
		/// stylesheet into XSL and stores it at fileNameCompiled; on failure it reports, deletes
		/// partial files and returns null.
		/// </summary>
		private Uri CompileSchematron(Uri schematron, string schematronImplementation, string precompile, string fileNameCompiled, string originalUri) {
			if (File.Exists(fileNameCompiled)) {
				return new Uri(fileNameCompiled);
			}
			MainForm.mainForm.GeneralMessageEventGUI("Compile Schematron to XSL ["+originalUri+"]"+"\n");
			XmlReader reader= null;
			XmlWriter writer= null;
			
			XmlReaderSettings settings= new XmlReaderSettings();
			settings.CloseInput= true;
			settings.DtdProcessing= DtdProcessing.Parse;
			settings.XmlResolver= this;
			string outTemp= "";
			bool error= false;
			try {
				string directory= Path.GetDirectoryName(fileNameCompiled);
				if (!Directory.Exists(directory)) {
					Directory.CreateDirectory(directory);
				}
				XslCompiledTransform pre;
				// There are three input modes: 'rnc2sch' extracts rules from compact-syntax text,
				// another non-empty precompile runs an extraction stylesheet first, and an empty
				// one reads the download directly as Schematron.
				if (precompile == "rnc2sch") {
					MainForm.mainForm.GeneralMessageEventGUI("Extract Schematron from Relax NG compact syntax"+"\n");
					// Reads the text from the local path ResolveUri returns, as ISO-8859-1 unless
					// a byte order mark indicates otherwise.
					StreamReader readerRnc= new StreamReader(ResolveUri(null, schematron.AbsoluteUri).LocalPath, Encoding.GetEncoding("ISO-8859-1"), true);
					reader= XmlReader.Create(new StringReader(RncToSchematron(readerRnc.ReadToEnd())));
					readerRnc.Close();
				} else {
					reader= XmlReader.Create(schematron.AbsoluteUri, settings);
					if (!String.IsNullOrEmpty(precompile)) {
						MainForm.mainForm.GeneralMessageEventGUI("Extract Schematron with ["+precompile+"]"+"\n");
						pre= new XslCompiledTransform();
						pre.Load(precompile, new XsltSettings(true, false), this);
						StringBuilder sb= new StringBuilder();
						writer= XmlWriter.Create(sb);
						pre.Transform(reader, null, writer, this);
						writer.Close(); writer= null;
						reader.Close();
						// The extracted Schematron, held in memory, replaces the original reader
						// as input to the final transform.
						reader= XmlReader.Create(new StringReader(sb.ToString()));
					}
				}
				pre= new XslCompiledTransform();
				pre.Load(schematronImplementation, new XsltSettings(), this);
				outTemp= Path.GetTempFileName();
				writer= XmlWriter.Create(outTemp);
				pre.Transform(reader, null, writer, this);
				writer.Close(); writer= null;
				reader.Close(); reader= null;
				File.Move(outTemp, fileNameCompiled);
			} catch (Exception ex) {
				error= true;
				MainForm.mainForm.ValidationWarningEventGUI(originalUri, ex.Message, "Schematron", "", ValideManager.Severity.SCHEMATRON, false);
			} finally {
				if (reader!=null)
					reader.Close();
				if (writer!=null)
					writer.Close();
			}
			
			if (error) {
				try {
					if (File.Exists(fileNameCompiled)) {
						File.Delete(fileNameCompiled);
					}
					if (File.Exists(outTemp)) {
						File.Delete(outTemp);
					}
				} catch (Exception ex2) {
					MainForm.mainForm.GeneralMessageEventGUI(ex2.Message+" ["+originalUri+"]"+"\n");
				}
				MainForm.mainForm.GeneralMessageEventGUI("Error when compiling Schematron to XSL ["+originalUri+"]"+"\n");
				return null;
			}
			Application.DoEvents();
			return new Uri(fileNameCompiled);
		}
		/// <summary>
		/// Fetches address into fileName and returns fileName's URI whether the download succeeded,
		/// failed or was skipped; callers hold mutex around it.
		/// </summary>
		private static Uri DownloadSchema(string address, string fileName) {
			System.Threading.Thread.Sleep(100);
			if (File.Exists(fileName) || !canDownload) {
				return new Uri(fileName);
			}
			WebClient download= null;
			string outTemp= "";
			try {
				string directory= Path.GetDirectoryName(fileName);
				if (!Directory.Exists(directory)) {
					// A file with the directory's name would make CreateDirectory fail, so it is
					// reported with a specific message.
					if (File.Exists(directory)) {
						throw new IOException("The cache directory could not be created because a file with the same name already exists ["+directory+']');
					}
					Directory.CreateDirectory(directory);
				}
				download= new WebClient();
				download.Headers.Add("User-Agent", ValideConnection.USER_AGENT);
				download.Headers.Add("Accept", "application/xml-dtd;q=1.0,application/xml;q=1.0,application/xml-external-parsed-entity;q=0.9,text/xml;q=0.8,text/xml-external-parsed-entity;q=0.7,*/*;q=0.1");
				outTemp= Path.GetTempFileName();
				MainForm.mainForm.GeneralMessageEventGUI("Download resource to cache ["+address+"]"+"\n");
				// Downloading to a temporary file and moving it afterwards keeps a partial
				// download from appearing at the cache path.
				download.DownloadFile(address, outTemp);
				Application.DoEvents();
				File.Move(outTemp, fileName);
				MainForm.mainForm.GeneralMessageEventGUI("Download complete"+"\n");
			} catch (WebException httpEx) {
				if (File.Exists(fileName)) {
					File.Delete(fileName);
				}
				if (File.Exists(outTemp)) {
					File.Delete(outTemp);
				}
				// For 403, 404 and 410 a marker such as '<!--404-->' is cached in place of the
				// resource, so later lookups warn instead of downloading again. Other failures
				// leave no file, so the download is tried again later.
				if (httpEx.Status==WebExceptionStatus.ProtocolError) {
					switch (((HttpWebResponse)httpEx.Response).StatusCode) {
						case HttpStatusCode.Forbidden :
						case HttpStatusCode.NotFound :
						case HttpStatusCode.Gone : {
							File.WriteAllText(fileName, "<!--"+(int)((HttpWebResponse)httpEx.Response).StatusCode+"-->");
							break;
						}
					}
				}
				MainForm.mainForm.ValidationWarningEventGUI(address, httpEx.Message, "HTTP", "", ValideManager.Severity.LACK, false);
				MainForm.mainForm.GeneralMessageEventGUI(httpEx.Message+" ["+address+"]"+"\n");
			} catch (Exception ex) {
				if (File.Exists(fileName)) {
					File.Delete(fileName);
				}
				if (File.Exists(outTemp)) {
					File.Delete(outTemp);
				}
				MainForm.mainForm.ValidationWarningEventGUI(address, ex.Message, "Other", "", ValideManager.Severity.OTHER, false);
				MainForm.mainForm.GeneralMessageEventGUI(ex.Message+" ["+address+"]"+"\n");
			} finally {
				if (download!=null)
					download.Dispose();
			}
			Application.DoEvents();
			return new Uri(fileName);
		}
	}
}
