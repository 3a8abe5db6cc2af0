namespace mVideoEncoderService {
	/// <summary>
	/// possible input commands
	/// </summary>
	public enum RemoteControlCode {
		/// <summary>
		/// send "up" key to receiver
		/// </summary>
		Up = 1,
		/// <summary>
		/// send "down" key to receiver
		/// </summary>
		Down = 2,
		/// <summary>
		/// send "left" key to receiver
		/// </summary>
		Left = 3,
		/// <summary>
		/// send "right" key to receiver
		/// </summary>
		Right = 4,
		/// <summary>
		/// send "ok" key to receiver
		/// </summary>
		Ok = 5,
		/// <summary>
		/// send "menu" key to receiver
		/// </summary>
		Menu = 6,
		/// <summary>
		/// send "sat" key to receiver
		/// </summary>
		Sat = 7,
		/// <summary>
		/// send "tv/radio" key to receiver
		/// </summary>
		TvRadio = 8,
		/// <summary>
		/// send "exit" key to receiver
		/// </summary>
		Exit = 9,
		/// <summary>
		/// send "0" key to receiver
		/// </summary>
		Key0 = 10,
		/// <summary>
		/// send "1" key to receiver
		/// </summary>
		Key1 = 11,
		/// <summary>
		/// send "2" key to receiver
		/// </summary>
		Key2 = 12,
		/// <summary>
		/// send "3" key to receiver
		/// </summary>
		Key3 = 13,
		/// <summary>
		/// send "4" key to receiver
		/// </summary>
		Key4 = 14,
		/// <summary>
		/// send "5" key to receiver
		/// </summary>
		Key5 = 15,
		/// <summary>
		/// send "6" key to receiver
		/// </summary>
		Key6 = 16,
		/// <summary>
		/// send "7" key to receiver
		/// </summary>
		Key7 = 17,
		/// <summary>
		/// send "8" key to receiver
		/// </summary>
		Key8 = 18,
		/// <summary>
		/// send "9" key to receiver
		/// </summary>
		Key9 = 19,
		/// <summary>
		/// send "info" key to receiver
		/// </summary>
		Info = 20,
		/// <summary>
		/// send "back" key to receiver
		/// </summary>
		Back = 21,
		/// <summary>
		/// send "directory/guide" key to receiver
		/// </summary>
		Directory = 22,
		/// <summary>
		/// send "filelist/favorites" key to receiver
		/// </summary>
		FileList = 23,
		/// <summary>
		/// send "red/manual Service search" key to receiver
		/// </summary>
		Red = 24,
		/// <summary>
		/// send "green/EPG" key to receiver
		/// </summary>
		Green = 25,
		/// <summary>
		/// send "blue/timer list" key to receiver
		/// </summary>
		Blue = 26,
		/// <summary>
		/// send "yellow/favorites" key to receiver
		/// </summary>
		Yellow = 27
	} // RemoteControlCode
} // mVideoEncoderService
