/*
 * Plain data holder for a shared link: the source Uri, a note tag and its sharing sections.
 */
using System;
using System.Collections.Generic;

namespace Obvirio.Telvivex.ProtocolUrl
{
    class SharingData
    {
        public Uri OriginalUri;
        public string NoteTag;
        public IEnumerable<ISharingSection> Sections;
    }
}
