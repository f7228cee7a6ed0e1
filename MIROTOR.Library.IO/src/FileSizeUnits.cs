namespace MIROTOR.Library.IO {
	public enum FileSizeUnits {
		/// <summary>
		/// the default file size unit.
		/// </summary>
		Default = 0,
		/// <summary>
		/// short for bytes.
		/// </summary>
		B       = 1,
		/// <summary>
		/// short for kilobytes.
		/// </summary>
		KB      = 2,
		/// <summary>
		/// short for megabytes.
		/// </summary>
		MB      = 3,
		/// <summary>
		/// short for gigabytes.
		/// </summary>
		GB      = 4
    }
}
