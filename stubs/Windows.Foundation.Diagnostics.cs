// Stand-in for Windows: the logging levels that the file logger takes. Not the real Windows API.
namespace Windows.Foundation.Diagnostics
{
	public enum LoggingLevel
	{
		Verbose,
		Information,
		Warning,
		Error,
		Critical,
	}
}
