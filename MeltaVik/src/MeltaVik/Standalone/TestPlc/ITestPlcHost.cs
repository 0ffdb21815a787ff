/*
 * Declares a host's test side panel, its show and hide call and a run flag.
 */
using System.Windows.Forms;

namespace MeltaVik.Standalone.TestPlc
{
    public interface ITestPlcHost
    {
        Panel TestPlcSide { get; }
        void ShowTestPlcSide(bool on);
        bool TestRun { get; }
    }
}
