/*
 * Fetches a page through ConnAgent and scrapes it with regular expressions, either for a list's
 * web URL and GUID or for an item's ID and list source. Both public methods build the request with
 * CreateResource, and both turn a WebException into a plain Exception holding only the status,
 * while a page with no match raises its own Exception.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;

namespace Obvirio.Telvivex.RemoteAccess.SP
{
   internal class ListResolver
   {
      readonly Util.ILogger log = LogManager.Create(typeof(ListResolver));
      //----
      public class ListConnectionInfo
      {
         public Uri           WebUrl;
         public Guid          ListGuid;
      }

      //----
      public class ItemInfo
      {
         public Uri           Source;
         public int           ItemId;
      }

      //----
      Util.ILogger Log {
         get {
            return log;
         }
      }

      //----
      ConnAgent.Resource CreateResource(Uri url)
      {
         string path    = url.GetLeftPart(UriPartial.Path);
         // Trims a trailing slash or a trailing file name with a 3 to 4 character extension, e.g.
         // /site/Lists/Tasks/AllItems.aspx becomes /site/Lists/Tasks, which is also used as the
         // basic-auth realm path.
         string lRef    = Regex.Replace(path, @"(?:/|/[^/]+[.]\w{3,4})$", "");
         Uri    baseUri = new Uri(lRef);
         return new ConnAgent.Resource() 
         { 
            Uri         = url,
            BaseUri     = baseUri,
            AuthRealm   = new BasicAuthRealm(){Path = baseUri}
         };

      }

      //---- Derive Web Uri from a given List Url
      public ListConnectionInfo GetListConnectionInfo(Uri url, ConnAgent agent)
      {
         try
         {
            var page    = agent.GetResource(CreateResource(url));

            {
               // Takes the first href that points under a _layouts folder and carries a List=
               // parameter; web captures the path up to _layouts and guid the possibly
               // percent-encoded GUID.
               var match   = Regex.Match(page, 
                     @"\bhref=""(?<web>[^""]*/_layouts)/[^""]*[?]List=(?<guid>[{}0-9A-F%-]+)", 
                     RegexOptions.IgnoreCase            | 
                     RegexOptions.IgnorePatternWhitespace );

               if(match.Success) {
                  // Appending /.. makes the resolved URI step out of _layouts, e.g.
                  // /site/_layouts/.. resolved against the list URL yields /site/ on the same
                  // host.
                  var    webDir   = match.Groups["web"].Value + "/..";
                  var    relUrl   = new Uri(webDir, UriKind.Relative);
                  var    webUrl   = new Uri(url, relUrl);

                  //----
                  var    guidStr  = match.Groups["guid"].Value;
                  Guid   listGuid;
                  try
                  {
                     // Percent-encoded braces and dashes must be decoded before parsing; a
                     // malformed value is rethrown as a general Exception with the FormatException
                     // inside.
                     listGuid = new Guid(HttpUtility.UrlDecode(guidStr));
                  }
                  catch(FormatException e)
                  {
                     throw new Exception("Invalid GUID", e);
                  }

                  return new ListConnectionInfo() 
                  {
                     WebUrl       = webUrl,
                     ListGuid     = listGuid
                  };
               }
            }
            //---- No match
            throw new Exception("Failed to extract List information");
         }
         catch(System.Net.WebException e)
         {
            throw new Exception(string.Format("Could not connect to URL: status={0}", e.Status));
         }
      }

      public ItemInfo GetItemInfo(Uri url, ConnAgent agent)
      {
         try
         {
            var page    = agent.GetResource(CreateResource(url));
            var match   = Regex.Match(page, 
                  @"aspx[?]ID=(?<id>\d+)", 
                  RegexOptions.IgnorePatternWhitespace );

            if(match.Success) {
               var    id      = match.Groups["id"].Value;
               // Strips a trailing /List or /Lists, e.g. /site/Lists becomes /site; int.Parse
               // below throws OverflowException for a digit run beyond int range.
               var    listUrl = Regex.Replace(url.ToString(), @"/Lists*$", "");
               return new ItemInfo() 
               {
                  Source      = new Uri(listUrl),
                  ItemId      = int.Parse(id)
               }; 
            }

            //---- No match
            throw new Exception("Failed to extract List information");
         }
         catch(System.Net.WebException e)
         {
            throw new Exception(string.Format("Could not connect to URL: status={0}", e.Status));
         }
      }
   }
}
