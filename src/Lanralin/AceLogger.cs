/*
 * Derives from Logger with an empty constructor and no members of its own.
 */
namespace Lanralin
{
    public class AceLogger : Logger
    {
        public AceLogger()
        {
        }
    }
}
