/*
 * Declares an internal class in the iExplorer namespace that has no members.
 */
using MPCrashReporter;

namespace iExplorer
{
    class MPMBDBParser
    {

    }
}
