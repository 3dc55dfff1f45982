using System;

namespace Galvavio.XF
{
	/// <summary>
	/// Exception thrown by the Data Access Layer in case of de error.
	/// </summary>
	public class DALException : Exception
	{
		/// <summary> Constructor
		/// </summary>
		/// <param name="message"> The detailed error message.</param>
		public DALException(string message) : base(message)
		{
		}
	}
}
