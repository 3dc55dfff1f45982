using System;

namespace Galvavio.XF
{
	/// <summary>
	/// Global public settings.
	/// </summary>
	public class Settings
	{
    /// <summary>
    /// The install path of the XF Engine on this computer.
    /// If the value of this variable is set before the X*Engine is created then the
    /// XF engine shall not be run out processs (if possible).
    /// </summary>
    public static String XFEngineInstallPath;
	}
}
