using System;
using System.Collections.Generic;
using Obrotro.DeliveryServices.WingImpl;
using com.obrotro.wing;
using com.obrotro.wing.core.mpssource;

namespace com.obrotro.wing.core.ftaprovider
{
    /// <summary>
    /// An MPSLaunch Subclass used for FTA launches.
    /// Note: this class is NOT THREAD SAFE.  Constructing an
    /// FTALaunch requires another MPSLaunch, in addition to a docUrl.  
    /// </summary>
    public class FTALaunch : MPSLaunch, Behavior
    {
        private readonly MPSLaunch mpslaunch; // this has to be the MPSResource that provides the FTA! Otherwise we could crash Wing!!!
        private readonly String docURL;
  
        public FTALaunch(MPSLaunch playerLaunch, String docUrl)
        {
            if (playerLaunch == null || docUrl == null)
            {
                // Throws ArgumentException, not ArgumentNullException, when either argument is
                // null.
                throw new ArgumentException("FTALaunch: constructor cannot have null argument");
            }
            mpslaunch = playerLaunch;
            docURL = docUrl;
        }

        /// <summary>
        /// Given parameters, return CommonAppLaunchInfo, which is used for a launch.
        /// Note that the launch will actually launch a different command than the wrapped mpslaunch.
        /// Do not construct more than once!
        /// </summary>
        public CommonAppLaunchInfo Launch(Dictionary<object, object> parameters, Context env, AppLaunchParams appLaunchParams)
        {
            // Everything except the command line comes from the player's launch, which is asked
            // afresh on each call.
            CommonAppLaunchInfo cl = mpslaunch.Launch(parameters, env, appLaunchParams);
            // The player is started with the document's URL as its command line.
            cl.CommandLine = docURL; // update the launch, from the player to the documen.
            return cl;
        }
    }   
}
