/*
 * Wraps one CameraDiag.CameraDiagWrapper, created in the constructor and kept for the helper's
 * lifetime, and passes the results text, the IsHelloFaceEnabled query and the cancel flag straight
 * through to it, overriding the empty base helper where needed.
 */
using Torritix.GalveVex.Common.PluginInterfaces;
using Torritix.GalveVex.Common.Utilities.Helpers;

namespace Torritix.GalveVex.Plugins
{
    class CameraDiagWrapperHelper : EmptyDiagWrapperHelper, ICameraDiagWrapperHelper
    {
        readonly CameraDiag.CameraDiagWrapper _wrapper;

        public CameraDiagWrapperHelper()
        {
            _wrapper = new CameraDiag.CameraDiagWrapper();
        }

        public override string GetResultsString()
        {
            return _wrapper.TestResults;
        }

        public bool IsHelloFaceEnabled()
        {
            return _wrapper.IsHelloFaceEnabled();
        }

        public override void SetCancelFlag(bool flag)
        {
            _wrapper.SetCancelFlag(flag);
        }
    }
}
