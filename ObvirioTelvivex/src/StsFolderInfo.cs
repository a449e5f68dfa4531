/*
 * Holds data describing a SharePoint-backed folder: the Outlook item type, site URL, list name and
 * GUID, and the folder and store IDs. It has no behaviour of its own.
 */
using System;

using Microsoft.Office.Interop.Outlook;
using OlFolder     = Microsoft.Office.Interop.Outlook.Folder;
using OlMessageType = Microsoft.Office.Interop.Outlook.OlItemType;
using MSO = Microsoft.Office.Core;
namespace Obvirio.Telvivex {

    [System.Obsolete("Use/integrate with stuff in RemoteAccess") ] 
    class StsFolderInfo{
        public OlMessageType FolderType {get;set;}
        public  string SiteUrl {get;set; }
        public string ListName {get;set;}
        public Guid ListGuid {get;set  ;}
        public string FolderId{get;set;}
        public string StoreId{get;set;}

    }
}
