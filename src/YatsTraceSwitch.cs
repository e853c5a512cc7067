using System.ComponentModel;
using System.Diagnostics;

namespace YATS
{
	/// <summary>
	/// This switch is a subclass of the ordinary TraceSwitch.
	/// When this switch is created, it is added to the list of switches
	/// in YatsTraceSwitchManager. The switch declaration can be done in every
	/// process that involves the YatsTraceSwitchmanager, when all switches are subclassed to
	/// IConfigurationUpdate. 
	/// </summary>
	public class YatsTraceSwitch : TraceSwitch, IConfigurationUpdate
	{
		/// <summary>
		/// This constructor does about the same as the TraceSwitch, 
		/// though it sets the trace level in the TraceSwitchmanager at
		/// construction time.
		/// </summary>
		/// <param name="displayName">The name of the switch.</param>
		/// <param name="description">Describes the switch.</param>
		public YatsTraceSwitch(string displayName, string description) :
			base(displayName, description)
		{
			// Takes the configured level at once when the manager is already initialized;
			// otherwise Update sets it later.
			Initialize();
			YatsTraceSwitchManager.AddSwitch(this);
		}

		/// <summary>
		/// This destructor removes the switch from the TraceSwitchManagers
		/// list of switches.
		/// </summary>
		~YatsTraceSwitch()
		{
			// The manager's list holds the switch, so this never runs while it is registered.
			YatsTraceSwitchManager.RemoveSwitch(this);
		}

		/// <summary>
		/// Called by the trace switchwacher.
		/// </summary>
		public void Update()
		{
			Initialize();
		}

		/// <summary>
		/// Initializes the switch based on states in the switch settings
		/// collection. Tightly coupled to the TraceSwitchManager.
		/// </summary>
		private void Initialize()
		{
			if (YatsTraceSwitchManager.Initialized)
			{
				// Goes through OnSwitchSettingChanged, which clamps the value to 0..4.
				SwitchSetting = YatsTraceSwitchManager.GetTraceLevel(DisplayName);
			}
		}

		/// <summary>
		/// Get and set the trace properties.
		/// </summary>
		[Browsable(false)]
		public bool TraceDebug
		{
			get { return (Level == TraceLevel.Verbose); }
		}

		/// <summary>
		/// Override function that check that the value is set to the
		/// right value.
		/// </summary>
		protected override void OnSwitchSettingChanged()
		{
			int newValue = SwitchSetting;
			if( newValue < (int)TraceLevel.Off) 
			{ 
				Trace.WriteLine(
					"TraceLevel = " + newValue + 
					" is too low, should be > 0 ",
					this.DisplayName
					);
				// Setting SwitchSetting calls this method again; the clamped value passes and the
				// recursion ends.
				SwitchSetting = (int)TraceLevel.Off;
				return;
			}
			if( newValue > (int)TraceLevel.Verbose)
			{
				Trace.WriteLine(
					"TraceLevel = " + newValue + 
					" is too high, should be <= 4 ",
					this.DisplayName
					);
				SwitchSetting = (int)TraceLevel.Verbose;
				return;
			}		
		}
	}
}
