/*
 * Declares, once each as a static Prop, the MAPI properties the add-in reads and writes. Standard
 * properties are given by numeric tag. Named properties are given by a string name inside a
 * namespace URL. Id-based properties are given by a numeric id inside a namespace, with an
 * explicit type. The add-in's own properties share one namespace, DASL_PS_TELVIVEX.
 */
namespace Obvirio.Telvivex.OutlookSupport {
	public static class Props {
		public const string DASL_PS_TELVIVEX = "http://schemas.microsoft.com/mapi/string/{312FD430-D997-418A-8E1F-8D224FE69F5D}";

		/// <summary>
		/// In a MAPI tag the high 16 bits are the property id and the low 16 bits the type. For
		/// example, PR_SUBJECT's 0x0037001F is id 0x0037 with type 0x001F, a Unicode string.
		/// Likewise 0x0102 marks binary, 0x000B boolean, 0x0040 a time and 0x0003 a 32-bit integer.
		/// </summary>
		public static Prop PrEntryId = Prop.Tag("PR_ENTRY_ID", 0x0FFF0102);
		public static Prop PrAttrHidden = Prop.Tag("PR_ATTR_HIDDEN", 0x10F4000B);
		public static Prop PrSubject = Prop.Tag("PR_SUBJECT", 0x0037001F);
		public static Prop PrLastModificationTime = Prop.Tag("PR_LAST_MODIFICATION_TIME", 0x30080040);
		public static Prop PrParentEntryId = Prop.Tag("PR_PARENT_ENTRYID", 0x0E090102);
		public static Prop PrStoreRecordKey = Prop.Tag("PR_STORE_RECORD_KEY", 0x0FFA0102);
		public static Prop PrRecordKey = Prop.Tag("PR_RECORD_KEY", 0x0FF90102);

		public static Prop PrSearchKey = Prop.Tag("PR_SEARCH_KEY", 0x300B0102);
		public static Prop PrHasAttach = Prop.Tag("PR_HASATTACH", 0x0E1B000B);

		/// <summary>
		/// Keywords is declared without a type, unlike PS_Assigned_To further down, which lives in
		/// the same string namespace.
		/// </summary>
		public static Prop Keywords = Prop.Named("Keywords", "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}");
		public static Prop PrPriority = Prop.Tag("PR_PRIORITY", 0x00260003);

		/// <summary>
		/// These two tags end in 0x001E, the 8-bit string type, where PR_SUBJECT uses the Unicode
		/// type 0x001F.
		/// </summary>
		public static Prop PrDisplayTo = Prop.Tag("PR_DISPLAY_TO", 0x0E04001E);
		public static Prop PrSentPresentingName = Prop.Tag("PR_SENT_REPRESENTING_NAME", 0x0042001E);

		public static Prop PidLidRecurring = Prop.ID("http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}", 0x00008223, Prop.PT.PT_BOOLEAN);

		/// <summary>
		/// The four task properties share one id namespace and differ only in numeric id and
		/// declared type.
		/// </summary>
		public static Prop PidLidTaskStartDate = Prop.ID("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}", 0x00008104, Prop.PT.PT_SYSTIME);
		public static Prop PidLidTaskEndDate = Prop.ID("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}", 0x00008105, Prop.PT.PT_SYSTIME);
		public static Prop PidLidTaskStatus = Prop.ID("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}", 0x00008101, Prop.PT.PT_LONG);
		public static Prop PidLidPercentComplete = Prop.ID("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}", 0x00008102, Prop.PT.PT_DOUBLE);

		public static Prop PrSurName = Prop.Tag("PR_SURNAME", 0x3A11001E);
		public static Prop PrGivenName = Prop.Tag("PR_GIVEN_NAME", 0x3A06001E);
		public static Prop PrMiddleName = Prop.Tag("PR_MIDDLE_NAME", 0x3A44001E);
		public static Prop PrHomeTelephoneNumber = Prop.Tag("PR_HOME_TELEPHONE_NUMBER", 0x3A09001E);
		public static Prop PrBusinessTelephoneNumber = Prop.Tag("PR_BUSINESS_TELEPHONE_NUMBER", 0x3A08001E);
		public static Prop PrBusinessFaxNumber = Prop.Tag("PR_BUSINESS_FAX_NUMBER", 0x3A24001E);
		public static Prop PrCellularPhoneNumber = Prop.Tag("PR_CELLULAR_TELEPHONE_NUMBER", 0x3A1C001E);
		public static Prop PidLidEmail1EmailAddress = Prop.ID("http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}", 0x00008083, Prop.PT.PT_STRING);
		public static Prop PrTitle = Prop.Tag("PR_TITLE", 0x3A17001E);
		public static Prop PrCompanyName = Prop.Tag("PR_COMPANY_NAME", 0x3A16001E);

		/// <summary>
		/// StsHiddenVersion is declared without a type, unlike the other two Prop.PS properties.
		/// </summary>
		public static Prop StsId = Prop.PS("STS_Id", Prop.PT.PT_LONG);
		public static Prop StsListGuid = Prop.PS("STS_ListGUID", Prop.PT.PT_CLSID);
		public static Prop StsHiddenVersion = Prop.PS("STS_HiddenVer");

		public static Prop PsSourceId = Prop.Named("PS_SourceId", DASL_PS_TELVIVEX, Prop.PT.PT_STRING);
		public static Prop TelvivexEvidence = Prop.Named("PS_Evidence", DASL_PS_TELVIVEX, Prop.PT.PT_BINARY);
		public static Prop FolderControllerState = Prop.Named("PS_FolderControllerState", DASL_PS_TELVIVEX, Prop.PT.PT_BINARY);

		/// <summary>
		/// PS_Assigned_To is built from this string, so changing the text changes which named
		/// property is addressed.
		/// </summary>
		public static string PS_Assinged_To_Title = "PS Assigned To";
		public static Prop PS_Assigned_To = Prop.Named(PS_Assinged_To_Title, "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}", Prop.PT.PT_STRING);

		public static Prop SharingRemoteStoreUid = Prop.ID("SharingRemoteStoreUid", 0x00008A48, Prop.PT.PT_STRING);
		public static Prop SharingRemoteName = Prop.ID("SharingRemoteName", 0x00008A05, Prop.PT.PT_STRING);
		public static Prop SharingRemoteGuid = Prop.ID("SharingRemoteGuid", 0x00008A06, Prop.PT.PT_STRING);
	}
}
