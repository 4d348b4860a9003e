namespace PerfTune.ViewModels
{
	using System;
	using PerfTuneCommon;
	using System.Globalization;
	using System.Windows;
	using System.Windows.Input;
	using Intel.Overclocking.SDK.Profile;
	using BravaRex.Common;
	using XtuCoreClient;
	using ViewModelHelpers;

    /// <summary>
    /// Profile item model
    /// </summary>
	public class ProfileItemViewModel : ViewModelBase<ProfileItemViewModel>, IMouseUpViewModelHandler, IMouseMoveViewModelHandler, IButtonViewModel
	{
        /// <summary>
        /// Registers a callback for MouseUp handling
        /// </summary>
		public static readonly DependencyProperty MouseUpHandlerProperty = DependencyProperty.RegisterAttached(
			"MouseUpHandler",
			typeof(bool),
			typeof(ProfileItemViewModel),
			new UIPropertyMetadata(false, MouseUpViewModelHandler.Callback));

        /// <summary>
        /// Registers a callback for MouseMove handling
        /// </summary>
        public static readonly DependencyProperty MouseMoveHandlerProperty = DependencyProperty.RegisterAttached(
            "MouseMoveHandler",
            typeof(bool),
            typeof(ProfileItemViewModel),
            new UIPropertyMetadata(false, MouseMoveViewModelHandler.Callback));

        /// <summary>
        /// Registers a callback for Button handling
        /// </summary>
        public static readonly DependencyProperty ClickHandlerProperty = DependencyProperty.RegisterAttached(
            "ClickHandler",
            typeof(bool),
            typeof(ProfileItemViewModel),
            new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));

        /// <summary>
        /// Handle mouse actions for profile selection
        /// </summary>
        private ProfilesViewModel profilesViewModel;

		/// <summary>
		/// Backing variable for the IsSelected property.
		/// </summary>
		private bool isSelected = false;

        /// <summary>
        /// Backing variable to indicate whether mouse cirsor is on the model
        /// </summary>
		private bool isMouseOver = false;

        /// <summary>
        /// Backing variable to display profile name
        /// </summary>
		private string displayName = string.Empty;

        /// <summary>
        /// Backing variable to mark delete button visibility
        /// </summary>
		private string showButton = "Hidden";

        /// <summary>
        /// Initializes a new instance of the ProfileItemViewModel class with specified profile and owning profiles viewmodel
        /// </summary>
        /// <param name="curProfile">Profile that tuning manager model represents</param>
        /// <param name="vm">Profiles view model tha this object belongs to</param>
        public ProfileItemViewModel(XtuTuningProfile curProfile, ProfilesViewModel vm)
		{
			this.IsReadOnly = curProfile.IsReadOnly;
			this.profilesViewModel = vm;
			this.DisplayName = curProfile.ProfileName;

			// The benchmark, frequency and temperature columns are only filled when
			// IsHWBOTSupported is true. Otherwise they are empty strings, which the numeric
			// getters turn into -1.
			if (BravaRex.Common.IoC.Resolve<IUiPlatformDetect>().IsHWBOTSupported)
			{
				// A missing version or "N/A" shows "N/A". A real score shows "XTU " followed by
				// the version, and a "- -" score shows "- -".
				if (string.IsNullOrEmpty(curProfile.BenchmarkVersion) || curProfile.BenchmarkVersion.Equals("N/A"))
				{
					this.DisplayBenchmark = "N/A";
				}
				else if (curProfile.BenchmarkScore != "- -")
				{
					this.DisplayBenchmark = "XTU " + curProfile.BenchmarkVersion;
				}
				else
				{
					this.DisplayBenchmark = "- -";
				}

				this.DisplayScore = curProfile.BenchmarkScore;
				this.PcoreDisplayFrequency = curProfile.MaxPcoreFrequency;
				this.EcoreDisplayFrequency = curProfile.MaxEcoreFrequency;
				this.DisplayTemperature = curProfile.HighestCPUTemperature;
				this.CommunityVisibility = Visibility.Visible;
				// The score column offset is 80 when community columns are shown and 5 when they
				// are hidden.
				this.MinScoreColumn = 80;
			}
			else
			{
				this.DisplayBenchmark = string.Empty;
				this.DisplayScore = string.Empty;
				this.PcoreDisplayFrequency = string.Empty;
				this.EcoreDisplayFrequency = string.Empty;
				this.DisplayTemperature = string.Empty;
				this.CommunityVisibility = Visibility.Hidden;
				this.MinScoreColumn = 5;
			}

			// The profile named "Default" shows "N/A", which ModDate maps to DateTime.MinValue, so
			// it sorts as the oldest.
			if (this.DisplayName == "Default")
			{
				this.ModifiedDate = "N/A";
			}
			else
			{				
				// Formatted with the current culture. ModDate parses it back with the current
				// culture, so the round trip relies on the culture not changing.
				this.ModifiedDate = curProfile.ModifiedDate.ToShortDateString();
			}
			this.Id = curProfile.ProfileId;
			this.Order = curProfile.DisplayOrder;
			this.PreventExport = curProfile.PreventExport;
			// ClickTag and ButtonClickTag both use "Click". MouseUp and ButtonClick each select
			// this item by Id and ignore the name.
			this.ClickTag = new MouseUpTag { PropertyName = "Click", ViewModel = this };
			this.MouseMoveTag = new MouseMoveTag { PropertyName = "Move", ViewModel = this };
			this.ButtonClickTag = new ButtonTag { PropertyName = "Click", ViewModel = this };
			// The profile name is formatted invariantly into the automation id, such as
			// "TuningProfile:Default".
			this.ProfileAutomationId = string.Format(CultureInfo.InvariantCulture, "TuningProfile:{0}", curProfile.ProfileName);
		}

        /// <summary>
        /// Gets or sets visibility of the community button
        /// </summary>
	    public Visibility CommunityVisibility { get; set; }

        /// <summary>
        /// Gets or sets the value for minimum score column offset
        /// </summary>
	    public int MinScoreColumn { get; set; }

        /// <summary>
        /// Gets or sets the automation id for the profile button
        /// </summary>
        public string ProfileAutomationId { get; set; }

        /// <summary>
        /// Gets value indicating whether the profile is readonly
        /// </summary>
        public bool IsReadOnly { get; private set; }

        /// <summary>
        /// Gets mouse move tag
        /// </summary>
        public MouseMoveTag MouseMoveTag { get; private set; }

        /// <summary>
        /// Gets mouse up tag
        /// </summary>
        public MouseUpTag ClickTag { get; private set; }

        /// <summary>
        /// Gets button click tag
        /// </summary>
        public ButtonTag ButtonClickTag { get; private set; }

        /// <summary>
        /// Gets or sets displayed name of the profile
        /// </summary>
        public string DisplayName
		{
			get
			{
				return this.displayName;
			}

			set
			{
				this.displayName = value;
				this.NotifyPropertyChanged("DisplayName");
			}
		}

        /// <summary>
        /// Gets or sets score to be displayed
        /// </summary>
        public string DisplayScore { get; set; }

        /// <summary>
        /// Gets or sets displayed benchmark version
        /// </summary>
        public string DisplayBenchmark { get; set; }

		/// <summary>
		/// Numeric equivalent for score
		/// </summary>
		public int Score
		{
			get
			{
				// Every read is logged, which includes each time a sort or binding evaluates the
				// score.
				Logging.LogInfo("DisplayScore = " + this.DisplayScore);

				// "N/A" maps to -1 and "- -" maps to 0. A plain integer such as "1234" maps to
				// 1234. Null, empty or unparsable text such as "1,234" maps to -1.
				if (this.DisplayScore == "N/A")
				{
					return -1;
				}
				else if (this.DisplayScore == "- -")
				{
					return 0;
				}
				else
				{					
					int temp;
					if (Int32.TryParse(this.DisplayScore, out temp))
					{
						return temp;
					}

					return -1;
				}
			}
		}

        /// <summary>
        /// Gets or sets frequency for Performance cores to be displayed
        /// </summary>
        public string PcoreDisplayFrequency { get; set; }

        /// <summary>
        /// Gets numeric equivalent for frequency
        /// </summary>
        public int PcoreFrequency
        {
            get
            {
                Logging.LogInfo("DisplayFrequency = " + this.PcoreDisplayFrequency);

                // Same mapping as Score: "N/A" is -1, "- -" is 0, an integer string is its value,
                // and anything else is -1.
                if (this.PcoreDisplayFrequency == "N/A")
                {
                    return -1;
                }
                else if (this.PcoreDisplayFrequency == "- -")
                {
                    return 0;
                }
                else
                {
                    int temp;
                    if (Int32.TryParse(this.PcoreDisplayFrequency, out temp))
                    {
                        return temp;
                    }

                    return -1;
                }
            }
        }

        /// <summary>
        /// Gets or sets frequency for Efficent cores to be displayed
        /// </summary>
        public string EcoreDisplayFrequency { get; set; }

        /// <summary>
        /// Gets numeric equivalent for frequency
        /// </summary>
        public int EcoreFrequency
        {
            get
            {
                Logging.LogInfo("DisplayFrequency = " + this.EcoreDisplayFrequency);

                // Same mapping as Score, applied to the E-core frequency text.
                if (this.EcoreDisplayFrequency == "N/A")
                {
                    return -1;
                }
                else if (this.EcoreDisplayFrequency == "- -")
                {
                    return 0;
                }
                else
                {
                    int temp;
                    if (Int32.TryParse(this.EcoreDisplayFrequency, out temp))
                    {
                        return temp;
                    }

                    return -1;
                }
            }
        }

        /// <summary>
        /// Gets or sets temperature to be displayed
        /// </summary>
        public string DisplayTemperature { get; set; }

		/// <summary>
		/// Numeric equivalent for temperature
		/// </summary>
		public int Temperature
		{
			get
			{
				Logging.LogInfo("DisplayTemperature = " + this.DisplayTemperature);
				// Same mapping as Score, applied to the temperature text.
				if (this.DisplayTemperature == "N/A")
				{
					return -1;
				}
				else if (this.DisplayTemperature == "- -")
				{
					return 0;
				}
				else
				{
					int temp;
					if (Int32.TryParse(this.DisplayTemperature, out temp))
					{
						return temp;
					}

					return -1;
				}
			}
		}

        /// <summary>
        /// Gets or sets modified date of the profile to be displayed
        /// </summary>
        public string ModifiedDate { get; set; }

		/// <summary>
		/// Datetime equivalent of modified date
		/// </summary>
		public DateTime ModDate
		{
			get
			{
				// Empty and "N/A" map to DateTime.MinValue. Any other text goes through
				// Convert.ToDateTime, which throws FormatException if it cannot be parsed.
				if (string.IsNullOrEmpty(ModifiedDate) || ModifiedDate == "N/A")
				{
					return DateTime.MinValue;
				}
				else
				{
					return Convert.ToDateTime(ModifiedDate);
				}
			}
		}

        /// <summary>
        /// Gets or sets value indicating whether the delete button is to be displayed
        /// </summary>
		public string ShowButton
		{
			// Holds "Visible" or "Hidden". The setter raises no change notification, so the
			// IsMouseActive and IsSelected setters raise it themselves.
			get { return this.showButton; }
			set { this.showButton = value; }
		}

        /// <summary>
        /// Gets or sets event to be used for tracking event
        /// </summary>
        public string Event { get; set; }

        /// <summary>
        /// Gets or sets profile ID/GUID
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets profile order
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether export is allowed for the profile
        /// </summary>
        public bool PreventExport { get; set; }

        /// <summary>
        /// Gets or sets value indicating whether the mouse cursor is currently over the model
        /// </summary>
        public bool IsMouseActive
		{
			get
			{
				return this.isMouseOver;
			}

			set
			{
				this.isMouseOver = value;
				this.NotifyPropertyChanged("IsMouseActive");

				// While selected, hovering does not change the delete button. Selection alone
				// decides its visibility, and no ShowButton notification is raised.
				if (this.IsSelected)
				{
					return;
				}

				// Read-only profiles never show the delete button on hover.
				if (isMouseOver && !IsReadOnly)
				{
					// An empty name returns without touching or notifying ShowButton, so the
					// previous state stays.
					if (string.IsNullOrEmpty(this.DisplayName))
					{
						return;
					}

					// The "Default" profile never shows the delete button.
					if (this.DisplayName == "Default")
					{
						showButton = "Hidden";
					}
					else
					{
						showButton = "Visible";
					}
				}
				else
				{
					showButton = "Hidden";
				}

				this.NotifyPropertyChanged("ShowButton");
			}
		}

        /// <summary>
        /// Gets or sets value indicating whether the profile is selected
        /// </summary>
		public bool IsSelected
		{
			get
			{
				return this.isSelected;
			}

			set
			{
				this.isSelected = value;
				this.NotifyPropertyChanged("IsSelected");

				// The delete button is shown for a selected, writable profile not named "Default".
				// Deselecting hides it even while the mouse is still over the item.
				if (this.isSelected && !IsReadOnly)
				{
					// An empty name returns without notifying ShowButton, leaving the previous
					// visibility.
					if (string.IsNullOrEmpty(this.DisplayName))
					{						
						return;
					}

					if (this.DisplayName == "Default")
					{
						showButton = "Hidden";
					}
					else
					{
						showButton = "Visible";
					}
				}
				else
				{
					showButton = "Hidden";
				}
				this.NotifyPropertyChanged("ShowButton");
			}
		}

		/// <summary>
		/// Queries if the providen dependency property callback isenabled for processing mouse movements
		/// </summary>
		/// <param name="obj">Dependency property to query value for</param>
		/// <returns>True for activated, false for deactivated</returns>
		public static bool GetMouseMoveHandler(DependencyObject obj)
		{
			return (bool)obj.GetValue(MouseMoveHandlerProperty);
		}

        /// <summary>
        /// Activates the providen dependency property for processing mouse movements
        /// </summary>
        /// <param name="obj">Dependency property to activate</param>
        /// <param name="value">Value to activate with</param>
        public static void SetMouseMoveHandler(DependencyObject obj, bool value)
		{
			obj.SetValue(MouseMoveHandlerProperty, value);
		}

        /// <summary>
        /// Queries if the providen dependency property callback isenabled for processing mouse up
        /// </summary>
        /// <param name="obj">Dependency property to query value for</param>
        /// <returns>True for activated, false for deactivated</returns>
        public static bool GetMouseUpHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(MouseUpHandlerProperty);
        }

        /// <summary>
        /// Activates the providen dependency property for processing mouse up
        /// </summary>
        /// <param name="obj">Dependency property to activate</param>
        /// <param name="value">Value to activate with</param>
        public static void SetMouseUpHandler(DependencyObject obj, bool value)
		{
			obj.SetValue(MouseUpHandlerProperty, value);
		}

        /// <summary>
        /// Queries if the providen dependency property callback isenabled for processing button clicks
        /// </summary>
        /// <param name="obj">Dependency property to query value for</param>
        /// <returns>True for activated, false for deactivated</returns>
        public static bool GetClickHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ClickHandlerProperty);
        }

        /// <summary>
        /// Activates the providen dependency property for processing button clicks
        /// </summary>
        /// <param name="obj">Dependency property to activate</param>
        /// <param name="value">Value to activate with</param>
        public static void SetClickHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ClickHandlerProperty, value);
        }

        /// <summary>
        /// Perform action for a specific mouse up event
        /// </summary>
        /// <param name="propertyName">Name of the sender</param>
        public void MouseUp(string propertyName)
		{
			// The name is ignored. Selection is delegated to the owning list by profile Id.
			this.profilesViewModel.SelectItem(this.Id);
		}

        /// <summary>
        /// Perform action for a specific mouse enter event
        /// </summary>
        /// <param name="propertyName">Name of the sender</param>
        public void MouseEnter(string propertyName)
        {
            this.IsMouseActive = true;
        }

        /// <summary>
        /// Perform action for a specific mouse leave event
        /// </summary>
        /// <param name="propertyName">Name of the sender</param>
		public void MouseLeave(string propertyName)
		{
			this.IsMouseActive = false;
		}

        /// <summary>
        /// Perform action for a specific mouse move event
        /// </summary>
        /// <param name="propertyName">Name of the control handling the mouse move</param>
        /// <param name="sender">Object that summoned the event</param>
        /// <param name="e">Arguments, if any, to be passed on with the event</param>
		public void MouseMove(string propertyName, object sender, MouseEventArgs e)
		{
		}

        /// <summary>
        /// Perform action for a specific clicked button
        /// </summary>
        /// <param name="propertyName">Name of the button taht was clicked</param>
        public void ButtonClick(string propertyName)
		{
			// A button click selects the item the same way a mouse up does.
			this.profilesViewModel.SelectItem(this.Id);
		}
	}   
}
