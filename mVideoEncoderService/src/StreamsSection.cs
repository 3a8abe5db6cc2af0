using System.Configuration;

namespace mVideoEncoderService {
	/// <summary>
	/// collection class for streams in application configuration file
	/// </summary>
	public class StreamsSection : ConfigurationSection {
		/// <summary>
		/// streams in config file
		/// </summary>
		[ConfigurationProperty("streams", IsDefaultCollection = false)]
		public StreamsCollection Streams {
			get {
				// The configuration system creates this collection itself, so it is there even
				// when the streams element is absent.
				StreamsCollection streamsCollection = (StreamsCollection)this["streams"];
				return streamsCollection;
			} // get
		} // Streams
	} // StreamsSection
} // mVideoEncoderService
