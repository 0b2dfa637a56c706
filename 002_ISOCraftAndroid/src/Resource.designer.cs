#pragma warning disable 1591

namespace ISOCraft.Android {
	
	
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.0.99")]
	public partial class Resource {	
		public partial class Animation {
			
			public const int fade_in = 2130771968;
			
			static Animation() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Animation() {
			}
		}
		
		public partial class Attribute {
			
			static Attribute() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Attribute() {
			}
		}
		
		public class Boolean {
			public const int abc_action_bar_embed_tabs = 2130968576;
			
			public const int abc_config_actionMenuItemAllCaps = 2130968577;
			
			public const int enable_system_alarm_service_default = 2130968578;
			
			public const int enable_system_foreground_service_default = 2130968579;
			
			public const int enable_system_job_service_default = 2130968580;
			
			public const int mtrl_btn_textappearance_all_caps = 2130968581;
			
			public const int workmanager_test_configuration = 2130968582;
			
			static Boolean() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Boolean() {
			}
		}
		
		public partial class Color {
			static Color() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Color() {
			}
		}
		
		public partial class Drawable {
			
			public const int ic_add_to_queue_white_48dp = 2131099648;
			
			public const int ic_copyright_black_48dp = 2131099649;
			
			public const int ic_create_new_folder_white_48dp = 2131099650;
			
			public const int ic_file_black = 2131099651;
			
			public const int ic_folder_black_24dp = 2131099652;
			
			public const int ic_menu_clear_playlist = 2131099653;
			
			public const int ic_menu_close = 2131099654;
			
			public const int ic_menu_exit = 2131099655;
			
			public const int ic_menu_extract = 2131099656;
			
			public const int ic_menu_new = 2131099657;
			
			public const int ic_menu_open = 2131099658;
			
			public const int ic_menu_refresh = 2131099659;
			
			public const int ic_menu_save = 2131099660;
			
			public const int ic_menu_selectall = 2131099661;
			
			public const int ic_menu_upload = 2131099662;
			
			public const int ic_outline_star_24 = 2131099663;
			
			public const int ic_privacy_tip_24 = 2131099664;
			
			public const int logo = 2131099665;
			
			public const int toolbar_icon_landscape = 2131099666;
			
			static Drawable() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable() {
			}
		}
		
		public partial class Id {
			
			public const int adViewLayout = 2131165184;
			
			public const int cancel_button = 2131165185;
			
			public const int date = 2131165186;
			
			public const int extension = 2131165187;
			
			public const int file_progress = 2131165188;
			
			public const int filename = 2131165189;
			
			public const int files_progress = 2131165190;
			
			public const int gridList = 2131165191;
			
			public const int icon = 2131165192;
			
			public const int iso_size_value = 2131165193;
			
			public const int joliet_switch = 2131165194;
			
			public const int path_text = 2131165195;
			
			public const int size = 2131165196;
			
			public const int status_text = 2131165197;
			
			public const int task_progress_layout = 2131165198;
			
			public const int thumbnails_switch = 2131165199;
			
			static Id() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Id() {
			}
		}
		
		public partial class Layout {
			
			public const int GridItem = 2131230720;
			
			public const int ListItem = 2131230721;
			
			public const int Main = 2131230722;
			
			public const int Settings = 2131230723;
			
			static Layout() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Layout() {
			}
		}
		
		public partial class Raw {
			
			public const int license = 2131296256;
			
			public const int reference_license = 2131296257;
			
			static Raw() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Raw() {
			}
		}
		
		public partial class String {
			
			public const int accept_prompt = 2131361792;
			
			public const int action_close = 2131361793;
			
			public const int action_exit = 2131361794;
			
			public const int action_extract = 2131361795;
			
			public const int action_extract_iso = 2131361796;
			
			public const int action_import = 2131361797;
			
			public const int action_license = 2131361798;
			
			public const int action_new = 2131361799;
			
			public const int action_new_folder = 2131361800;
			
			public const int action_open = 2131361801;
			
			public const int action_open_source = 2131361802;
			
			public const int action_privacy = 2131361803;
			
			public const int action_refresh = 2131361804;
			
			public const int action_remove = 2131361805;
			
			public const int action_remove_all = 2131361806;
			
			public const int action_rename = 2131361807;
			
			public const int action_save = 2131361808;
			
			public const int action_yes = 2131361809;
			
			public const int app_name = 2131361810;
			
			public const int busy_task_notification = 2131361811;
			
			public const int cancel_prompt = 2131361812;
			
			public const int close_prompt = 2131361813;
			
			public const int exit_message = 2131361814;
			
			public const int exit_prompt = 2131361815;
			
			public const int export_finish_notification = 2131361816;
			
			public const int files_inaccessible_error = 2131361817;
			
			public const int help_message = 2131361818;
			
			public const int import_files_prompt = 2131361819;
			
			public const int import_folder_prompt = 2131361820;
			
			public const int iso_export_access_error = 2131361821;
			
			public const int iso_inaccessible_error = 2131361822;
			
			public const int license_header = 2131361823;
			
			public const int menu_help = 2131361824;
			
			public const int menu_settings = 2131361825;
			
			public const int missing_files_notification = 2131361826;
			
			public const int ok_prompt = 2131361827;
			
			public const int privacy_message = 2131361828;
			
			public const int prompt_filename = 2131361829;
			
			public const int prompt_new_folder = 2131361830;
			
			public const int prompt_overwrite = 2131361831;
			
			public const int prompt_rename = 2131361832;
			
			public const int prompt_saf_dir = 2131361833;
			
			public const int show_thumbnails_setting = 2131361834;
			
			public const int task_canceled_notification = 2131361835;
			
			public const int use_joliet_setting = 2131361836;
			
			static String() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private String() {
			}
		}
		
		public partial class Style {
			
			public const int AppTheme = 2131427328;
			
			static Style() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}
	}
}
#pragma warning restore 1591
