/*
 * Keeps one process-wide table of compiled XSLT stylesheets, each under a string key. Every Load
 * variant, and LoadResource, parses its input into an XmlDocument and hands it to Register, which
 * compiles it and adds it to the table. Unload and Clear delete a transform's temporary files
 * before dropping it from the table. The single instance is built by the static initializer, and
 * every read or change of the table takes that instance's lock.
 */
using System;
using System.Collections.Generic;
using System.Xml.Xsl;
using System.Xml;
using System.IO;

namespace ObleNo.Xml
{
	/// <summary>
	/// A static class containing precompiled XSLT (Extensible Stylesheet Language Transformations) files.
	/// <see cref="System.Xml.Xsl.XslCompiledTransform"/>
	/// </summary>
	public sealed class CompiledXslFiles
	{
		internal const bool fDebug = false;

		#region Singleton Implementation
		static readonly CompiledXslFiles UniqueInstance = new CompiledXslFiles();

		Dictionary<String, XslCompiledTransform> UniqueStylesheets;
		private Object UniqueLock;

    /// <summary>
    /// Returns the shared dictionary itself, so entries added or removed through it are seen by
    /// every caller.
    /// </summary>
    public static Dictionary<String, XslCompiledTransform> Stylesheets
    {
      get
      {
        lock (UniqueInstance.UniqueLock)
        {
          return UniqueInstance.UniqueStylesheets;
        }
      }
    }

		public static XslCompiledTransform GetStylesheet(String key)
		{
			lock (UniqueInstance.UniqueLock)
			{
				// A key that was never registered makes the indexer throw KeyNotFoundException.
				return UniqueInstance.UniqueStylesheets[key];
			}
		}

		public static void LoadResource(String resourceName)
		{
			XmlDocument stylesheetDocument = Tools.LoadXmlResource(resourceName);
			// The resource name also serves as the stylesheet's key.
			Register(resourceName, stylesheetDocument);
		}

		public static void Load(String key, Stream stream)
		{
			XmlDocument stylesheetDocument = new XmlDocument();
			stylesheetDocument.XmlResolver = null;
			stylesheetDocument.Load(stream);
			Register(key, stylesheetDocument);
		}

		public static void Load(String key, String fileName)
		{
			XmlDocument stylesheetDocument = new XmlDocument();
			stylesheetDocument.XmlResolver = null;
			stylesheetDocument.Load(fileName);
			Register(key, stylesheetDocument);
		}

		public static void Load(String key, TextReader reader)
		{
			XmlDocument stylesheetDocument = new XmlDocument();
			stylesheetDocument.XmlResolver = null;
			stylesheetDocument.Load(reader);
			Register(key, stylesheetDocument);
		}

		public static void Load(String key, XmlReader reader)
		{
			XmlDocument stylesheetDocument = new XmlDocument();
			stylesheetDocument.Load(reader);
			Register(key, stylesheetDocument);
		}

		public static void LoadXml(String key, String xml)
		{
			XmlDocument stylesheetDocument = new XmlDocument();
			stylesheetDocument.XmlResolver = null;
			stylesheetDocument.LoadXml(xml);

			Register(key, stylesheetDocument);
		}

		/// <summary>
		/// The stylesheet is compiled before it is registered, so one that fails to compile leaves
		/// its key free.
		/// </summary>
		private static void Register(String key, XmlDocument stylesheetDocument)
		{
			lock (UniqueInstance.UniqueLock)
			{
				// Passing false compiles the stylesheet without debug information.
				XslCompiledTransform transform = new XslCompiledTransform(false);
				transform.Load(stylesheetDocument);
				// Add throws ArgumentException when the key is already taken; the existing entry
				// stays and the new transform is discarded.
				UniqueInstance.UniqueStylesheets.Add(key, transform);
			}
		}

		public static void Unload(String key)
		{
			lock (UniqueInstance.UniqueLock)
			{
				if (UniqueInstance.UniqueStylesheets.ContainsKey(key))
				{
					// Temporary files are deleted while the entry is still present, and only then
					// is the entry removed.
					UniqueInstance.UniqueStylesheets[key].TemporaryFiles.Delete();
					UniqueInstance.UniqueStylesheets.Remove(key);
				}
				else
				{
					// A key that is not registered raises IndexOutOfRangeException and leaves the
					// table unchanged.
					throw new IndexOutOfRangeException();
				}
			}
		}

		public static void Clear()
		{
			lock (UniqueInstance.UniqueLock)
			{
				foreach (KeyValuePair<String, XslCompiledTransform> stylesheet in UniqueInstance.UniqueStylesheets)
				{
					stylesheet.Value.TemporaryFiles.Delete();
				}
				UniqueInstance.UniqueStylesheets.Clear();
			}
		}

		private CompiledXslFiles()
		{
			UniqueStylesheets = new Dictionary<String, XslCompiledTransform>();
			UniqueLock = new object();
		}
		#endregion

	}
}
