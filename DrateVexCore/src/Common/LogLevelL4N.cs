/*
 * Names five logging severities with fixed integer values one to five.
 */
namespace DrateVex.Core.Common
{
	public enum LogLevelL4N
	{
		Debug = 1,
		Error = 2,
		Fatal = 3,
		Info = 4,
		Warn = 5,
	}
}
