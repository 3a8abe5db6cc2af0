using System.Configuration;

namespace mVideoEncoderService {
	/// <summary>
	/// collection class for addresses in application configuration file
	/// </summary>
	public class AddressesSection : ConfigurationSection {
		/// <summary>
		/// addresses in config file
		/// </summary>
		[ConfigurationProperty("addresses", IsDefaultCollection = false)]
		public AddressesCollection addresses {
			get {
				// The configuration system creates this collection itself, so it is empty rather
				// than null when no addresses are listed.
				AddressesCollection addressesCollection = (AddressesCollection)this["addresses"];
				return addressesCollection;
			} // get
		} // addresses
	} // AddressesSection
} // mVideoEncoderService
