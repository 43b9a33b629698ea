using System;

namespace AllaTor.Environment
{
    class Const
    {
        public const string EnvironmentHost = "pc.gameportal.example";
        /// <summary>
        /// Built from the host so both constants always name the same server.
        /// </summary>
        public const string EnvironmentURL = "https://" + EnvironmentHost + "/";
    }
}
