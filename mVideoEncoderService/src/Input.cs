namespace mVideoEncoderService {
	/// <summary>
	/// possible input types
	/// </summary>
	public enum Input {
		/// <summary>
		/// no input--encoder and <see cref="AVStream"/> will be stopped
		/// </summary>
		Off = 0,
		/// <summary>
		/// message to server to switch to input SAT1
		/// </summary>
		Sat1 = 1,
		/// <summary>
		/// message to server to switch to input SAT2
		/// </summary>
		Sat2 = 2,
		/// <summary>
		/// message to server to switch to input SAT3
		/// </summary>
		Sat3 = 3,
		/// <summary>
		/// message to server to switch to input SAT4
		/// </summary>
		Sat4 = 4,
		/// <summary>
		/// message to server to switch to input SAT5
		/// </summary>
		Sat5 = 5,
		/// <summary>
		/// message to server to switch to input SAT6
		/// </summary>
		Sat6 = 6,
		/// <summary>
		/// message to server to switch to input SAT7
		/// </summary>
		Sat7 = 7,
		/// <summary>
		/// message to server to switch to input SAT8
		/// </summary>
		Sat8 = 8,
		/// <summary>
		/// message to server to switch to input SAT9
		/// </summary>
		Sat9 = 9,
		/// <summary>
		/// message to server to switch to input SAT10
		/// </summary>
		Sat10 = 10,
		/// <summary>
		/// message to server to switch to input SAT11
		/// </summary>
		Sat11 = 11,
		/// <summary>
		/// message to server to switch to input SAT12
		/// </summary>
		Sat12 = 12,
		/// <summary>
		/// message to server to switch to input SAT13
		/// </summary>
		Sat13 = 13,
		/// <summary>
		/// message to server to switch to input SAT14
		/// </summary>
		Sat14 = 14,
		/// <summary>
		/// message to server to switch to input Satellite mobile
		/// </summary>
		SatMobile = 15,
		/// <summary>
		/// message to server to switch to input local TV
		/// </summary>
		LocalTv = 16
	} // Input
} // mVideoEncoderService
