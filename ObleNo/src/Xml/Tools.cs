using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace ObleNo.Xml
{
	/// <summary>
	/// Helpers for the XML the services read: embedded stylesheets, text cleaning, transforms and
	/// feed dates.
	/// </summary>
	public static class Tools
	{
		/// <summary>
		/// Loads the XML document embedded as a resource whose manifest name is, or ends with,
		/// the given file name, from the assemblies loaded in this domain. Nothing external is
		/// resolved.
		/// </summary>
		public static XmlDocument LoadXmlResource(String name)
		{
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (assembly.IsDynamic) continue;
				foreach (String resource in assembly.GetManifestResourceNames())
				{
					if (resource == name || resource.EndsWith("." + name))
					{
						XmlDocument document = new XmlDocument();
						document.XmlResolver = null;
						using (Stream stream = assembly.GetManifestResourceStream(resource))
							document.Load(stream);
						return document;
					}
				}
			}
			throw new FileNotFoundException("No embedded resource named " + name, name);
		}

		/// <summary>
		/// Drops the characters XML 1.0 does not allow; valid surrogate pairs stay.
		/// </summary>
		public static String SanitizeXmlString(String text)
		{
			if (null == text) return null;
			StringBuilder result = new StringBuilder(text.Length);
			for (int i = 0; i < text.Length; i++)
			{
				if (i + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[i + 1], text[i]))
				{
					result.Append(text, i, 2);
					i++;
				}
				else if (XmlConvert.IsXmlChar(text[i]))
				{
					result.Append(text[i]);
				}
			}
			return result.ToString();
		}

		/// <summary>
		/// Runs the transform on the input and returns its output as an XDocument.
		/// </summary>
		public static XDocument LinqTransformXml(XslCompiledTransform transform, XPathDocument input)
		{
			XDocument result = new XDocument();
			using (XmlWriter writer = result.CreateWriter())
				transform.Transform(input, writer);
			return result;
		}

		private static readonly Regex rfc822 = new Regex(
			@"^\s*(?:[A-Za-z]+,?\s*)?(\d{1,2})\s+([A-Za-z]{3})[A-Za-z]*\s+(\d{2,4})\s+(\d{1,2}):(\d{2})(?::(\d{2}))?\s*([A-Za-z]+|[+-]\d{4})?\s*$");

		private static readonly String[] months = { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };

		private static readonly String[] isoFormats =
		{
			"yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mmK", "yyyy-MM-dd"
		};

		/// <summary>
		/// Reads a feed date, RFC 822 (RSS) or ISO 8601 (Atom), as UTC. False when the text is
		/// neither.
		/// </summary>
		public static bool TryParseDateTime(String text, out DateTime result)
		{
			result = DateTime.MinValue;
			if (String.IsNullOrEmpty(text)) return false;

			Match m = rfc822.Match(text);
			if (m.Success)
			{
				int month = Array.IndexOf(months, m.Groups[2].Value.ToLowerInvariant()) + 1;
				int year = Int32.Parse(m.Groups[3].Value);
				TimeSpan offset;
				if (0 == month || !TryParseZone(m.Groups[7].Value, out offset)) return false;
				if (year < 100) year += year < 50 ? 2000 : 1900;
				try
				{
					DateTime local = new DateTime(year, month, Int32.Parse(m.Groups[1].Value),
						Int32.Parse(m.Groups[4].Value), Int32.Parse(m.Groups[5].Value),
						m.Groups[6].Success ? Int32.Parse(m.Groups[6].Value) : 0, DateTimeKind.Utc);
					result = local - offset;
					return true;
				}
				catch (ArgumentOutOfRangeException)
				{
					return false;
				}
			}

			DateTimeOffset iso;
			if (DateTimeOffset.TryParseExact(text.Trim(), isoFormats, CultureInfo.InvariantCulture,
				DateTimeStyles.AssumeUniversal, out iso))
			{
				result = iso.UtcDateTime;
				return true;
			}
			return false;
		}

		private static bool TryParseZone(String zone, out TimeSpan offset)
		{
			offset = TimeSpan.Zero;
			switch (zone.ToUpperInvariant())
			{
				case "": case "GMT": case "UT": case "UTC": case "Z": return true;
				case "EST": offset = TimeSpan.FromHours(-5); return true;
				case "EDT": offset = TimeSpan.FromHours(-4); return true;
				case "CST": offset = TimeSpan.FromHours(-6); return true;
				case "CDT": offset = TimeSpan.FromHours(-5); return true;
				case "MST": offset = TimeSpan.FromHours(-7); return true;
				case "MDT": offset = TimeSpan.FromHours(-6); return true;
				case "PST": offset = TimeSpan.FromHours(-8); return true;
				case "PDT": offset = TimeSpan.FromHours(-7); return true;
			}
			if (zone.Length == 5 && (zone[0] == '+' || zone[0] == '-'))
			{
				offset = new TimeSpan(Int32.Parse(zone.Substring(1, 2)), Int32.Parse(zone.Substring(3, 2)), 0);
				if (zone[0] == '-') offset = -offset;
				return true;
			}
			return false;
		}
	}
}
