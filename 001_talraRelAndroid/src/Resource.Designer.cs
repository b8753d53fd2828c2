#pragma warning disable 1591

namespace talraRel.Android {
	
	
	/// <summary>
	///  AAPT generated file to help with access to resources
	///</summary>
	public partial class Resource {
		
		public partial class Array {
			
			// aapt resource value: 0x7F060000
			public const int iso_3166_countries = 2131099648;
			
			static Array() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			private Array() {
			}
		}
		
		public partial class Color {
			
			// aapt resource value: 0x7F070001
			public const int ButtonRedColor = 2131165185;
			
			// aapt resource value: 0x7F070000
			public const int primaryColor = 2131165184;
			
			static Color() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			private Color() {
			}
		}
		
		public partial class Drawable {
			
			// aapt resource value: 0x7F020008
			public const int Icon = 2130837512;
			
			// aapt resource value: 0x7F020000
			public const int baseline_flash_off_black_24dp = 2130837504;
			
			// aapt resource value: 0x7F020001
			public const int baseline_flash_on_black_24dp = 2130837505;
			
			// aapt resource value: 0x7F020002
			public const int btn_notification_reply = 2130837506;
			
			// aapt resource value: 0x7F020003
			public const int comments_emailbg = 2130837507;
			
			// aapt resource value: 0x7F02008B
			public const int editor_background = 2130837643;
			
			// aapt resource value: 0x7F02008C
			public const int editor_background_focused = 2130837644;
			
			// aapt resource value: 0x7F020004
			public const int ic_free_pin = 2130837508;
			
			// aapt resource value: 0x7F020005
			public const int ic_my_place_pin = 2130837509;
			
			// aapt resource value: 0x7F02017D
			public const int ic_notify = 2130837885;
			
			// aapt resource value: 0x7F020006
			public const int ic_requested_pin = 2130837510;
			
			// aapt resource value: 0x7F020007
			public const int ic_share = 2130837511;
			
			// aapt resource value: 0x7F020009
			public const int icon_48x48 = 2130837513;
			
			// aapt resource value: 0x7F02000A
			public const int qrtest = 2130837514;
			
			// aapt resource value: 0x7F02000B
			public const int rec = 2130837515;
			
			// aapt resource value: 0x7F02000C
			public const int shadow = 2130837516;
			
			// aapt resource value: 0x7F02000D
			public const int stop = 2130837517;
			
			static Drawable() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			private Drawable() {
			}
		}
		
		public partial class Id {
			
			// aapt resource value: 0x7F090034
			public const int MagicButton = 2131296308;
			
			// aapt resource value: 0x7F090035
			public const int SwitchButton = 2131296309;
			
			// aapt resource value: 0x7F090032
			public const int TimerLayout = 2131296306;
			
			// aapt resource value: 0x7F090033
			public const int TimerText = 2131296307;
			
			// aapt resource value: 0x7F090017
			public const int addMore_button = 2131296279;
			
			// aapt resource value: 0x7F090041
			public const int area = 2131296321;
			
			// aapt resource value: 0x7F090021
			public const int border = 2131296289;
			
			// aapt resource value: 0x7F09001E
			public const int btnTestAlert = 2131296286;
			
			// aapt resource value: 0x7F09003E
			public const int button = 2131296318;
			
			// aapt resource value: 0x7F09003F
			public const int button_2 = 2131296319;
			
			// aapt resource value: 0x7F09001B
			public const int button_capture = 2131296283;
			
			// aapt resource value: 0x7F09002B
			public const int cancelBtn = 2131296299;
			
			// aapt resource value: 0x7F09001A
			public const int cancelText = 2131296282;
			
			// aapt resource value: 0x7F09002C
			public const int captureButtonView = 2131296300;
			
			// aapt resource value: 0x7F09002A
			public const int captureLayout = 2131296298;
			
			// aapt resource value: 0x7F090023
			public const int check = 2131296291;
			
			// aapt resource value: 0x7F090042
			public const int container = 2131296322;
			
			// aapt resource value: 0x7F090016
			public const int delete_button = 2131296278;
			
			// aapt resource value: 0x7F09002D
			public const int finishBtn = 2131296301;
			
			// aapt resource value: 0x7F09001D
			public const int finishText = 2131296285;
			
			// aapt resource value: 0x7F090019
			public const int flashView = 2131296281;
			
			// aapt resource value: 0x7F090025
			public const int guideBackground = 2131296293;
			
			// aapt resource value: 0x7F090029
			public const int guideController = 2131296297;
			
			// aapt resource value: 0x7F090027
			public const int guideImages = 2131296295;
			
			// aapt resource value: 0x7F090028
			public const int guidePadding = 2131296296;
			
			// aapt resource value: 0x7F090026
			public const int guideScroll = 2131296294;
			
			// aapt resource value: 0x7F090022
			public const int image = 2131296290;
			
			// aapt resource value: 0x7F09001C
			public const int imageCountText = 2131296284;
			
			// aapt resource value: 0x7F090020
			public const int listSelection = 2131296288;
			
			// aapt resource value: 0x7F090040
			public const int local_result_text = 2131296320;
			
			// aapt resource value: 0x7F09000C
			public const int multi_image_camera_goto_count = 2131296268;
			
			// aapt resource value: 0x7F09000A
			public const int multi_image_camera_goto_layout = 2131296266;
			
			// aapt resource value: 0x7F09000F
			public const int multi_image_cancel = 2131296271;
			
			// aapt resource value: 0x7F090008
			public const int multi_image_capture = 2131296264;
			
			// aapt resource value: 0x7F09000D
			public const int multi_image_capture_controls = 2131296269;
			
			// aapt resource value: 0x7F090000
			public const int multi_image_capture_layout = 2131296256;
			
			// aapt resource value: 0x7F090010
			public const int multi_image_finish = 2131296272;
			
			// aapt resource value: 0x7F090009
			public const int multi_image_flash = 2131296265;
			
			// aapt resource value: 0x7F090002
			public const int multi_image_flash_view = 2131296258;
			
			// aapt resource value: 0x7F09000E
			public const int multi_image_goto_capture_layout = 2131296270;
			
			// aapt resource value: 0x7F09000B
			public const int multi_image_goto_icon = 2131296267;
			
			// aapt resource value: 0x7F090007
			public const int multi_image_grid_controls = 2131296263;
			
			// aapt resource value: 0x7F090004
			public const int multi_image_grid_layout = 2131296260;
			
			// aapt resource value: 0x7F090005
			public const int multi_image_grid_title = 2131296261;
			
			// aapt resource value: 0x7F090006
			public const int multi_image_grid_view = 2131296262;
			
			// aapt resource value: 0x7F090003
			public const int multi_image_question_title = 2131296259;
			
			// aapt resource value: 0x7F090001
			public const int multi_image_texture_view = 2131296257;
			
			// aapt resource value: 0x7F090011
			public const int overlay = 2131296273;
			
			// aapt resource value: 0x7F090015
			public const int pager = 2131296277;
			
			// aapt resource value: 0x7F090024
			public const int previewView = 2131296292;
			
			// aapt resource value: 0x7F090030
			public const int scanner_availability_notice = 2131296304;
			
			// aapt resource value: 0x7F09003D
			public const int spinner_country = 2131296317;
			
			// aapt resource value: 0x7F090018
			public const int surfaceView = 2131296280;
			
			// aapt resource value: 0x7F090014
			public const int textView_image_count = 2131296276;
			
			// aapt resource value: 0x7F090013
			public const int textView_question_title = 2131296275;
			
			// aapt resource value: 0x7F090012
			public const int textView_section_title = 2131296274;
			
			// aapt resource value: 0x7F090038
			public const int text_address = 2131296312;
			
			// aapt resource value: 0x7F090039
			public const int text_address2 = 2131296313;
			
			// aapt resource value: 0x7F09003A
			public const int text_city = 2131296314;
			
			// aapt resource value: 0x7F090037
			public const int text_prompt = 2131296311;
			
			// aapt resource value: 0x7F09003B
			public const int text_state = 2131296315;
			
			// aapt resource value: 0x7F09003C
			public const int text_zipcode = 2131296316;
			
			// aapt resource value: 0x7F09002E
			public const int tiltLayout = 2131296302;
			
			// aapt resource value: 0x7F09002F
			public const int tiltText = 2131296303;
			
			// aapt resource value: 0x7F09001F
			public const int txtDialogTitle = 2131296287;
			
			// aapt resource value: 0x7F090031
			public const int videoView1 = 2131296305;
			
			// aapt resource value: 0x7F090036
			public const int webView = 2131296310;
			
			static Id() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			private Id() {
			}
		}
		
		public partial class Layout {
			
			// aapt resource value: 0x7F040001
			public const int ActivityFullSizeImage = 2130968577;
			
			// aapt resource value: 0x7F040002
			public const int ActivityMultiImage = 2130968578;
			
			// aapt resource value: 0x7F040005
			public const int GridItemMultiImage = 2130968581;
			
			// aapt resource value: 0x7F04000C
			public const int VideoRecordActivity = 2130968588;
			
			// aapt resource value: 0x7F040000
			public const int activity_legacy_multi_image = 2130968576;
			
			// aapt resource value: 0x7F040003
			public const int alert_test = 2130968579;
			
			// aapt resource value: 0x7F040004
			public const int answer_content_dialog = 2130968580;
			
			// aapt resource value: 0x7F040006
			public const int listview_detail = 2130968582;
			
			// aapt resource value: 0x7F040007
			public const int panoramic = 2130968583;
			
			// aapt resource value: 0x7F040008
			public const int scanner_layout = 2130968584;
			
			// aapt resource value: 0x7F040009
			public const int shipping_test_dialog = 2130968585;
			
			// aapt resource value: 0x7F04000A
			public const int tabs = 2130968586;
			
			// aapt resource value: 0x7F04000B
			public const int toolbar = 2130968587;
			
			// aapt resource value: 0x7F04000D
			public const int view_badge_webview = 2130968589;
			
			// aapt resource value: 0x7F04000E
			public const int view_generic_address_form = 2130968590;
			
			// aapt resource value: 0x7F04000F
			public const int vision_barcode = 2130968591;
			
			static Layout() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			private Layout() {
			}
		}
		
		public partial class Mipmap {
			
			// aapt resource value: 0x7F030000
			public const int Pin_Accepted = 2130903040;
			
			// aapt resource value: 0x7F030001
			public const int Pin_Business = 2130903041;
			
			// aapt resource value: 0x7F030002
			public const int Pin_Coverage = 2130903042;
			
			// aapt resource value: 0x7F030003
			public const int Pin_GreenTag = 2130903043;
			
			// aapt resource value: 0x7F030004
			public const int Pin_LastStop = 2130903044;
			
			// aapt resource value: 0x7F030005
			public const int Pin_LoadedContact = 2130903045;
			
			// aapt resource value: 0x7F030006
			public const int Pin_LoadedCoverage = 2130903046;
			
			// aapt resource value: 0x7F030007
			public const int Pin_LoadedObjective = 2130903047;
			
			// aapt resource value: 0x7F030008
			public const int Pin_Message = 2130903048;
			
			// aapt resource value: 0x7F030009
			public const int Pin_SalesForceMember = 2130903049;
			
			// aapt resource value: 0x7F03000A
			public const int Pin_Waypoint = 2130903050;
			
			static Mipmap() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			private Mipmap() {
			}
		}
		
		public partial class String {
			
			// aapt resource value: 0x7F080003
			public const int shortcut_history = 2131230723;
			
			// aapt resource value: 0x7F080001
			public const int shortcut_messages = 2131230721;
			
			// aapt resource value: 0x7F080002
			public const int shortcut_payments = 2131230722;
			
			// aapt resource value: 0x7F080000
			public const int shortcut_upload = 2131230720;
			
			static String() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			private String() {
			}
		}
		
		public partial class Xml {
			
			// aapt resource value: 0x7F050000
			public const int app_shortcuts = 2131034112;
			
			// aapt resource value: 0x7F050001
			public const int file_paths = 2131034113;
			
			static Xml() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			private Xml() {
			}
		}
		
		public partial class Styleable {
			
			public static int[] ActionBar;
			public static int[] ActionBarLayout;
			public static int[] ActionMenuItemView;
			public static int[] ActionMode;
			public static int[] ActivityChooserView;
			public static int[] AlertDialog;
			public static int[] AppBarLayout;
			public static int[] AppBarLayoutStates;
			public static int[] AppBarLayout_Layout;
			public static int[] AppCompatImageView;
			public static int[] AppCompatSeekBar;
			public static int[] AppCompatTextHelper;
			public static int[] AppCompatTextView;
			public static int[] AppCompatTheme;
			public static int[] BottomNavigationView;
			public static int[] BottomSheetBehavior_Layout;
			public static int[] ButtonBarLayout;
			public static int[] CardView;
			public static int[] CirclePageIndicator;
			public static int[] CollapsingToolbarLayout;
			public static int[] CollapsingToolbarLayout_Layout;
			public static int[] ColorStateListItem;
			public static int[] CompoundButton;
			public static int[] CoordinatorLayout;
			public static int[] CoordinatorLayout_Layout;
			public static int[] DesignTheme;
			public static int[] DrawerArrowToggle;
			public static int[] FloatingActionButton;
			public static int[] FloatingActionButton_Behavior_Layout;
			public static int[] FontFamily;
			public static int[] FontFamilyFont;
			public static int[] ForegroundLinearLayout;
			public static int[] LinearLayoutCompat;
			public static int[] LinearLayoutCompat_Layout;
			public static int[] ListPopupWindow;
			public static int[] LoadingImageView;
			public static int[] MapAttrs;
			public static int[] MediaRouteButton;
			public static int[] MenuGroup;
			public static int[] MenuItem;
			public static int[] MenuView;
			public static int[] NavigationView;
			public static int[] PopupWindow;
			public static int[] PopupWindowBackgroundState;
			public static int[] RecycleListView;
			public static int[] RecyclerView;
			public static int[] ScrimInsetsFrameLayout;
			public static int[] ScrollingViewBehavior_Layout;
			public static int[] SearchView;
			public static int[] SignInButton;
			public static int[] SnackbarLayout;
			public static int[] Spinner;
			public static int[] SwitchCompat;
			public static int[] TabItem;
			public static int[] TabLayout;
			public static int[] TextAppearance;
			public static int[] TextInputLayout;
			public static int[] Toolbar;
			public static int[] View;
			public static int[] ViewBackgroundHelper;
			public static int[] ViewPagerIndicator;
			public static int[] ViewStubCompat;
			
			static Styleable() {
				ActionBar = new int[] {
					2130772032,
					2130772034,
					2130772035,
					2130772036,
					2130772037,
					2130772038,
					2130772039,
					2130772040,
					2130772041,
					2130772042,
					2130772043,
					2130772044,
					2130772045,
					2130772046,
					2130772047,
					2130772048,
					2130772049,
					2130772050,
					2130772051,
					2130772052,
					2130772053,
					2130772054,
					2130772055,
					2130772056,
					2130772057,
					2130772058,
					2130772059,
					2130772060,
					2130772130};
				
				ActionBarLayout = new int[] {
					16842931};
				
				ActionMenuItemView = new int[] {
					16843071};
				
				ActionMode = new int[] {
					2130772032,
					2130772038,
					2130772039,
					2130772043,
					2130772045,
					2130772061};
				
				ActivityChooserView = new int[] {
					2130772062,
					2130772063};
				
				AlertDialog = new int[] {
					16842994,
					2130772064,
					2130772065,
					2130772066,
					2130772067,
					2130772068,
					2130772069};
				
				AppBarLayout = new int[] {
					16842964,
					16843919,
					16844096,
					2130772059,
					2130772277};
				
				AppBarLayoutStates = new int[] {
					2130772278,
					2130772279};
				
				AppBarLayout_Layout = new int[] {
					2130772280,
					2130772281};
				
				AppCompatImageView = new int[] {
					16843033,
					2130772070,
					2130772071,
					2130772072};
				
				AppCompatSeekBar = new int[] {
					16843074,
					2130772073,
					2130772074,
					2130772075};
				
				AppCompatTextHelper = new int[] {
					16842804,
					16843117,
					16843118,
					16843119,
					16843120,
					16843666,
					16843667};
				
				AppCompatTextView = new int[] {
					16842804,
					2130772076,
					2130772077,
					2130772078,
					2130772079,
					2130772080,
					2130772081,
					2130772082};
				
				AppCompatTheme = new int[] {
					16842839,
					16842926,
					2130772083,
					2130772084,
					2130772085,
					2130772086,
					2130772087,
					2130772088,
					2130772089,
					2130772090,
					2130772091,
					2130772092,
					2130772093,
					2130772094,
					2130772095,
					2130772096,
					2130772097,
					2130772098,
					2130772099,
					2130772100,
					2130772101,
					2130772102,
					2130772103,
					2130772104,
					2130772105,
					2130772106,
					2130772107,
					2130772108,
					2130772109,
					2130772110,
					2130772111,
					2130772112,
					2130772113,
					2130772114,
					2130772115,
					2130772116,
					2130772117,
					2130772118,
					2130772119,
					2130772120,
					2130772121,
					2130772122,
					2130772123,
					2130772124,
					2130772125,
					2130772126,
					2130772127,
					2130772128,
					2130772129,
					2130772130,
					2130772131,
					2130772132,
					2130772133,
					2130772134,
					2130772135,
					2130772136,
					2130772137,
					2130772138,
					2130772139,
					2130772140,
					2130772141,
					2130772142,
					2130772143,
					2130772144,
					2130772145,
					2130772146,
					2130772147,
					2130772148,
					2130772149,
					2130772150,
					2130772151,
					2130772152,
					2130772153,
					2130772154,
					2130772155,
					2130772156,
					2130772157,
					2130772158,
					2130772159,
					2130772160,
					2130772161,
					2130772162,
					2130772163,
					2130772164,
					2130772165,
					2130772166,
					2130772167,
					2130772168,
					2130772169,
					2130772170,
					2130772171,
					2130772172,
					2130772173,
					2130772174,
					2130772175,
					2130772176,
					2130772177,
					2130772178,
					2130772179,
					2130772180,
					2130772181,
					2130772182,
					2130772183,
					2130772184,
					2130772185,
					2130772186,
					2130772187,
					2130772188,
					2130772189,
					2130772190,
					2130772191,
					2130772192,
					2130772193,
					2130772194,
					2130772195,
					2130772196,
					2130772197,
					2130772198,
					2130772199};
				
				BottomNavigationView = new int[] {
					2130772059,
					2130772320,
					2130772321,
					2130772322,
					2130772323};
				
				BottomSheetBehavior_Layout = new int[] {
					2130772282,
					2130772283,
					2130772284};
				
				ButtonBarLayout = new int[] {
					2130772200};
				
				CardView = new int[] {
					16843071,
					16843072,
					2130772020,
					2130772021,
					2130772022,
					2130772023,
					2130772024,
					2130772025,
					2130772026,
					2130772027,
					2130772028,
					2130772029,
					2130772030};
				
				CirclePageIndicator = new int[] {
					2130772369,
					2130772370,
					2130772371,
					2130772372,
					2130772373,
					2130772374,
					2130772375,
					2130772376};
				
				CollapsingToolbarLayout = new int[] {
					2130772034,
					2130772285,
					2130772286,
					2130772287,
					2130772288,
					2130772289,
					2130772290,
					2130772291,
					2130772292,
					2130772293,
					2130772294,
					2130772295,
					2130772296,
					2130772297,
					2130772298,
					2130772299};
				
				CollapsingToolbarLayout_Layout = new int[] {
					2130772300,
					2130772301};
				
				ColorStateListItem = new int[] {
					16843173,
					16843551,
					2130772201};
				
				CompoundButton = new int[] {
					16843015,
					2130772202,
					2130772203};
				
				CoordinatorLayout = new int[] {
					2130772302,
					2130772303};
				
				CoordinatorLayout_Layout = new int[] {
					16842931,
					2130772304,
					2130772305,
					2130772306,
					2130772307,
					2130772308,
					2130772309};
				
				DesignTheme = new int[] {
					2130772310,
					2130772311,
					2130772312};
				
				DrawerArrowToggle = new int[] {
					2130772204,
					2130772205,
					2130772206,
					2130772207,
					2130772208,
					2130772209,
					2130772210,
					2130772211};
				
				FloatingActionButton = new int[] {
					2130772059,
					2130772275,
					2130772276,
					2130772313,
					2130772314,
					2130772315,
					2130772316,
					2130772317};
				
				FloatingActionButton_Behavior_Layout = new int[] {
					2130772318};
				
				FontFamily = new int[] {
					2130772359,
					2130772360,
					2130772361,
					2130772362,
					2130772363,
					2130772364};
				
				FontFamilyFont = new int[] {
					16844082,
					16844083,
					16844095,
					2130772365,
					2130772366,
					2130772367};
				
				ForegroundLinearLayout = new int[] {
					16843017,
					16843264,
					2130772319};
				
				LinearLayoutCompat = new int[] {
					16842927,
					16842948,
					16843046,
					16843047,
					16843048,
					2130772042,
					2130772212,
					2130772213,
					2130772214};
				
				LinearLayoutCompat_Layout = new int[] {
					16842931,
					16842996,
					16842997,
					16843137};
				
				ListPopupWindow = new int[] {
					16843436,
					16843437};
				
				LoadingImageView = new int[] {
					2130771991,
					2130771992,
					2130771993};
				
				MapAttrs = new int[] {
					2130771968,
					2130771969,
					2130771970,
					2130771971,
					2130771972,
					2130771973,
					2130771974,
					2130771975,
					2130771976,
					2130771977,
					2130771978,
					2130771979,
					2130771980,
					2130771981,
					2130771982,
					2130771983,
					2130771984,
					2130771985,
					2130771986,
					2130771987,
					2130771988,
					2130771989,
					2130771990};
				
				MediaRouteButton = new int[] {
					16843071,
					16843072,
					2130772018,
					2130772019};
				
				MenuGroup = new int[] {
					16842766,
					16842960,
					16843156,
					16843230,
					16843231,
					16843232};
				
				MenuItem = new int[] {
					16842754,
					16842766,
					16842960,
					16843014,
					16843156,
					16843230,
					16843231,
					16843233,
					16843234,
					16843235,
					16843236,
					16843237,
					16843375,
					2130772215,
					2130772216,
					2130772217,
					2130772218,
					2130772219,
					2130772220,
					2130772221,
					2130772222,
					2130772223,
					2130772224};
				
				MenuView = new int[] {
					16842926,
					16843052,
					16843053,
					16843054,
					16843055,
					16843056,
					16843057,
					2130772225,
					2130772226};
				
				NavigationView = new int[] {
					16842964,
					16842973,
					16843039,
					2130772059,
					2130772320,
					2130772321,
					2130772322,
					2130772323,
					2130772324,
					2130772325};
				
				PopupWindow = new int[] {
					16843126,
					16843465,
					2130772227};
				
				PopupWindowBackgroundState = new int[] {
					2130772228};
				
				RecycleListView = new int[] {
					2130772229,
					2130772230};
				
				RecyclerView = new int[] {
					16842948,
					16842993,
					2130771997,
					2130771998,
					2130771999,
					2130772000,
					2130772001,
					2130772002,
					2130772003,
					2130772004,
					2130772005};
				
				ScrimInsetsFrameLayout = new int[] {
					2130772326};
				
				ScrollingViewBehavior_Layout = new int[] {
					2130772327};
				
				SearchView = new int[] {
					16842970,
					16843039,
					16843296,
					16843364,
					2130772231,
					2130772232,
					2130772233,
					2130772234,
					2130772235,
					2130772236,
					2130772237,
					2130772238,
					2130772239,
					2130772240,
					2130772241,
					2130772242,
					2130772243};
				
				SignInButton = new int[] {
					2130771994,
					2130771995,
					2130771996};
				
				SnackbarLayout = new int[] {
					16843039,
					2130772059,
					2130772328};
				
				Spinner = new int[] {
					16842930,
					16843126,
					16843131,
					16843362,
					2130772060};
				
				SwitchCompat = new int[] {
					16843044,
					16843045,
					16843074,
					2130772244,
					2130772245,
					2130772246,
					2130772247,
					2130772248,
					2130772249,
					2130772250,
					2130772251,
					2130772252,
					2130772253,
					2130772254};
				
				TabItem = new int[] {
					16842754,
					16842994,
					16843087};
				
				TabLayout = new int[] {
					2130772329,
					2130772330,
					2130772331,
					2130772332,
					2130772333,
					2130772334,
					2130772335,
					2130772336,
					2130772337,
					2130772338,
					2130772339,
					2130772340,
					2130772341,
					2130772342,
					2130772343,
					2130772344};
				
				TextAppearance = new int[] {
					16842901,
					16842902,
					16842903,
					16842904,
					16842906,
					16842907,
					16843105,
					16843106,
					16843107,
					16843108,
					16843692,
					2130772076,
					2130772082};
				
				TextInputLayout = new int[] {
					16842906,
					16843088,
					2130772345,
					2130772346,
					2130772347,
					2130772348,
					2130772349,
					2130772350,
					2130772351,
					2130772352,
					2130772353,
					2130772354,
					2130772355,
					2130772356,
					2130772357,
					2130772358};
				
				Toolbar = new int[] {
					16842927,
					16843072,
					2130772034,
					2130772037,
					2130772041,
					2130772053,
					2130772054,
					2130772055,
					2130772056,
					2130772057,
					2130772058,
					2130772060,
					2130772255,
					2130772256,
					2130772257,
					2130772258,
					2130772259,
					2130772260,
					2130772261,
					2130772262,
					2130772263,
					2130772264,
					2130772265,
					2130772266,
					2130772267,
					2130772268,
					2130772269,
					2130772270,
					2130772271};
				
				View = new int[] {
					16842752,
					16842970,
					2130772272,
					2130772273,
					2130772274};
				
				ViewBackgroundHelper = new int[] {
					16842964,
					2130772275,
					2130772276};
				
				ViewPagerIndicator = new int[] {
					2130772368};
				
				ViewStubCompat = new int[] {
					16842960,
					16842994,
					16842995};
				
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			private Styleable() {
			}
		}
	}
}
#pragma warning restore 1591
