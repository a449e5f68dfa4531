/*
 * Turns a row's ows_-prefixed attributes into a name-to-string map, from either XmlNode or
 * XElement rows, and exposes ID and owshiddenversion as integers. NullMissingFields returns a new
 * item whose Values combine a scaffold of the requested fields defaulted to null with the current
 * values, via DictionaryHelper.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml;
using System.Xml.Linq;
using System.Linq;

using Obvirio.Telvivex.Util;

namespace Obvirio.Telvivex.RemoteAccess.SP
{
   internal class OwsItem
   {
      public        Dictionary<string, string> Values {get; private set;} 
      /// <summary>
      /// Throws KeyNotFoundException when the row had no ows_ID attribute and FormatException when
      /// its text is not an integer; Version behaves the same way.
      /// </summary>
      public        int                        Id      { get { return int.Parse(Values["ID"]); } }
      public        int                        Version { get { return int.Parse(Values["owshiddenversion"]); } } 

      const string  OwsPrefix       = "ows_";
      const int     OwsPrefixLength = 4;

      /// <summary>
      /// Lazy: each OwsItem is built only as the sequence is enumerated.
      /// </summary>
      public static IEnumerable<OwsItem> FromRows(IEnumerable<XElement> rows)
      {
         foreach(var row in rows)
         {
            yield return new OwsItem(row);
         }
      }
      //----
      public OwsItem()
      {
         Values   = new Dictionary<string, string>();
      }
      //---- XmlHttpRequest variant
      public OwsItem(XmlNode row) : this()
      {
         foreach(XmlAttribute att in row.Attributes.Cast<XmlAttribute>())
         {
            if(att.Name.StartsWith(OwsPrefix)) {
               // e.g. ows_Title is stored as Title; attributes without the prefix are dropped.
               var name     = att.Name.Substring(OwsPrefixLength);
               Values[name] = att.Value;
            }
         }
      }

      //---- LINQ variant
      public OwsItem(XElement row) : this()
      {
         foreach(var att in row.Attributes())
         {
            string name = att.Name.LocalName;
            if(name.StartsWith(OwsPrefix)) {
               var pName    = name.Substring(OwsPrefixLength);
               Values[pName] = att.Value; 
            }
         }
      }

      //----
      public OwsItem NullMissingFields(IEnumerable<string> fields)
      {
         var scaffold = DictionaryHelper.CreateWithDefault<string, string>(fields, null);
         var merged   = DictionaryHelper.MergeLeft<string, string>(scaffold, Values);
         return new OwsItem() { Values = merged };
      }
   }
}
