/*
 * The three severity levels any logger here must accept.
 */
namespace Logger
{
	public interface ILogger {
		void Log(string message);
		void Warning (string message);
		void Error (string message);
	}
}
