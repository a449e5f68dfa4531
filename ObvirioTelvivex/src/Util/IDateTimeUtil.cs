/*
 * Date conversions: unspecified to local, nullable to UTC, and a short ISO 8601 string.
 */
using System;

namespace Obvirio.Telvivex.Util
{
    interface IDateTimeUtil
    {
        DateTime UnspecifiedAsLocal(DateTime unspecified);
        DateTime? ToUtc(DateTime? date);
        string ToShortIso8601(DateTime? dt);
    }
}
