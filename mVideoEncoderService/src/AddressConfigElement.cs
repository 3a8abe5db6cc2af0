using System.Configuration;

namespace mVideoEncoderService {
	/// <summary>
	/// class for individual address config in application configuration file
	/// </summary>
	public class AddressConfigElement : ConfigurationElement {
		/// <summary>
		/// address for notifications
		/// </summary>
		[ConfigurationProperty("mail",IsRequired = true, IsKey = true)]
		public string mail {
			// Declared IsKey, so each notification address can appear only once in the collection.
			get { return (string)this["mail"]; }

			set { this["mail"] = value; }
		} // mail
	} // AddressConfigElement
} // mVideoEncoderService
