/*
 * Defines the names of internal data fields for common, calendar, task and contact items by
 * putting a fixed Prefix in front of a plain word, and tells such names apart from ordinary field
 * names with IsInternalField. Each item type also has a StandardFields array listing some or all
 * of its names. Because every name is built at type initialization from Prefix, changing Prefix
 * changes all of them at once.
 */
using System;
using System.Threading.Tasks;

namespace Obvirio.Telvivex.SmrtSync
{
   internal static class DataFieldNames
   {
      const string Prefix = "$\x01";
         
      /// <summary>
      /// Every public name in the nested classes comes from here, so each of them passes
      /// IsInternalField.
      /// </summary>
      static string InternalField(string name)
      {
         return Prefix + name;
      }
      //----
      //---- Check if the given field is one of our internal fields
      public static bool IsInternalField(string name)
      {
         // A null name is treated as not internal rather than throwing.
         return name != null && name.StartsWith(Prefix);
      }

      //----
      public static class Common
      {
         public static string Categories = InternalField("Categories");
         public static string Attachments = InternalField("Attachments");
      }

      //---- Calendar
      public static class Calendar
      {
         //---- OutlookSupport.CalendarWrapper
         public static string Title              = InternalField("Title");
         /// <summary>
         /// Names are not unique across item types: Calendar.Description and Task.Description are
         /// the same string, and Calendar.StartDateTime equals Task.StartDate because both use the
         /// word StartDate, so a name alone does not show which item type it belongs to.
         /// </summary>
         public static string Location           = InternalField("Location");
         public static string Description        = InternalField("Description");
         public static string StartDateTime      = InternalField("StartDate");
         public static string EndDateTime        = InternalField("EndDate");
         public static string SeriesEndDate      = InternalField("SeriesEndDate");
         public static string Duration           = InternalField("Duration");
         public static string RecurrencePattern  = InternalField("Recurrence");
         /// <summary>
         /// Static initializers run in textual order, so StandardFields must stay below the fields
         /// it lists or it would capture nulls; StartDateTime, EndDateTime, SeriesEndDate and
         /// Duration are left out of it.
         /// </summary>
         public static string AllDayEvent        = InternalField("AllDayEvent");

         //---- Master list
         public static string[] StandardFields  = new[] {Title, Location, Description, RecurrencePattern, AllDayEvent};
      }

      //---- Task
      public static class Task
      {
         public static string Subject            = InternalField("Subject");
         public static string Description        = InternalField("Description");
         public static string Priority           = InternalField("Priority");

         public static string Status             = InternalField("Status");
         public static string PercentComplete    = InternalField("PercentComplete");

         public static string AssignedTo         = InternalField("AssignedTo");

         public static string StartDate          = InternalField("StartDate");
         public static string DueDate            = InternalField("DueDate");

         public static string Mileage            = InternalField("Mileage");
         /// <summary>
         /// Mileage and BillingInformation are defined but not in StandardFields; as with Calendar,
         /// the array must stay below these fields.
         /// </summary>
         public static string BillingInformation = InternalField("BillingInformation");

         //---- Master list
         public static string[] StandardFields   = new []
         {
            Subject,                         
            Description,                     
            Priority,                        
            Status,                          
            PercentComplete,                 
            AssignedTo,                      
            StartDate,                       
            DueDate,                         
         };
      }

      //---- Contact
      public static class Contact
      {
         public static string Lastname          = InternalField("Lastname");
         public static string FirstName         = InternalField("FirstName");
         public static string FullName          = InternalField("FullName");

         /// <summary>
         /// Property names and stored words differ in places: EmailAddress uses Email,
         /// WorkFaxNumber uses WorkFax and WorkProvince uses WorkState.
         /// </summary>
         public static string EmailAddress      = InternalField("Email");
         public static string Company           = InternalField("Company");
         public static string JobTitle          = InternalField("JobTitle");

         public static string HomePhone         = InternalField("HomePhone");
         public static string MobilePhone       = InternalField("MobilePhone");
         public static string WorkPhone         = InternalField("WorkPhone");
         public static string WorkFaxNumber     = InternalField("WorkFax");

         public static string WorkAddress       = InternalField("WorkAddress");
         public static string WorkCity          = InternalField("WorkCity");
         public static string WorkProvince      = InternalField("WorkState");
         public static string WorkZip           = InternalField("WorkZip");
         public static string WorkCountry       = InternalField("WorkCountry");

         /// <summary>
         /// Contact's StandardFields lists all sixteen fields in declaration order, so a new field
         /// must be added there too to be included.
         /// </summary>
         public static string Notes             = InternalField("Notes");
         //---- Master list
         public static string[] StandardFields  = new [] 
         {
            Lastname,         
            FirstName,        
            FullName,         
            EmailAddress,     
            Company,          
            JobTitle,         
            HomePhone,        
            MobilePhone,      
            WorkPhone,        
            WorkFaxNumber,    
            WorkAddress,      
            WorkCity,         
            WorkProvince,     
            WorkZip,          
            WorkCountry,      
            Notes             
         };
      }
   }
}
