namespace mVideoEncoderService {
	/// <summary>
	/// possible output targets
	/// </summary>
	public enum Output {
		/// <summary>
		/// set output 1 for encoder stream
		/// </summary>
		Stream1 = 1,
		/// <summary>
		/// set output 2 for encoder stream
		/// </summary>
		Stream2 = 2,
		/// <summary>
		/// set output 3 for encoder stream
		/// </summary>
		Stream3 = 3,
		/// <summary>
		/// set output 4 for encoder stream
		/// </summary>
		Stream4 = 4,
		/// <summary>
		/// set output 5 for encoder stream
		/// </summary>
		Stream5 = 5,
		/// <summary>
		/// set output 6 for encoder stream
		/// </summary>
		Stream6 = 6,
		/// <summary>
		/// set output 7 for encoder stream
		/// </summary>
		Stream7 = 7,
		/// <summary>
		/// set output 8 for encoder stream
		/// </summary>
		Stream8 = 8,
		/// <summary>
		/// set output 11 for hd capture
		/// </summary>
		S28 = 11
	} // Output
} // mVideoEncoderService
