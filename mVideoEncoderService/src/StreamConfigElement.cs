using System.Configuration;

namespace mVideoEncoderService {
	/// <summary>
	/// class for individual stream config in application configuration file
	/// </summary>
	public class StreamConfigElement : ConfigurationElement {
		/// <summary>
		/// filename for output stream
		/// </summary>
		[ConfigurationProperty("fileName", IsRequired = true, IsKey = true)]
		public string fileName {
			// Declared IsKey, so two stream entries with the same fileName cannot both be kept in
			// the collection.
			get { return (string)this["fileName"]; }

			set { this["fileName"] = value; }
		} // fileName

		/// <summary>
		/// path for output stream
		/// </summary>
		[ConfigurationProperty("outputPath", IsRequired = true)]
		public string outputPath {
			// IsRequired means a stream entry without outputPath fails when the section is loaded.
			get { return (string)this["outputPath"]; }

			set { this["outputPath"] = value; }
		} // outputPath

		/// <summary>
		/// output stream number
		/// </summary>
		[ConfigurationProperty("outputNumber", IsRequired = true)]
		public int outputNumber {
			// The cast expects the configuration system to have already converted the attribute
			// text to an int.
			get { return (int)this["outputNumber"]; }

			set { this["outputNumber"] = value; }
		} // outputNumber
	} // StreamConfigElement

} // mVideoEncoderService
