/*
 * Holds one process-wide static install path, null until set.
 */
namespace Galvavio.XF
{
	public class Settings
	{
		public static string XFEngineInstallPath = null;
	}
}
