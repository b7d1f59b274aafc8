/*
 * Builds a report by producing the base reporter's XML text, running it through an XSLT stylesheet
 * embedded in the assembly, and writing the HTML result to the given file in the given encoding.
 */
using System.Reflection;
using System.Text;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Ixmetia.Merge.Foundation
{
	internal class HtmlReporter : XmlReporter
	{
		public HtmlReporter(TextComparisonResults tc, ReportOptions reportOptions)
			: base(tc, reportOptions)
		{
		}

		#region Method: Report
		/// <summary>
		/// Writes the report to the specified file as HTML, using the embedded XSLT stylesheet.
		/// </summary>
		public override void Report(string filePath, Encoding encoding)
		{
			var sb = ReportHelper(encoding);

			var assembly = System.Reflection.Assembly.GetExecutingAssembly();
			var stream = assembly.GetManifestResourceStream(
				"Ixmetia.Merge.Foundation.MgReportLocalizedAllInOne.xslt");

			var transform = new System.Xml.Xsl.XslCompiledTransform();
			var outputStream = new System.Xml.XmlTextWriter(filePath, encoding);
			try {
				transform.Load(new System.Xml.XmlTextReader(stream));
				transform.Transform(new System.Xml.XmlTextReader(new System.IO.StringReader(sb.ToString())), outputStream);
			} finally {
				// Closing in finally releases the output file even when loading the stylesheet or
				// the transform throws.
				outputStream.Close();
			}
		}

		#endregion
	}
}
