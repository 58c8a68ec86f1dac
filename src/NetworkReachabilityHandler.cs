using System;
using System.Collections;

using UnityEngine;

namespace OBTAVEL.AssetBundles
{
    public static class NetworkReachabilityHandler
    {
        /// <summary>
        /// To yield: waits while the device is offline and still_wait returns true.
        /// </summary>
        public static IEnumerator WaitAllowLoading(Func<bool> still_wait)
        {
            while (Application.internetReachability == NetworkReachability.NotReachable && still_wait())
            {
                yield return null;
            }
        }

        public static string LangTextWaitNetworcConnection()
        {
            return "Waiting for the network connection...";
        }
    }
}
