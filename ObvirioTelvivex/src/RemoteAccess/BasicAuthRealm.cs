/*
 * Exposes one authentication realm built from Path, keyed by its string form. Reading Realms
 * throws while Path is null.
 */
using System;
using System.Collections.Generic;

namespace Obvirio.Telvivex.RemoteAccess {
    class BasicAuthRealm : IAuthRealm
    {
        public Uri Path;

        public IEnumerable<KeyValuePair<string, Uri>> Realms
        {
            get
            {
                return new List<KeyValuePair<string, Uri>>()
                {
                    new KeyValuePair<string, System.Uri>(Path.ToString(), Path)
                };
            }
        }
    }
}
