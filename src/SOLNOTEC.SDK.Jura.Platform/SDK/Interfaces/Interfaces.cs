using System;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform.Interfaces {
	/// <summary>
	/// A configuration value; Changed tells whether the last Update altered it.
	/// </summary>
	public interface ICPLLCAttribute {
		string Id { get; }
		object Value { get; set; }
		bool Changed { get; set; }
	}

	/// <summary>
	/// Anything Crestron Home configures through a Configuration Controller.
	/// </summary>
	public interface ICPLLCConfigurable {
		DataDrivenConfigurationController ConfigurationController { get; set; }
	}

	/// <summary>
	/// What the Platform needs of a Paired Driver.
	/// </summary>
	public interface IPlatformExtension {
		bool isTesting { get; set; }
		bool isLicensed { get; set; }
		event Action<string> onExtensionConsole;
		event Action<string, Exception> onExtensionException;
		void onLicenseStateChanged(bool b);
		void onDebuggingStateChange(bool b);
		void onPlatformDisconnect();
		void Link();
		void Update();
	}
}

namespace SOLNOTEC.Extension {
	using SOLNOTEC.SDK;
	using SOLNOTEC.SDK.Fields;
	using SOLNOTEC.SDK.Platform.Interfaces;

	/// <summary>
	/// What an entity needs from its Paired Driver.
	/// </summary>
	public interface ICPLLCOwner : ICPLLCConfigurable {
		CPLLCSDKSettings Settings { get; }
		CPLLCIO getIO();
		void setProperty(string id, object value);
		void addCommand(string id, Action<string> command);
		void raiseEvent(string id, string data);
		void candidate();
	}
}
