/*
 * Loads the TelvivexUrlHandler assembly by name and calls its private static ExtractTargetUri
 * through reflection. The tests check how it turns a command line into a link: it reads the text
 * after --url, escapes a path that holds a colon, and gives null when no link can be made.
 */
using System;
using System.Reflection;
using Xunit;

namespace Telvivex.Tests
{
    public class UrlHandlerTests
    {
        static Uri Extract(string commandLine)
        {
            var type = Assembly.Load("TelvivexUrlHandler").GetType("Telvivex.UrlHandler.UrlHandler");
            return (Uri)type.GetMethod("ExtractTargetUri", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { commandLine });
        }

        [Fact]
        public void ExtractTargetUriReadsTheLinkAfterUrlSwitch()
        {
            var uri = Extract("\"C:\\Program Files\\TelvivexUrlHandler.exe\" --url stssync://sts/?ver=1.1&type=tasks&cmd=add-folder");
            Assert.Equal("stssync", uri.Scheme);
            Assert.Equal("sts", uri.Host);
            Assert.Contains("type=tasks", uri.OriginalString);
        }

        [Fact]
        public void ExtractTargetUriEscapesAPathHoldingAColon()
        {
            var uri = Extract("handler.exe --url propersync://host/a/b:c");
            // Only the first path segment stays as it is: the slash and the colon after it are
            // escaped.
            Assert.Equal("propersync://host/a%2Fb%3Ac", uri.OriginalString);
        }

        [Fact]
        public void ExtractTargetUriGivesNullForAMalformedLink()
        {
            Assert.Null(Extract("handler.exe --url ::not a link"));
        }
    }
}
