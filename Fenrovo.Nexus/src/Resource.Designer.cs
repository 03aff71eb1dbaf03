#pragma warning disable 1591

namespace Fenrovo.Nexus {
	
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public class Resource {
		
		static Resource() {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public static void UpdateIdValues() {
		}
		public class Array {
			
			// aapt resource value: 0x7f050000
			public const int languages_array_entries = 2131034112;
			
			// aapt resource value: 0x7f050001
			public const int languages_array_values = 2131034113;
			
			static Array() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Array() {
			}
		}
		
		public class Attribute {
			
			static Attribute() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Attribute() {
			}
		}
		
		public class Drawable {
			
			// aapt resource value: 0x7f020000
			public const int btn_check_off_holo_dark = 2130837504;
			
			// aapt resource value: 0x7f020001
			public const int btn_check_off_holo_light = 2130837505;
			
			// aapt resource value: 0x7f020002
			public const int btn_check_on_holo_dark = 2130837506;
			
			// aapt resource value: 0x7f020003
			public const int btn_check_on_holo_light = 2130837507;
			
			// aapt resource value: 0x7f020004
			public const int ic_menu_add = 2130837508;
			
			// aapt resource value: 0x7f020005
			public const int ic_menu_close_clear_cancel = 2130837509;
			
			// aapt resource value: 0x7f020006
			public const int ic_menu_delete = 2130837510;
			
			// aapt resource value: 0x7f020007
			public const int ic_menu_edit = 2130837511;
			
			// aapt resource value: 0x7f020008
			public const int ic_menu_save = 2130837512;
			
			// aapt resource value: 0x7f020009
			public const int Info = 2130837513;
			
			// aapt resource value: 0x7f02000c
			public const int icon = 2130837516;
			
			// aapt resource value: 0x7f02000a
			public const int nexus = 2130837514;
			
			// aapt resource value: 0x7f02000b
			public const int NexusSplash = 2130837515;
			
			static Drawable() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable() {
			}
		}
		
		public class Id {
			
			// aapt resource value: 0x7f06001d
			public const int clientLocation = 2131099677;
			
			// aapt resource value: 0x7f060020
			public const int compression = 2131099680;
			
			// aapt resource value: 0x7f060023
			public const int connections = 2131099683;
			
			// aapt resource value: 0x7f060024
			public const int export = 2131099684;
			
			// aapt resource value: 0x7f06001e
			public const int language = 2131099678;
			
			// aapt resource value: 0x7f06001f
			public const int mobileApp = 2131099679;
			
			// aapt resource value: 0x7f06001b
			public const int password = 2131099675;
			
			// aapt resource value: 0x7f060006
			public const int progressBar = 2131099654;
			
			// aapt resource value: 0x7f060021
			public const int retries = 2131099681;
			
			// aapt resource value: 0x7f060022
			public const int retryInterval = 2131099682;
			
			// aapt resource value: 0x7f06001c
			public const int serverLocation = 2131099676;
			
			// aapt resource value: 0x7f060005
			public const int syncButton = 2131099653;
			
			// aapt resource value: 0x7f060004
			public const int serverConnections = 2131099652;
			
			// aapt resource value: 0x7f060002
			public const int add = 2131099650;
			
			// aapt resource value: 0x7f060010
			public const int menu_settings = 2131099664;
			
			// aapt resource value: 0x7f060011
			public const int menu_log = 2131099665;
			
			// aapt resource value: 0x7f060014
			public const int menu_about = 2131099668;
			
			// aapt resource value: 0x7f06000f
			public const int menu_importCfg = 2131099663;
			
			// aapt resource value: 0x7f060001
			public const int AboutLabel = 2131099649;
			
			// aapt resource value: 0x7f06000a
			public const int lblreceived = 2131099658;
			
			// aapt resource value: 0x7f06000c
			public const int lblRssi = 2131099660;
			
			// aapt resource value: 0x7f060008
			public const int lblsent = 2131099656;
			
			// aapt resource value: 0x7f060019
			public const int location = 2131099673;
			
			// aapt resource value: 0x7f060000
			public const int logo = 2131099648;
			
			// aapt resource value: 0x7f060017
			public const int name = 2131099671;
			
			// aapt resource value: 0x7f06000b
			public const int received = 2131099659;
			
			// aapt resource value: 0x7f06000d
			public const int textRssi = 2131099661;
			
			// aapt resource value: 0x7f060015
			public const int save = 2131099669;
			
			// aapt resource value: 0x7f060012
			public const int menu_db = 2131099666;
			
			// aapt resource value: 0x7f060009
			public const int sent = 2131099657;
			
			// aapt resource value: 0x7f06000e
			public const int menu_help = 2131099662;
			
			// aapt resource value: 0x7f060007
			public const int status = 2131099655;
			
			// aapt resource value: 0x7f060003
			public const int availableConnections = 2131099651;
			
			// aapt resource value: 0x7f060018
			public const int tvLocation = 2131099672;
			
			// aapt resource value: 0x7f060016
			public const int tvName = 2131099670;
			
			// aapt resource value: 0x7f060013
			public const int menu_update = 2131099667;
			
			// aapt resource value: 0x7f06001a
			public const int user = 2131099674;
			
			static Id() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Id() {
			}
		}
		
		public class Layout {
			
			// aapt resource value: 0x7f030000
			public const int About = 2130903040;
			
			// aapt resource value: 0x7f030001
			public const int ApkPackageAppNames = 2130903041;
			
			// aapt resource value: 0x7f030002
			public const int ClientLocation = 2130903042;
			
			// aapt resource value: 0x7f030003
			public const int Compression = 2130903043;
			
			// aapt resource value: 0x7f030004
			public const int Connection = 2130903044;
			
			// aapt resource value: 0x7f030005
			public const int ConnectionsMenu = 2130903045;
			
			// aapt resource value: 0x7f030006
			public const int Credentials = 2130903046;
			
			// aapt resource value: 0x7f030007
			public const int Language = 2130903047;
			
			// aapt resource value: 0x7f030008
			public const int Main = 2130903048;
			
			// aapt resource value: 0x7f030009
			public const int Menu = 2130903049;
			
			// aapt resource value: 0x7f03000a
			public const int MobileApp = 2130903050;
			
			// aapt resource value: 0x7f03000b
			public const int NewConnection = 2130903051;
			
			// aapt resource value: 0x7f03000c
			public const int NewConnectionMenu = 2130903052;
			
			// aapt resource value: 0x7f03000d
			public const int RetryParameters = 2130903053;
			
			// aapt resource value: 0x7f03000e
			public const int ServerConnectionsDialog = 2130903054;
			
			// aapt resource value: 0x7f030010
			public const int Settings = 2130903056;
			
			// aapt resource value: 0x7f03000f
			public const int SettingsHeaders = 2130903055;
			
			static Layout() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Layout() {
			}
		}
		
		public class String {
			
			// aapt resource value: 0x7f040062
			public const int InvalidNumber = 2130968674;
			
			// aapt resource value: 0x7f04005d
			public const int UpdateInProgress = 2130968669;
			
			// aapt resource value: 0x7f04005e
			public const int UpdatedMsg = 2130968670;
			
			// aapt resource value: 0x7f04005f
			public const int exportConfig = 2130968671;
			
			// aapt resource value: 0x7f040061
			public const int settingsExported = 2130968673;
			
			// aapt resource value: 0x7f040060
			public const int settingsSaved = 2130968672;
			
			// aapt resource value: 0x7f040013
			public const int version = 2130968595;
			
			// aapt resource value: 0x7f040001
			public const int ApplicationName = 2130968577;
			
			// aapt resource value: 0x7f04001e
			public const int ClientApplication_DeclinedSession = 2130968606;
			
			// aapt resource value: 0x7f040015
			public const int OutOfMemoryTryAgain = 2130968597;
			
			// aapt resource value: 0x7f040014
			public const int ClientApplication_SyncSucceeded = 2130968596;
			
			// aapt resource value: 0x7f040048
			public const int ClientApplication_UpdateConfirm = 2130968648;
			
			// aapt resource value: 0x7f040049
			public const int ClientApplication_UpdateWarning = 2130968649;
			
			// aapt resource value: 0x7f040010
			public const int ExitNexus = 2130968592;
			
			// aapt resource value: 0x7f040012
			public const int ExitWithoutSaveSettings = 2130968594;
			
			// aapt resource value: 0x7f040052
			public const int HttpCode = 2130968658;
			
			// aapt resource value: 0x7f040053
			public const int HttpCode0 = 2130968659;
			
			// aapt resource value: 0x7f040050
			public const int InvalidUsername = 2130968656;
			
			// aapt resource value: 0x7f04001a
			public const int DeleteConfirmationMessage = 2130968602;
			
			// aapt resource value: 0x7f04001b
			public const int DeleteConfirmationMessage2 = 2130968603;
			
			// aapt resource value: 0x7f04001d
			public const int ExistingDatabaseVerificationMessage = 2130968605;
			
			// aapt resource value: 0x7f04001c
			public const int SendConfirmationMessage = 2130968604;
			
			// aapt resource value: 0x7f040047
			public const int MainForm_UpdateSucceeded = 2130968647;
			
			// aapt resource value: 0x7f040057
			public const int NetworkConnectionFailure = 2130968663;
			
			// aapt resource value: 0x7f040058
			public const int NetworkConnectionFailureError = 2130968664;
			
			// aapt resource value: 0x7f040059
			public const int RetriesDesc = 2130968665;
			
			// aapt resource value: 0x7f040011
			public const int SaveSettings = 2130968593;
			
			// aapt resource value: 0x7f040016
			public const int ServerConnectionForm_DeleteConnection = 2130968598;
			
			// aapt resource value: 0x7f040018
			public const int ServerConnectionForm_DuplicateConnection = 2130968600;
			
			// aapt resource value: 0x7f040019
			public const int ServerConnectionForm_DuplicateUrl = 2130968601;
			
			// aapt resource value: 0x7f040017
			public const int ServerConnectionForm_FillConnection = 2130968599;
			
			// aapt resource value: 0x7f040055
			public const int ServerUnreachable = 2130968661;
			
			// aapt resource value: 0x7f040056
			public const int ServerUnreachableSendData = 2130968662;
			
			// aapt resource value: 0x7f040051
			public const int StatusCode = 2130968657;
			
			// aapt resource value: 0x7f040054
			public const int StatusCode510Error = 2130968660;
			
			// aapt resource value: 0x7f04004a
			public const int Warning = 2130968650;
			
			// aapt resource value: 0x7f040020
			public const int aboutNexus = 2130968608;
			
			// aapt resource value: 0x7f040029
			public const int add = 2130968617;
			
			// aapt resource value: 0x7f040043
			public const int availableConnections = 2130968643;
			
			// aapt resource value: 0x7f04000e
			public const int cancel = 2130968590;
			
			// aapt resource value: 0x7f040045
			public const int TryLater = 2130968645;
			
			// aapt resource value: 0x7f040032
			public const int clientLocation = 2130968626;
			
			// aapt resource value: 0x7f040033
			public const int clientLocationDesc = 2130968627;
			
			// aapt resource value: 0x7f04000f
			public const int close = 2130968591;
			
			// aapt resource value: 0x7f040030
			public const int compression = 2130968624;
			
			// aapt resource value: 0x7f040031
			public const int compressionDesc = 2130968625;
			
			// aapt resource value: 0x7f04003e
			public const int connection = 2130968638;
			
			// aapt resource value: 0x7f04003f
			public const int connectionDesc = 2130968639;
			
			// aapt resource value: 0x7f04003c
			public const int credentials = 2130968636;
			
			// aapt resource value: 0x7f04003d
			public const int credentialsDesc = 2130968637;
			
			// aapt resource value: 0x7f04002b
			public const int delete = 2130968619;
			
			// aapt resource value: 0x7f040003
			public const int DeleteApplicationAndData = 2130968579;
			
			// aapt resource value: 0x7f040004
			public const int deleteDb = 2130968580;
			
			// aapt resource value: 0x7f040006
			public const int DeleteHermesAndData = 2130968582;
			
			// aapt resource value: 0x7f040005
			public const int DeleteRtmAndData = 2130968581;
			
			// aapt resource value: 0x7f04002a
			public const int edit = 2130968618;
			
			// aapt resource value: 0x7f040044
			public const int FolderCreationNotificationMessage = 2130968644;
			
			// aapt resource value: 0x7f04003b
			public const int exitMessage = 2130968635;
			
			// aapt resource value: 0x7f04004d
			public const int ConfigImportErrorMsgFile = 2130968653;
			
			// aapt resource value: 0x7f040040
			public const int extraSettings = 2130968640;
			
			// aapt resource value: 0x7f04004b
			public const int importConfig = 2130968651;
			
			// aapt resource value: 0x7f04001f
			public const int InitializeLogMessage = 2130968607;
			
			// aapt resource value: 0x7f040039
			public const int language = 2130968633;
			
			// aapt resource value: 0x7f04003a
			public const int languageDesc = 2130968634;
			
			// aapt resource value: 0x7f04004c
			public const int ConfigConfirmationMsg = 2130968652;
			
			// aapt resource value: 0x7f040002
			public const int menu_help = 2130968578;
			
			// aapt resource value: 0x7f040034
			public const int mobileApkName = 2130968628;
			
			// aapt resource value: 0x7f040037
			public const int mobileApp = 2130968631;
			
			// aapt resource value: 0x7f040038
			public const int mobileAppDesc = 2130968632;
			
			// aapt resource value: 0x7f040036
			public const int mobileApplicationName = 2130968630;
			
			// aapt resource value: 0x7f040035
			public const int mobilePackageName = 2130968629;
			
			// aapt resource value: 0x7f040025
			public const int name = 2130968613;
			
			// aapt resource value: 0x7f040027
			public const int nameDesc = 2130968615;
			
			// aapt resource value: 0x7f04000d
			public const int No = 2130968589;
			
			// aapt resource value: 0x7f04000b
			public const int Ok = 2130968587;
			
			// aapt resource value: 0x7f04002d
			public const int password = 2130968621;
			
			// aapt resource value: 0x7f04002f
			public const int passwordDesc = 2130968623;
			
			// aapt resource value: 0x7f040022
			public const int received = 2130968610;
			
			// aapt resource value: 0x7f04005a
			public const int retries = 2130968666;
			
			// aapt resource value: 0x7f04005c
			public const int retryParameters = 2130968668;
			
			// aapt resource value: 0x7f04005b
			public const int retryinterval = 2130968667;
			
			// aapt resource value: 0x7f04000a
			public const int save = 2130968586;
			
			// aapt resource value: 0x7f040042
			public const int select = 2130968642;
			
			// aapt resource value: 0x7f040046
			public const int selectMobileApp = 2130968646;
			
			// aapt resource value: 0x7f040008
			public const int sendDb = 2130968584;
			
			// aapt resource value: 0x7f040023
			public const int sent = 2130968611;
			
			// aapt resource value: 0x7f040041
			public const int serverConnInfo = 2130968641;
			
			// aapt resource value: 0x7f040021
			public const int serverConnections = 2130968609;
			
			// aapt resource value: 0x7f040026
			public const int serverLocation = 2130968614;
			
			// aapt resource value: 0x7f040028
			public const int serverLocationDesc = 2130968616;
			
			// aapt resource value: 0x7f040009
			public const int settingsLabel = 2130968585;
			
			// aapt resource value: 0x7f04004e
			public const int ConfigImportMsg = 2130968654;
			
			// aapt resource value: 0x7f04004f
			public const int ConfigImportErrorMsg = 2130968655;
			
			// aapt resource value: 0x7f040024
			public const int signal = 2130968612;
			
			// aapt resource value: 0x7f040000
			public const int sync = 2130968576;
			
			// aapt resource value: 0x7f040007
			public const int updateClient = 2130968583;
			
			// aapt resource value: 0x7f04002c
			public const int user = 2130968620;
			
			// aapt resource value: 0x7f04002e
			public const int userDesc = 2130968622;
			
			// aapt resource value: 0x7f04000c
			public const int Yes = 2130968588;
			
			static String() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private String() {
			}
		}
	}
}
#pragma warning restore 1591
