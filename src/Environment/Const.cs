using System;

namespace AllaTor.Environment
{
    class Const
    {
        /// <summary>
        /// The server's address comes from the setting ALLATOR_ENVIRONMENT_URL (for example
        /// http://127.0.0.1:5080/) and defaults to the store's https address.
        /// </summary>
        public static readonly string EnvironmentURL = System.Environment.GetEnvironmentVariable("ALLATOR_ENVIRONMENT_URL") is { Length: > 0 } url ? url.TrimEnd('/') + "/" : "https://pc.gameportal.example/";
        /// <summary>
        /// Follows the URL, so both always name the same server.
        /// </summary>
        public static readonly string EnvironmentHost = new Uri(EnvironmentURL).Authority;
    }
}
