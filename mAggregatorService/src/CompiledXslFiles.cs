using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using mXslTools = ObleNo.Xml.Tools;

namespace mAggregatorService
{
    /// <summary>
    /// All of our XslTransform objects, compiled here. One for each file.
    /// Only one instance of this class will ever be created - shared by the entire application.
    /// </summary>
    public sealed class CompiledXslFiles
    {
        // Static members are lazily initialized.
        // .NET guarantees thread safety for static initialization.

        private XslCompiledTransform _RSSParser;

        /// <summary>
        /// Every caller gets the same compiled stylesheet, built once when the class is first used.
        /// </summary>
        public static XslCompiledTransform RSSParser
        {
            get { return _instance._RSSParser; }
        }

        /// <summary>
        /// Initialised by the static field initializer, so compilation runs at most once and a
        /// failure in the constructor surfaces as a type initialization error on every later
        /// access.
        /// </summary>
        private static readonly CompiledXslFiles _instance =
            new CompiledXslFiles();

        private CompiledXslFiles()
        {
            // Not currently needed, but could be used for debugging someday
            bool debugMode = false;

            ////////////////////////////////////////////////////////////
            // First, create all of your XmlDocuments from the files...
            XmlDocument RSSXSLDoc =
                mXslTools.LoadXmlResource("rss_simplify.xsl");

            ///////////////////////////////////////////////////////////////
            // Next, create all of your compiled XslCompiledTransform objects...
            this._RSSParser =
                new XslCompiledTransform(debugMode);

            //////////////////////////////////////////////////////////
            // Finally, load them all from their respective files
            this._RSSParser.Load(RSSXSLDoc);
        }
    }
}
