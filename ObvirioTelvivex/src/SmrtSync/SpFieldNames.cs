/*
 * Collects internal column names by list kind: common system columns, then calendar, task and
 * contact columns, each kind with a StandardFields array. The constant values are the server's
 * internal names, which often differ from the constant names. For example, Task.Subject is "Title"
 * and Contact.MobilePhone is "CellPhone", so code should use the constants rather than the
 * property wording.
 */
namespace Obvirio.Telvivex.SmrtSync
{
   /// <summary>
   /// Internal names of the list columns the add-in reads and writes (DataFieldNames holds the
   /// add-in's own fields).
   /// </summary>
   internal static class SpFieldNames
   {
      /// <summary>
      /// Columns shared by every list kind, kept apart from the kind-specific groups below.
      /// </summary>
      public static class Common
      {
         /// <summary>
         /// System columns every list has; they are never offered as view fields.
         /// </summary>
         public static readonly string[] AllFields = {
            "ID", "owshiddenversion", "Attachments", "Created", "Modified", "Author", "Editor", "ContentType",
            "ContentTypeId", "FileRef", "FileLeafRef", "FileDirRef", "UniqueId", "GUID", "_UIVersionString",
            "LinkTitleNoMenu", "Edit", "DocIcon", "SelectTitle", "Order" };
      }

      public static class Calendar
      {
         /// <summary>
         /// Column names of calendar events, read and written as internal names.
         /// </summary>
         public const string Title = "Title";
         public const string Location = "Location";
         public const string Description = "Description";
         public const string EventDate = "EventDate";
         public const string EndDate = "EndDate";
         /// <summary>Seconds.</summary>
         public const string Duration = "Duration";
         /// <summary>
         /// The flag columns carry an "f" prefix that the constant names leave out.
         /// </summary>
         public const string IsAllDayEvent = "fAllDayEvent";
         public const string IsRecurrence = "fRecurrence";
         public const string RecurrenceData = "RecurrenceData";
         public const string EventType = "EventType";
         public const string MasterSeriesItemID = "MasterSeriesItemID";
         /// <summary>
         /// The constant is named for the exception date, but the column is RecurrenceID.
         /// </summary>
         public const string RecurrenceExceptionDate = "RecurrenceID";
         public const string UID = "UID";
         public const string XMLTZone = "XMLTZone";
         public const string Category = "Category";

         /// <summary>
         /// Event types are compared as strings, the way the field values arrive. No constant here
         /// stands for "2".
         /// </summary>
         public static class EventTypes
         {
            public const string Normal = "0";
            public const string Master = "1";
            public const string Deleted = "3";
            public const string Modified = "4";
         }

         /// <summary>
         /// Lists all fifteen Calendar constants, Title through Category, in declaration order.
         /// </summary>
         public static readonly string[] StandardFields = {
            Title, Location, Description, EventDate, EndDate, Duration, IsAllDayEvent, IsRecurrence, RecurrenceData,
            EventType, MasterSeriesItemID, RecurrenceExceptionDate, UID, XMLTZone, Category };
      }

      public static class Task
      {
         /// <summary>
         /// Task.Subject and Contact.LastName both map to the "Title" column, which is common to
         /// all lists.
         /// </summary>
         public const string Subject = "Title";
         public const string Description = "Body";
         public const string Priority = "Priority";
         public const string Status = "Status";
         public const string PercentComplete = "PercentComplete";
         public const string AssignedTo = "AssignedTo";
         public const string StartDate = "StartDate";
         public const string DueDate = "DueDate";
         /// <summary>
         /// Mileage and BillingInformation are left out of StandardFields and listed only in
         /// AdditionalOutlookFields.
         /// </summary>
         public const string Mileage = "Mileage";
         public const string BillingInformation = "BillingInformation";

         /// <summary>
         /// Holds the first eight Task constants, Subject through DueDate.
         /// </summary>
         public static readonly string[] StandardFields = {
            Subject, Description, Priority, Status, PercentComplete, AssignedTo, StartDate, DueDate };

         /// <summary>
         /// Outlook task fields a list may carry as its own columns.
         /// </summary>
         public static readonly string[] AdditionalOutlookFields = { Mileage, BillingInformation };
      }

      public static class Contact
      {
         /// <summary>
         /// The contact's last name is stored in the Title column.
         /// </summary>
         public const string LastName = "Title";
         public const string FirstName = "FirstName";
         public const string FullName = "FullName";
         public const string EmailAddress = "Email";
         public const string Company = "Company";
         public const string JobTitle = "JobTitle";
         public const string HomePhone = "HomePhone";
         public const string MobilePhone = "CellPhone";
         public const string WorkPhone = "WorkPhone";
         public const string WorkFaxNumber = "WorkFax";
         public const string WorkAddress = "WorkAddress";
         public const string WorkCity = "WorkCity";
         /// <summary>
         /// Several contact columns use other wording: WorkProvince is "WorkState", WorkFaxNumber
         /// is "WorkFax" and Notes is "Comments".
         /// </summary>
         public const string WorkProvince = "WorkState";
         public const string WorkZip = "WorkZip";
         public const string WorkCountry = "WorkCountry";
         public const string Notes = "Comments";

         /// <summary>
         /// Lists all sixteen Contact constants in declaration order.
         /// </summary>
         public static readonly string[] StandardFields = {
            LastName, FirstName, FullName, EmailAddress, Company, JobTitle, HomePhone, MobilePhone, WorkPhone,
            WorkFaxNumber, WorkAddress, WorkCity, WorkProvince, WorkZip, WorkCountry, Notes };
      }
   }
}
