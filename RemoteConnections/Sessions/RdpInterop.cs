/*
 * Declares managed views of the Remote Desktop client's COM interfaces: client settings, drive
 * redirection, named extended properties and the client's events. The IUnknown-based interfaces
 * bind each method to a native function only by its declaration order. The event interface binds
 * by DispId instead.
 */
using System.Runtime.InteropServices;

namespace RemoteConnections.Sessions;

/// <summary>
/// ComImport with this Guid makes a cast of the client's object to this type query COM for that
/// interface ID.
/// </summary>
[ComImport]
[Guid("4f6996d5-d7b1-412c-b0ff-063718566907")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IMsRdpClientNonScriptable5
{
	/// <summary>
	/// This method takes the first vtable slot after IUnknown's three. Each Slot member below fills
	/// one entry, so the named setters stay at their native positions.
	/// </summary>
	void SetClearTextPassword([MarshalAs(UnmanagedType.BStr)] string password);
	/// <summary>
	/// Adding, removing or reordering any Slot member shifts every later method onto a different
	/// native function.
	/// </summary>
	void Slot4();
	void Slot5();
	void Slot6();
	void Slot7();
	void Slot8();
	void Slot9();
	void Slot10();
	void Slot11();
	void ResetPassword();
	void Slot13();
	void Slot14();
	void Slot15();
	void Slot16();
	/// <summary>
	/// VariantBool marshals true as -1 and false as 0 in a two-byte VARIANT_BOOL.
	/// </summary>
	void SetShowRedirectionWarningDialog([MarshalAs(UnmanagedType.VariantBool)] bool show);
	void Slot18();
	void SetPromptForCredentials([MarshalAs(UnmanagedType.VariantBool)] bool prompt);
	void Slot20();
	void SetNegotiateSecurityLayer([MarshalAs(UnmanagedType.VariantBool)] bool negotiate);
	void Slot22();
	void SetEnableCredSspSupport([MarshalAs(UnmanagedType.VariantBool)] bool enable);
	void Slot24();
	void SetRedirectDynamicDrives([MarshalAs(UnmanagedType.VariantBool)] bool redirect);
	void Slot26();
	void SetRedirectDynamicDevices([MarshalAs(UnmanagedType.VariantBool)] bool redirect);
	void Slot28();
	void Slot29();
	/// <summary>
	/// The native interface pointer comes back wrapped as an IMsRdpDriveCollection, so its drives
	/// can be counted and fetched by index.
	/// </summary>
	IMsRdpDriveCollection GetDriveCollection();
	void SetWarnAboutSendingCredentials([MarshalAs(UnmanagedType.VariantBool)] bool warn);
	void Slot32();
	void SetWarnAboutClipboardRedirection([MarshalAs(UnmanagedType.VariantBool)] bool warn);
	void Slot34();
	void SetConnectionBarText([MarshalAs(UnmanagedType.BStr)] string text);
	void Slot36();
	void Slot37();
	void Slot38();
	void Slot39();
	void Slot40();
	void Slot41();
	void Slot42();
	void SetWarnAboutPrinterRedirection([MarshalAs(UnmanagedType.VariantBool)] bool warn);
	void Slot44();
	void SetAllowCredentialSaving([MarshalAs(UnmanagedType.VariantBool)] bool allow);
	void Slot46();
	void SetPromptForCredsOnClient([MarshalAs(UnmanagedType.VariantBool)] bool prompt);
	void Slot48();
	void Slot49();
	void Slot50();
	void Slot51();
	void Slot52();
	void SetUseMultimon([MarshalAs(UnmanagedType.VariantBool)] bool use);
	void Slot54();
	void Slot55();
	void Slot56();
	void Slot57();
	void SetDisableConnectionBar([MarshalAs(UnmanagedType.VariantBool)] bool disable);
	void Slot59();
	void Slot60();
	void Slot61();
	void Slot62();
	void SetAllowPromptingForCredentials([MarshalAs(UnmanagedType.VariantBool)] bool allow);
	void Slot64();
}

[ComImport]
[Guid("d28b5458-f694-47a8-8e61-40356a767e46")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IMsRdpDrive
{
	[return: MarshalAs(UnmanagedType.BStr)]
	string Name();

	void SetRedirectionState([MarshalAs(UnmanagedType.VariantBool)] bool redirect);

	[return: MarshalAs(UnmanagedType.VariantBool)]
	bool RedirectionState();
}

[ComImport]
[Guid("7ff17599-da2c-4677-ad35-f60c04fe1585")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IMsRdpDriveCollection
{
	void RescanDrives([MarshalAs(UnmanagedType.VariantBool)] bool dynamicRedirection);

	IMsRdpDrive DriveByIndex(uint index);

	uint DriveCount();
}

[ComImport]
[Guid("302d8188-0052-4807-806a-362b628f9ac5")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IMsRdpExtendedSettings
{
	/// <summary>
	/// UnmanagedType.Struct marshals the object as a VARIANT, so a boxed bool, int or string
	/// travels with its matching COM type.
	/// </summary>
	void SetProperty([MarshalAs(UnmanagedType.BStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref object value);

	/// <summary>
	/// The VARIANT comes back as a boxed object whose runtime type follows the VARIANT's type, so
	/// callers must cast or convert it.
	/// </summary>
	void GetProperty([MarshalAs(UnmanagedType.BStr)] string name, [MarshalAs(UnmanagedType.Struct)] out object value);
}

[ComImport]
[Guid("336d5562-efa8-482e-8cb3-c5c0fc7a7db6")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IMsTscAxEvents
{
	[DispId(1)]
	void OnConnecting();

	[DispId(2)]
	void OnConnected();

	[DispId(3)]
	void OnLoginComplete();

	[DispId(4)]
	void OnDisconnected(int discReason);

	[DispId(5)]
	void OnEnterFullScreenMode();

	[DispId(6)]
	void OnLeaveFullScreenMode();

	[DispId(10)]
	void OnFatalError(int errorCode);

	[DispId(11)]
	void OnWarning(int warningCode);

	[DispId(12)]
	void OnRemoteDesktopSizeChange(int width, int height);

	/// <summary>
	/// The handler's answer in allowClose is passed back to the client when a close is requested.
	/// </summary>
	[DispId(15)]
	void OnConfirmClose([MarshalAs(UnmanagedType.VariantBool)] out bool allowClose);

	/// <summary>
	/// The handler's answer in continueLogon is passed back to the client after the server's public
	/// key is reported.
	/// </summary>
	[DispId(16)]
	void OnReceivedTSPublicKey([MarshalAs(UnmanagedType.BStr)] string publicKey, [MarshalAs(UnmanagedType.VariantBool)] out bool continueLogon);

	[DispId(17)]
	void OnAutoReconnecting(int disconnectReason, int attemptCount, out int continueState);

	[DispId(18)]
	void OnAuthenticationWarningDisplayed();

	[DispId(19)]
	void OnAuthenticationWarningDismissed();

	[DispId(22)]
	void OnLogonError(int error);

	[DispId(33)]
	void OnAutoReconnected();

	[DispId(34)]
	void OnAutoReconnecting2(int disconnectReason, [MarshalAs(UnmanagedType.VariantBool)] bool networkAvailable, int attemptCount, int maxAttemptCount);
}
