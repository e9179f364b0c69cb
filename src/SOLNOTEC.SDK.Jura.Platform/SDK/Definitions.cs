namespace SOLNOTEC.SDK.Definitions {
	/// <summary>
	/// Carries a state (License, Debugging) from the Platform to its Paired Drivers.
	/// </summary>
	public delegate void sendBool(bool b);

	/// <summary>
	/// Carries a notice with no value from the Platform to its Paired Drivers.
	/// </summary>
	public delegate void sendNothing();

	/// <summary>
	/// Icons the Paired Drivers show for a state.
	/// </summary>
	public static class IconType {
		public const string _ICON_SENSOR_CLOSED = "icSensorClosed";
		public const string _ICON_SENSOR_OPENED = "icSensorOpened";
	}
}

namespace SOLNOTEC.SDK.Fields {
	/// <summary>
	/// What a Paired Driver asks of its entity: the prompts and their defaults, its features, texts and icons.
	/// </summary>
	public class CPLLCSDKSettings {
		public bool isTesting, isDevice, eatClick;
		public string ui = string.Empty, uiTitle = string.Empty, coverType = string.Empty;
		public string iconClose = string.Empty, textClose = string.Empty, uiClose = string.Empty, uiCloseFeedback = string.Empty;
		public string iconOpen = string.Empty, textOpen = string.Empty, uiOpen = string.Empty, uiOpenFeedback = string.Empty;
		public bool hasAuto, hasActions, hasFeedbackActions, hasClose, hasOpen, hasEvents, hasClick, hasTileOnly, hasPin;
		public bool promptScreen, promptClick, promptFields, promptPin, promptAuto, promptAutoSeconds, promptFeedback, promptTileOnly, promptPolling, promptIcons;
		public bool defClick, defFeedback, defHome, defRoom, defTileOnly;
		public string defAuto = string.Empty;
	}
}

namespace SOLNOTEC.SDK.Data {
	using SOLNOTEC.SDK.Platform.Interfaces;

	/// <summary>
	/// One configuration value as the IO holds it.
	/// </summary>
	public class CPLLCAttribute : ICPLLCAttribute {
		public CPLLCAttribute(string id, object value) {
			this.Id = id;
			this.Value = value;
		}
		public string Id { get; }
		public object Value { get; set; }
		public bool Changed { get; set; }
	}
}
