/*
 * Builds, once per process, a static list of nineteen installation packages, each with its units,
 * extra files, registry entries and values, log keys, installer path templates and requirements,
 * and then runs each package's own Analyze. The Packages property and GetPackage both trigger
 * Setup, so the list is filled lazily on first use and shared by every caller through static
 * fields. GetPackage resolves a free-form name against that list in up to three passes, from a
 * flattened substring test to a word-and-initial matcher made of NamesEqual, MatchWord and
 * MatchAbbreviation. GetProgramFilesPath and ApplicationKey each resolve a folder or registry key
 * once and cache it in a static field.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace SyraVia
{
	/// <summary>
	/// This is a catalogue for all known AXIS software components and their installation packages.
	/// </summary>
	public class Catalogue
	{
		// Has the catalogue been initialized
		private static bool isInitialized = false;

		// The packages
		private static List<Package> packages = new List<Package>();

		// The registry key for the application
		private static Microsoft.Win32.RegistryKey appKey = null;

		/// <summary>
		/// Cached base folder read from the registry on the first GetProgramFilesPath call; null
		/// until then, and not refreshed afterwards.
		/// </summary>
		private static string programFiles;


		/// <summary>
		/// Call Setup() to generate the fixed list of locally installed packages
		/// and their installed units.
		/// </summary>
		protected static void Setup()
		{
			// The flag is set only at the very end of Setup, so once the list is built every later
			// call, including the one GetPackage makes on each lookup, returns here without adding
			// packages a second time.
			if (isInitialized)
			{
				return;
			}

			// Save the Microsoft.DirectX.Diagnostics.dll
			string dx = Path.Combine( Path.GetDirectoryName(Application.ExecutablePath), "Microsoft.DirectX.Diagnostics.dll");
			// The assembly is written from an embedded resource into the executable's folder only
			// when no file of that name exists there, so an existing copy is never overwritten.
			if (!File.Exists(dx))
			{
				File.WriteAllBytes(dx, Resources.Microsoft_DirectX_Diagnostics_dll);
			}

			// Common Components
			Package p = AddPackage("AXIS Media Control Embedded", "AXIS Media Control Embedded", true, true, true, false);
			// The flag is set on the package object itself rather than through AddPackage; it is
			// in place before Analyze runs in the loop at the end of Setup.
			p.UninstallWithAxisSetup = true;
			// AddUnit returns the created unit; u is reassigned throughout Setup and used further
			// only where AddFile follows. Each unit gets a display name, a file name, an
			// identifier string that may be empty, and two or three flags.
			Unit u = p.AddUnit("AXIS Media Control", "AxisMediaControlEmb.dll", "{DE625294-70E6-45ED-B895-CFFA13AEB044}", true, false, true);
			p.AddUnit("RTP Source Filter", "AxisRTPSrcFilterEmb.ax", "{67B1A88A-B5D2-48B1-BF93-EB74D6FCB077}", false, false);
			p.AddUnit("Picture Event Filter", "AxPicEventsFilterEmb.ax", "{0173EEF5-1FDE-479C-9F24-34C3CB0B3243}", false, false);
			p.AddUnit("Audio module", "AudioEmb.dll", "{C111A91F-D4EC-4D22-8D27-C3BCB0389F43}", false, false);
			p.AddUnit("File Writer module", "AxisFileWriterEmb.dll", "{24E31783-87EF-4765-A430-4C8A983ACE16}", false, false);
			p.AddUnit("Overlay Mixer Filter", "AxisOverlayFilterEmb.ax", "{03825DEB-4BC8-4344-ACF7-EC390A8A5A21}", false, true);
			// An empty identifier string is passed for the plain files in this package, such as
			// executables and text files.
			p.AddUnit("Control Panel Launcher", "AxisControlPanelLauncher.exe", "", false, true);
			p.AddUnit("Release notes", "releasenotes.txt", "", false, true);
			p.AddUnit("Setup program", "setup.exe", "", false, true);
			p.AddUnit("Removal info", "setup.rem", "", false, true);
			p.AddUnit("Old readme", "readme2.txt", "", false, true);

			// Each settings path is registered twice, once under the AppDataLow branch of
			// HKEY_CURRENT_USER and once directly under Software, for both the subkey and its
			// parent.
			p.AddRegistryEntry("HKEY_CURRENT_USER\\Software\\AppDataLow\\Software\\Axis Communications\\AXIS Media Control\\Accessed Servers", false, true);
			p.AddRegistryEntry("HKEY_CURRENT_USER\\Software\\Axis Communications\\AXIS Media Control\\Accessed Servers", false, true);
			p.AddRegistryEntry("HKEY_CURRENT_USER\\Software\\AppDataLow\\Software\\Axis Communications\\AXIS Media Control", true, true);
			// Only this entry keeps its return value, because values are then attached to it one
			// by one; cpl_command is the only value passed true, every other value false.
			RegistryEntry regKey1 = p.AddRegistryEntry("HKEY_CURRENT_USER\\Software\\Axis Communications\\AXIS Media Control", true, true);
			regKey1.AddValue("cpl_command", true);
			regKey1.AddValue("snapshot_dir", false);
			regKey1.AddValue("audio_mute_speaker", false);
			regKey1.AddValue("audio_mute_mic", false);
			regKey1.AddValue("audio_ptt", false);
			regKey1.AddValue("audio_buffer_level", false);
			regKey1.AddValue("window_handles", false);
			regKey1.AddValue("mpeg4_advanced_renderer", false);
			regKey1.AddValue("mpeg4_dec_mode", false);
			regKey1.AddValue("recording_dropdown_limit", false);
			regKey1.AddValue("net_timeout", false);
			regKey1.AddValue("enable_reconnect", false);
			regKey1.AddValue("reconnection_strategy", false);
			regKey1.AddValue("net_multicast_if", false);
			regKey1.AddValue("net_unicast_protocol", false);
			regKey1.AddValue("snapshot_feedback", false);
			regKey1.AddValue("controls_button_actions", false);
			regKey1.AddValue("ptz", false);
			regKey1.AddValue("ptz_joystick", false);
			regKey1.AddValue("recording_limit_value", false);
			regKey1.AddValue("recording_feedback", false);
			regKey1.AddValue("audio_config_url", false);

			regKey1.AddValue("h264_advanced_renderer", false);
			regKey1.AddValue("h264_dec_mode", false);
			regKey1.AddValue("mpeg2_advanced_renderer", false);
			regKey1.AddValue("mpeg2_dec_mode", false);
			regKey1.AddValue("mpeg4_advanced_renderer", false);
			regKey1.AddValue("mpeg4_dec_mode", false);
			regKey1.AddValue("net_rtp_delay", false);
			regKey1.AddValue("recording_dir", false);

			// Each log key pairs a label with a full HKEY_LOCAL_MACHINE path and a flag; the same
			// labels recur in later packages, sometimes with different paths.
			p.AddLogKey("AMC log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\Axis Media Control", true);
			p.AddLogKey("Filter log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\AxisRTPSrcFilterEmb", true);
			p.AddLogKey("FileWriter log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\AxisFileWriter", true);

			// Uninstall paths to AMC msi installations
			p.AddCabPath("AXIS_Media_Control\\cab_mpeg4_audio\\mpeg4_audio_{0}.{1}.{2}.{3}-{4}\\AMC.cab");
			// Together with the template above, three templates name the same file and differ only
			// in the version folder's suffix: a fifth placeholder, none, or a literal -1.
			p.AddCabPath("AXIS_Media_Control\\cab_mpeg4_audio\\mpeg4_audio_{0}.{1}.{2}.{3}\\AMC.cab");
			p.AddCabPath("AXIS_Media_Control\\cab_mpeg4_audio\\mpeg4_audio_{0}.{1}.{2}.{3}-1\\AMC.cab");

			// AXIS Media Control SDK Components
			p = AddPackage("AXIS Media Control SDK Components", "Components", true, true, true, false);
			// Same shape as the package above but with different file names and identifiers; the
			// HKEY_CURRENT_USER entries and the value list below repeat the earlier ones exactly,
			// so both packages cover the same settings keys.
			p.AddUnit("AXIS Media Control", "AxisMediaControl.dll", "{745395C8-D0E1-4227-8586-624CA9A10A8D}", true, false, true);
			p.AddUnit("Audio Module", "Audio.dll", "{53D71A20-15BA-4884-A778-07A75F6049F4}", false, false);
			p.AddUnit("RTP Source Filter", "AxisRTPSrcFilter.ax", "{4F1D0C59-5ECC-4028-87F3-482191D2230F}", false, false);
			p.AddUnit("Picture Event Filter", "AxPicEventsFilter.ax", "{833CAF80-A132-4FEF-8188-2A6004E3F239}", false, false);
			p.AddUnit("HTTP Source Filter", "HTTPStreamSourceFilter.ax", "{BC35E1AD-B98B-408e-8BC8-BF17CC09A981}", false, true);
			p.AddUnit("File Writer Module", "AxisFileWriter.dll", "{FFBCF410-CF16-4391-AB6C-B5613061EDA8}", false, true);
			p.AddUnit("Overlay Mixer Filter", "AxisOverlayFilter.ax", "{F83004AD-524B-4887-B049-2D3407161D24}", false, true);

			p.AddRegistryEntry("HKEY_CURRENT_USER\\Software\\AppDataLow\\Software\\Axis Communications\\AXIS Media Control\\Accessed Servers", false, true);
			p.AddRegistryEntry("HKEY_CURRENT_USER\\Software\\Axis Communications\\AXIS Media Control\\Accessed Servers", false, true);
			p.AddRegistryEntry("HKEY_CURRENT_USER\\Software\\AppDataLow\\Software\\Axis Communications\\AXIS Media Control", true, true);
			regKey1 = p.AddRegistryEntry("HKEY_CURRENT_USER\\Software\\Axis Communications\\AXIS Media Control", true, true);
			regKey1.AddValue("cpl_command", true);
			regKey1.AddValue("snapshot_dir", false);
			regKey1.AddValue("audio_mute_speaker", false);
			regKey1.AddValue("audio_mute_mic", false);
			regKey1.AddValue("audio_ptt", false);
			regKey1.AddValue("audio_buffer_level", false);
			regKey1.AddValue("window_handles", false);
			regKey1.AddValue("mpeg4_advanced_renderer", false);
			regKey1.AddValue("mpeg4_dec_mode", false);
			regKey1.AddValue("recording_dropdown_limit", false);
			regKey1.AddValue("net_timeout", false);
			regKey1.AddValue("enable_reconnect", false);
			regKey1.AddValue("reconnection_strategy", false);
			regKey1.AddValue("net_multicast_if", false);
			regKey1.AddValue("net_unicast_protocol", false);
			regKey1.AddValue("snapshot_feedback", false);
			regKey1.AddValue("controls_button_actions", false);
			regKey1.AddValue("ptz", false);
			regKey1.AddValue("ptz_joystick", false);
			regKey1.AddValue("recording_limit_value", false);
			regKey1.AddValue("recording_feedback", false);
			regKey1.AddValue("audio_config_url", false);

			regKey1.AddValue("h264_advanced_renderer", false);
			regKey1.AddValue("h264_dec_mode", false);
			regKey1.AddValue("mpeg2_advanced_renderer", false);
			regKey1.AddValue("mpeg2_dec_mode", false);
			regKey1.AddValue("mpeg4_advanced_renderer", false);
			regKey1.AddValue("mpeg4_dec_mode", false);
			regKey1.AddValue("net_rtp_delay", false);
			regKey1.AddValue("recording_dir", false);

			p.AddLogKey("AMC log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\Axis Media Control", true);
			p.AddLogKey("Filter log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\AxisRTPSrcFilter", true);
			p.AddLogKey("FileWriter log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\AxisFileWriter", true);

			// AXIS Media Parser SDK Components
			p = AddPackage("AXIS Media Parser SDK Components", "Components", true, false, false, false);
			// Several units in this package share file names and identifier strings with the
			// package above, so the same file can belong to more than one package.
			p.AddUnit("AXIS Media Parser", "AxisMediaParser.dll", "{C6C6F73C-D2FC-49CB-97AE-CD15251FE33E}", true, false, true);
			p.AddUnit("AXIS Media Viewer", "AxisMediaViewer.dll", "{AAD0CA6B-829A-40AA-B2FF-22B397D10ED9}", true, false, false);
			p.AddUnit("RTP Source Filter", "AxisRTPSrcFilter.ax", "{4F1D0C59-5ECC-4028-87F3-482191D2230F}", false, false);
			p.AddUnit("HTTP Multipart Source Filter", "AxisHTTPMPSrcFilter.ax", "{1A643A97-F45E-40bd-82BB-3DA946A249EB}", false, false);
			p.AddUnit("Audio Module", "Audio.dll", "{53D71A20-15BA-4884-A778-07A75F6049F4}", false, false);
			p.AddUnit("File Writer Module", "AxisFileWriter.dll", "{FFBCF410-CF16-4391-AB6C-B5613061EDA8}", false, true);

			p.AddLogKey("RTP filter log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\AxisRTPSrcFilter", true);
			p.AddLogKey("HTTP filter log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\Axis Multipart Source Filter", false);
			p.AddLogKey("FileWriter log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\AxisFileWriter", true);

			// MPEG 4 Video Decoder
			p = AddPackage("AXIS MPEG-4 Video Decoder", "Components", true, false, true, false);
			u = p.AddUnit("AXIS MPEG-4 Video Decoder", "AxMP4Dec.dll", "{c32fe9f1-a857-48b0-b7bf-065b5792f28d}", true, false, true);
			// AddFile attaches an absolute path in addition to the unit's own file name, so one
			// unit can also cover a copy kept outside the package folder.
			u.AddFile(@"C:\Windows\Downloaded Program Files\AxMP4Dec.dll");
			p.AddLogKey("Log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\AxisMP4Dec", true);
			// Each decoder package gets two templates, a four-part and then a three-part version
			// folder.
			p.AddCabPath("AXIS_decoders\\MPEG-4\\{0}.{1}.{2}.{3}\\AxisMPEG4DecoderSetup.msi");
			p.AddCabPath("AXIS_decoders\\MPEG-4\\{0}.{1}.{2}\\AxisMPEG4DecoderSetup.msi");

			// H264 Video Decoder
			p = AddPackage("AXIS H.264 Video Decoder", "Components", true, false, true, false);
			u = p.AddUnit("AXIS H.264 Video Decoder", "AxH264Dec.dll", "{7340F0E4-AEDA-47C6-8971-9DB314030BD7}", true, false, true);
			p.AddLogKey("Log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\AXIS H264 Decoder DMO", true);
			p.AddCabPath("AXIS_decoders\\H.264\\{0}.{1}.{2}.{3}\\AxisH264DecoderSetup.msi");
			p.AddCabPath("AXIS_decoders\\H.264\\{0}.{1}.{2}\\AxisH264DecoderSetup.msi");

			// AAC Audio Decoder
			p = AddPackage("AXIS AAC Audio Decoder", "Components", true, false, true, false);
			u = p.AddUnit("AXIS AAC Audio Decoder", "AxAacDec.dll", "{ba7a56eb-d1b9-443b-96e9-086532a378f1}", true, false, true);
			u.AddFile(@"C:\Windows\Downloaded Program Files\AxAacDec.dll");
			p.AddLogKey("Log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\AXIS AAC Decoder DMO", true);
			p.AddCabPath("AXIS_decoders\\AAC\\{0}.{1}.{2}.{3}\\AxisAACDecoderSetup.msi");
			p.AddCabPath("AXIS_decoders\\AAC\\{0}.{1}.{2}\\AxisAACDecoderSetup.msi");

			// G711/AMR Audio Decoder
			p = AddPackage("AXIS G.7xx Audio Decoder", "", true, false, true, false);
			// The package path is empty, so each unit's file name carries its own subfolder and
			// the two units here sit in different folders.
			p.AddUnit("AXIS G.7xx Audio Decoder", "Components\\Audio.dll", "{D1F283E1-DF6F-41e4-AED1-EB1D6B4B0AE1}", true, true, true);
			u = p.AddUnit("AXIS G.7xx Audio Decoder Embedded", "AXIS Media Control Embedded\\AudioEmb.dll", "{3AE4A063-A3DA-461B-8ED9-3303AB417EA4}", false, true, false);
			p.AddLogKey("Log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\Axis Media Control", true);

			// MJPEG Decoder
			p = AddPackage("AXIS MJPEG Video Decoder", "Components", true, false, true, false);
			u = p.AddUnit("AXIS MJPEG Video Decoder", "AxMJPGDec.dll", "{29020fe0-3833-4be2-a7f0-42841d4b45f0}", true, false, true);
			p.AddLogKey("Log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\Axis MJPEG Decoder DMO", true);
			p.AddCabPath("AXIS_decoders\\MJPEG\\{0}.{1}.{2}.{3}\\AxisMJPEGDecoderSetup.msi");
			p.AddCabPath("AXIS_decoders\\MJPEG\\{0}.{1}.{2}\\AxisMJPEGDecoderSetup.msi");

			// Moonlight MPEG 4 Video Decoder
			p = AddPackage("Moonlight MPEG-4 Video Decoder", "Components", false, false, true, false);
			u = p.AddUnit("Moonlight MPEG-4 Decoder", "mmpeg4dec.ax", "{32C11E38-E587-4BE9-9ABB-D69158C21CE5}", true, false, true);
			u.AddFile(@"C:\Windows\Downloaded Program Files\mmpeg4dec.ax");

			// MPEG 2 Video Decoder
			p = AddPackage("AXIS MPEG-2 Video Decoder", "Components", true, false, true, false);
			u = p.AddUnit("AXIS MPEG-2 Decoder", "mpgdec.ax", "{F50B3F13-19C4-11CF-AA9A-02608C9BABA2}", true, false, true);
			u.AddFile(@"C:\Windows\Downloaded Program Files\mpgdec.ax");

			// MJPEG Capture Driver
			p = AddPackage("AXIS MJPEG Capture Driver", "Components", true, false, false, false);
			u = p.AddUnit("AXIS MJPEG Capture Driver", "AxisMJPEGCaptureDriver.ax", "{7BB7689B-1635-498d-9214-6AF9C829D052}", true, false, true);
			p.AddLogKey("Log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\Axis MJPEG Capture Driver", false);
			p.UninstallWithAxisSetup = true;

			// Joystick Module SDK Components
			p = AddPackage("AXIS Joystick SDK Components", "Components", true, true, true, false);
			u = p.AddUnit("AXIS Joystick Module", "AxisJoystickModule.dll", "{A087542B-DF45-4CCA-8E4D-8BE8BD243547}", true, false, true);
			p.AddLogKey("Joystick log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\Axis Joystick Module", true);

			// AXIS Camera Station
			p = AddPackage("AXIS Camera Station", "AXIS Camera Station", false, false, false, false);
			// Five packages set UninstallWithInnoSetup and three set UninstallWithAxisSetup; no
			// package sets both.
			p.UninstallWithInnoSetup = true;
			u = p.AddUnit("AXIS Camera Station executable", "AcsService.exe", "", true, false, true);
			u = p.AddUnit("Restarter", "Restart.exe", "", false, true);
			u = p.AddUnit("Custom Actions Setup", "SetupCustomActions.exe", "", false, true);
			u = p.AddUnit("Traybar Menu", "TraybarMenu.exe", "", false, true);
			u = p.AddUnit("Common Gui", "CommonGui.dll", "", true, false);
			u = p.AddUnit("Video main executable", "VideoMain.exe", "", false, false);
			u = p.AddUnit("Utilities Library", "Util.dll", "", true, false);
			u = p.AddUnit("Attento Grabber", "AttentoGrabber.dll", "", false, true);
			u = p.AddUnit("Attento Library", "Attentolib.dll", "", false, true);
			u = p.AddUnit("edtftpnet Library", "edtftpnet.dll", "", false, true);
			u = p.AddUnit("#Zip Library", "SharpZipLib.dll", "", false, true);
			u = p.AddUnit("Image Clarifier", "ImageClarifier.dll", "{8EFF07E7-4A6D-4303-8BF2-36115F9C32DD}", false, true);
			p.AddLogKey("Log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\Axis Camera Station", false);
			// {1:D2} and {2:D3} pad the minor and build numbers with zeros to 2 and 3 digits.
			p.AddCabPath("AXIS_Camera_Station\\{0}_{1:D2}_{2:D3}\\Client\\AxisCameraStationSetup.exe");

			// AXIS Camera Station 3 Components 
			p = AddPackage("AXIS Camera Station 3 Components", "Components", false, false, false, false);
			// Every unit here passes true, false, false, and all but the first reuse file names
			// and identifiers from the separate decoder and SDK packages above.
			p.AddUnit("ACS Source Filter", "AxisAcsSrcFilter.ax", "{CE19EA22-CD5A-427C-8B57-F0FA91D6DBB8}", true, false, false);
			p.AddUnit("File Writer Module", "AxisFileWriter.dll", "{FFBCF410-CF16-4391-AB6C-B5613061EDA8}", true, false, false);
			p.AddUnit("AXIS Media Viewer", "AxisMediaViewer.dll", "{AAD0CA6B-829A-40AA-B2FF-22B397D10ED9}", true, false, false);
			p.AddUnit("AXIS H.264 Video Decoder", "AxH264Dec.dll", "{7340F0E4-AEDA-47C6-8971-9DB314030BD7}", true, false, false);
			p.AddUnit("AXIS MJPEG Video Decoder", "AxMJPGDec.dll", "{29020fe0-3833-4be2-a7f0-42841d4b45f0}", true, false, false);
			p.AddUnit("AXIS MPEG-4 Video Decoder", "AxMP4Dec.dll", "{c32fe9f1-a857-48b0-b7bf-065b5792f28d}", true, false, false);
			p.AddUnit("AXIS AAC Audio Decoder", "AxAacDec.dll", "{ba7a56eb-d1b9-443b-96e9-086532a378f1}", true, false, false);
			p.AddUnit("AXIS G.7xx Audio Decoder", "Audio.dll", "{D1F283E1-DF6F-41e4-AED1-EB1D6B4B0AE1}", true, false, false);
			p.AddLogKey("FileWriter log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\AxisFileWriter", true);
			p.AddLogKey("MPEG-4 log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\AxisMP4Dec", true);
			p.AddLogKey("H.264 log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\AXIS H264 Decoder DMO", true);
			p.AddLogKey("AAC log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\AXIS AAC Decoder DMO", true);
			p.AddLogKey("G.711 log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\Axis Media Control", true);
			p.AddLogKey("MJPEG log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\Axis MJPEG Decoder DMO", true);
			p.AddCabPath("AXIS_Camera_Station_MSE\\{0}_{1:D2}_{2:D3}\\AxisCameraStationSetup_Release.exe");

			// These requirements are added before the loop at the end of Setup adds the shared
			// set, so this package receives two entries each for the OS major version and for
			// physical memory; how they combine is up to Package.AddRequirement.
			p.AddRequirement("SystemInfo.dwOSMajorVersion", 5L);
			p.AddRequirement("SystemInfo.dwOSMinorVersion", 1L);
			p.AddRequirement("SystemInfo.ullPhysicalMemory", 1024000000L);

			// AXIS Camera Management
			p = AddPackage("AXIS Camera Management", "AXIS Camera Management", false, false, true, true);
			p.UninstallWithInnoSetup = true;
			u = p.AddUnit("Executable", "AxisCameraManagement.exe", "", true, false, true);
			u = p.AddUnit("Bonjour Library", "Bonjour.dll", "", true, false);
			u = p.AddUnit("Common Library", "Common.dll", "", true, false);
			u = p.AddUnit("Device Manager Library", "DeviceMgr.dll", "", true, false);
			u = p.AddUnit("#Zip Library", "SharpZipLib.dll", "", false, false);
			u = p.AddUnit("log4net", "log4net.dll", "", false, false);
			u = p.AddUnit("XPTable", "XPTable.dll", "", false, false);

			// AXIS Virtual Camera 2
			p = AddPackage("AXIS Virtual Camera 2", "AXIS Virtual Camera 2", false, false, true, true);
			p.UninstallWithInnoSetup = true;
			// This package and the next two list identical units and differ only in name and
			// folder.
			p.AddUnit("Executable", "VirtualCamera.exe", "", true, false, true);
			p.AddUnit("Camera Engine Library", "CameraEngine.dll", "", true, false);
			p.AddUnit("Wizard Library", "WizardLibrary.dll", "", true, false);
			p.AddUnit("XPTable", "XPTable.dll", "", true, false);

			// AXIS Virtual Camera 3
			p = AddPackage("AXIS Virtual Camera 3", "AXIS Virtual Camera 3", false, false, true, true);
			p.UninstallWithInnoSetup = true;
			p.AddUnit("Executable", "VirtualCamera.exe", "", true, false, true);
			p.AddUnit("Camera Engine Library", "CameraEngine.dll", "", true, false);
			p.AddUnit("Wizard Library", "WizardLibrary.dll", "", true, false);
			p.AddUnit("XPTable", "XPTable.dll", "", true, false);

			// AXIS Virtual Camera 3.00 Beta
			p = AddPackage("AXIS Virtual Camera 3.00 Beta", "AXIS Virtual Camera 3.00 Beta", false, false, true, true);
			p.UninstallWithInnoSetup = true;
			p.AddUnit("Executable", "VirtualCamera.exe", "", true, false, true);
			p.AddUnit("Camera Engine Library", "CameraEngine.dll", "", true, false);
			p.AddUnit("Wizard Library", "WizardLibrary.dll", "", true, false);
			p.AddUnit("XPTable", "XPTable.dll", "", true, false);

			// AXIS Matroska File Splitter
			p = AddPackage("AXIS Matroska File Splitter", "AXIS Matroska File Splitter", true, false, true, false);
			u = p.AddUnit("AXIS Matroska File Splitter", "AxMatroskaSplitter.ax", "{C696DDDC-D62B-48a0-A449-369700F96903}", true, false, true);
			p.AddLogKey("Log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Axis Communications\\AXIS Matroska File Splitter", true);
			// The returned entry is reused for a second file-extension key; each of the two keys
			// gets a single value named Source Filter, passed true, and the two entries differ
			// only in their first flag.
			RegistryEntry regKey3 = p.AddRegistryEntry("HKEY_CLASSES_ROOT\\Media Type\\Extensions\\.mkv", true, false);
			regKey3.AddValue("Source Filter", true);
			regKey3 = p.AddRegistryEntry("HKEY_CLASSES_ROOT\\Media Type\\Extensions\\.axmkv", false, false);
			regKey3.AddValue("Source Filter", true);
			p.UninstallWithAxisSetup = true;

			// Analyze all packages
			foreach (Package pack in packages )
			{
				// Every package receives these four shared requirements here, after all package
				// definitions, so one change applies to all nineteen packages.
				pack.AddRequirement("SystemInfo.dwOSMajorVersion", 4L);
				pack.AddRequirement("SystemInfo.dwDirectXVersionMajor", 9L);
				pack.AddRequirement("SystemInfo.dwDirectXVersionMinor", 0L);
				pack.AddRequirement("SystemInfo.ullPhysicalMemory", 128000000L);
				// Analyze runs once per package, after all of that package's definitions and the
				// shared requirements above have been added.
				pack.Analyze();
			}

			// Set last, so the flag marks a list that is fully built and analyzed.
			isInitialized = true;
		}


		/// <summary>
		/// Reference to all known packages
		/// </summary>
		public static IList<Package> Packages
		{
			get
			{
				// Setup checks the same flag itself, so this test only saves a call.
				if (!isInitialized)
				{
					Setup();
				}
				// Callers get a read-only wrapper over the live list: they cannot add or remove
				// through it, but packages added later with AddPackage still show up in it.
				return packages.AsReadOnly();
			}
		}


		/// <summary>
		/// Add a package
		/// </summary>
		/// <param name="theName">Package name, e.g. "AXIS Media Control"</param>
		/// <param name="thePath">Package path</param>
		/// <param name="repair">Package should be reinstalled</param>
		/// <param name="defaults">Default registry settings should be reinstalled</param>
		/// <param name="wipe">All package data should be wiped before reinstallation</param>
		/// <param name="removeDirectoryOnWipe">The package installation directory should also be removed.</param>
		/// <returns>The added package</returns>
		public static Package AddPackage(string theName, string thePath, bool repair, bool defaults, bool wipe, bool removeDirectoryOnWipe)
		{
			// Names are not checked for duplicates; a repeated name adds a second package, and
			// GetPackage can then find both.
			Package pack = new Package(theName, thePath, repair, defaults, wipe, removeDirectoryOnWipe);
			// Index is the list count taken before the add, so it equals the package's position:
			// the first package gets 0 and the nineteenth gets 18.
			pack.Index = packages.Count;
			packages.Add(pack);

			return pack;
		}


		/// <summary>
		/// Retrieve the Program Files path for the current culture and operating system
		/// </summary>
		/// <param name="thePath">Path relative "Program Files" directory</param>
		/// <returns>The actual path to the specified directory</returns>
		public static string GetProgramFilesPath(string thePath)
		{
			// The folder is looked up once and cached in programFiles; every later call reuses it,
			// whatever path it is given.
			if (programFiles == null)
			{
				// Find out the directory name for "Program Files"
				if (is64BitOS())
				{
					// Registry.GetValue returns its third argument when the named value is missing
					// under an existing key.
					programFiles = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion",
						"ProgramFilesDir (x86)",
						@"C:\ProgramFilesDir (x86)");
				}
				else
				{
					programFiles = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion",
						"ProgramFilesDir",
						@"C:\Program Files");
				}
			}

			// Rooted paths, such as the absolute paths passed to AddFile, come back unchanged; a
			// relative path like Components is placed under the fixed company subfolder of the
			// cached folder.
			if (!Path.IsPathRooted(thePath))
			{
				return Path.Combine(Path.Combine(programFiles, "Axis Communications"), thePath);
			}

			return thePath;
		}


		/// <summary>
		/// Reference to the application registry key. If it doesn't exist, it's created. 
		/// </summary>
		public static Microsoft.Win32.RegistryKey ApplicationKey
		{
			get
			{
				// The key is created lazily and cached; if creation throws, the exception is
				// swallowed, appKey stays null, the getter returns null, and the next access tries
				// again.
				if (appKey == null)
				{
					try
					{
						// CreateSubKey opens an existing key or creates a missing one, and returns
						// it with write access.
						Microsoft.Win32.RegistryKey swKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software");
						Microsoft.Win32.RegistryKey axisKey = swKey.CreateSubKey("Axis Communications");
						// The full key is HKEY_CURRENT_USER\Software\Axis Communications\TorsaLix.
						// CreateSubKey opens each level if it already exists.
						appKey = axisKey.CreateSubKey("TorsaLix");
						// The intermediate keys are closed once the leaf key is open; appKey
						// itself is kept open because it is cached.
						axisKey.Close();
						swKey.Close();
					}
					catch (Exception)
					{
					}
				}

				return appKey;
			}
		}


		/// <summary>
		/// Find a package by this name
		/// </summary>
		/// <param name="theName">The name</param>
		/// <returns>The package or null</returns>
		public static Package GetPackage(string theName)
		{
			// Setup returns at once after its first run, so this call only ensures the list is
			// built before searching.
			Setup();

			List<Package> hits = new List<Package>();
			// First pass: the query is lower-cased and stripped of spaces, double quotes, dots and
			// hyphens, then sought as a substring of each name flattened the same way, except that
			// quotes are not stripped from names. For example, Media Parser becomes mediaparser,
			// which occurs inside a name that flattens to mediaparsersdkcomponents. A null query
			// throws here, and a query that flattens to empty matches every package.
			string match = theName.ToLower().Replace(" ", "").Replace("\"", "").Replace(".", "").Replace("-", "");

			foreach (Package p in packages)
			{
				if (p.Name.ToLower().Replace(" ", "").Replace(".", "").Replace("-", "").Contains(match))
				{
					hits.Add(p);
				}

			}

			if (hits.Count == 0)
			{
				// Second, try again with more liberal matching
				string liberalMatch = theName.ToLower().Replace("\"", "").Replace(".", " ").Replace("-", " ");
				// Second pass, only when the first found nothing: dots and hyphens become spaces
				// instead of being removed, and the query is the first argument to NamesEqual, so
				// each word of the package name must appear whole in the query or be stood for by
				// a single initial.
				foreach (Package p in packages)
				{
					if (NamesEqual(liberalMatch, p.Name.ToLower().Replace(".", " ").Replace("-", " ")))
					{
						hits.Add(p);
					}
				}
			}

			if (hits.Count == 0)
			{
				// Third, try again with more liberal matching and assume we want the package embedded version
				string embeddedMatch = theName.ToLower().Replace("\"", "").Replace(".", " ").Replace("-", " ") + " embedded";
				// Third pass: the query gets embedded appended, so abc checked against the name
				// alpha beta charlie embedded matches the three initials, then the whole word
				// embedded, and returns true.
				foreach (Package p in packages)
				{
					if (NamesEqual(embeddedMatch, p.Name.ToLower().Replace(".", " ").Replace("-", " ")))
					{
						hits.Add(p);
					}
				}
			}

			// No hit gives null, one hit is returned directly, and several hits are narrowed
			// below; all hits come from the same pass because later passes run only when earlier
			// ones found nothing.
			if (hits.Count == 0)
			{
				return null;
			}
			else if (hits.Count == 1)
			{
				return hits[0];
			}
			else
			{
				// More than one hit, check the hits
				foreach (Package hit in hits)
				{
					// The first hit whose flattened name equals the flattened query wins;
					// otherwise the earliest-added hit is returned, since hits keeps list order.
					if (hit.Name.ToLower().Replace(" ", "").Replace(".", "").Replace("-", "").Equals(match))
					{
						return hit;
					}
				}

				// Apparently not an exact match, so return the first hit
				return hits[0];
			}

		}


		/// <summary>
		/// Check if the names match, assuming certain liberty in terms of ommitted words and word abbreviations.
		/// The theName1 is assumed to be the longest of the names (i.e. more words, longer words) and the theName2
		/// the shorter.
		/// </summary>
		/// <param name="theName1">Longer of the two names.</param>
		/// <param name="theName2">Shorter of the two names.</param>
		/// <returns>True if theName2 is a subset of theName1.</returns>
		private static bool NamesEqual(string theName1, string theName2)
		{
			// Walks both strings with one cursor each; every step first tries a whole-word match
			// and, failing that, an initial-letter match. For example, abc against alpha beta
			// charlie consumes a, b and c as initials and ends with both cursors at the end, so
			// the result is true, while abcd fails because the name runs out first.
			bool match = true;
			int indexName1 = 0, indexName2 = 0;

			while (match)
			{
				// Both strings used up together is the only exit that keeps match true.
				if (indexName1 >= theName1.Length && indexName2 >= theName2.Length)
				{
					break;
				}
				else if (indexName1 >= theName1.Length || indexName2 >= theName2.Length)
				{
					// One string ended before the other, so any leftover word or letter means no
					// match.
					match = false;
					break;
				}

				// The helpers move the cursors by ref; each success either consumes input or finds
				// both strings used up, so the loop always progresses, and if both helpers fail,
				// match becomes false and the loop stops.
				if (!MatchWord(theName1, ref indexName1, theName2, ref indexName2))
				{
					match = MatchAbbreviation(theName1, ref indexName1, theName2, ref indexName2);
				}
			}

			return match;
		}


		/// <summary>
		/// Try to match a full word from String1 with a full word from String2, taking omissions
		/// in string2 (but not in String1) into account
		/// </summary>
		private static bool MatchWord(string theString1, ref int theIndex1, string theString2, ref int theIndex2)
		{

			// Leading spaces are skipped in both strings, and the cursors stay advanced even when
			// the method returns false, so MatchAbbreviation starts from the same positions.
			while (theIndex1 < theString1.Length && theString1.Substring(theIndex1, 1).Equals(" "))
			{
				// Skip whitespace
				theIndex1++;
			}

			while (theIndex2 < theString2.Length && theString2.Substring(theIndex2, 1).Equals(" "))
			{
				// Skip whitespace
				theIndex2++;
			}

			// Both strings used up after the spaces counts as a match; only one used up does not.
			if (theIndex2 >= theString2.Length && theIndex1 >= theString1.Length)
			{
				return true;
			}
			else if (theIndex2 >= theString2.Length || theIndex1 >= theString1.Length)
			{
				return false;
			}

			// The second string's word runs from its cursor to the next space or to the end, and
			// end is where its cursor moves on success.
			int end = theString2.IndexOf(" ", theIndex2);
			string word2 = "";
			if (end < 0)
			{
				word2 = theString2.Substring(theIndex2).Trim();
				end = theString2.Length;
			}
			else
			{
				word2 = theString2.Substring(theIndex2, end - theIndex2).Trim();
			}
			// The rest of the first string must begin with the whole word: video decoder passes
			// against video, but vid does not.
			if (word2.Length > 0 && theString1.Substring(theIndex1).Trim().StartsWith(word2))
			{
				theIndex2 = end;
				// The first cursor moves past the first occurrence of the word at or after its
				// position, which is the spot just tested because the remaining text starts with
				// that word.
				theIndex1 = theString1.IndexOf(word2, theIndex1) + word2.Length;
				return true;
			}

			return false;
		}


		/// <summary>
		/// Try to match a word from String1 with a word from String2, taking both abbreviations
		/// and omissions into account. String1 is assumed to be the full, unabbreviated version.
		/// </summary>
		private static bool MatchAbbreviation(string theString1, ref int theIndex1, string theString2, ref int theIndex2)
		{
			while (theIndex1 < theString1.Length && theString1.Substring(theIndex1, 1).Equals(" "))
			{
				// Skip whitespace
				theIndex1++;
			}

			while (theIndex2 < theString2.Length && theString2.Substring(theIndex2, 1).Equals(" "))
			{
				// Skip whitespace
				theIndex2++;
			}

			if (theIndex2 >= theString2.Length && theIndex1 >= theString1.Length)
			{
				return true;
			}
			else if (theIndex2 >= theString2.Length || theIndex1 >= theString1.Length)
			{
				return false;
			}

			int end = theString2.IndexOf(" ", theIndex2);
			string word2 = "";
			if (end < 0)
			{
				end = theString2.Length;
				word2 = theString2.Substring(theIndex2).Trim();
			}
			else
			{
				word2 = theString2.Substring(theIndex2, end - theIndex2).Trim();
			}

			// Only one character is compared: the first string's current letter against the first
			// letter of the second string's word, such as b against beta.
			if (word2.Length > 0 && theString1.Substring(theIndex1, 1).Equals(word2.Substring(0, 1)))
			{
				// One letter of the first string stands for a whole word of the second, so the
				// first cursor moves by one and the second skips the whole word.
				theIndex1++;
				theIndex2 = end;
				return true;
			}

			return false;
		}


		/// <summary>
		/// Check if the current operating system is 64-bit.
		/// </summary>
		private static bool is64BitOS()
		{
			// IntPtr.Size is 8 bytes when the process runs as 64-bit and 4 when it runs as 32-bit.
			if (IntPtr.Size == 8)
			{
				return true;
			}

			return false;
		}
	}
}
