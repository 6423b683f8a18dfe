/*
 * Declares an internal iExplorer class with no fields, properties or methods.
 */
using MPCrashReporter;
using iExplorer.mbdbdump;
using System.Timers;
using System.Windows;
using iExplorer.Device_Manager;

namespace iExplorer
{
    class MPMBDBWriter
    {
    }
}
