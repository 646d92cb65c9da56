/*
 * Edits a text device setting and sends it after a delay. The view binds InternalText, and each
 * change restarts a three-second DispatcherTimer. When the timer fires or LostFocusCmd runs,
 * LostFocusCmdClick validates the text; only if it passes does it copy the text into Text and send
 * a RequestSettingChangeMessageBag carrying a TextSetting through the mediator. Validation comes
 * from the IDataErrorInfo indexer, which checks the UTF-8 byte length against MinLength and
 * MaxLength, matches RegexPattern, and sets HasValidationError as a side effect. Text therefore
 * holds the last value committed, while InternalText may hold unsent or invalid edits. InvokeCmd
 * sends a separate invoke request that carries only ids.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Types.DeviceSettings;
using Shell.Technical_Services.Messaging;
using System.Windows.Threading;

namespace Shell.Application.ViewModel.Settings
{
    public class TextViewModel : BaseSettingsViewModel, IDataErrorInfo
    {
        /// <summary>
        /// Dispatch timer for updating text input.
        /// </summary>
        private DispatcherTimer dispatcherTimer;

        private readonly IMediatorFacade mediatorFacade;

        public TextViewModel(
            IMediatorFacade mediatorFacade,
            int modelId,
            Guid id,
            string name,
            string text,
            int minLength,
            int maxLength,
            string regexPattern,
            string regexPatternErrorMessage,
            string helpText,
            bool enabled,
            bool canInvoke,
            bool isProtected)
            : base(modelId, id)
        {
            this.mediatorFacade = mediatorFacade;
            this.name = name;

            // Assigns the backing field, not InternalText, because for any non-null text that
            // setter would call dispatcherTimer, which is still null here, and would also schedule
            // a send of the initial value. Text and InternalText start out equal.
            Text = internalText = text;
            this.helpText = helpText;
            this.enabled = enabled;
            this.canInvoke = canInvoke;
            this.isProtected = isProtected;
            this.minLength = minLength;
            this.maxLength = maxLength;
            this.regexPattern = regexPattern;
            this.regexPatternErrorMessage = regexPatternErrorMessage;

            // 3 second delay before the typed text is sent
            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Interval = new TimeSpan(0, 0, 3);
            // A DispatcherTimer raises Tick on the Dispatcher of the thread that created it, so
            // the delayed send runs on the thread that built this view model.
            dispatcherTimer.Tick += new EventHandler(dispatcherTimerTick);
        }

        private void dispatcherTimerTick(object sender, EventArgs e)
        {
            // Stopping makes the timer one-shot: there is one send per pause in typing instead of
            // one every three seconds while the value sits unchanged.
            dispatcherTimer.Stop();
            LostFocusCmdClick();
        }

        /// <summary>
        /// The committed value; within this class it is set only by the constructor and by a
        /// successful LostFocusCmdClick, and it raises no PropertyChanged.
        /// </summary>
        public string Text { get; set; }

        private string name;

        /// <summary>
        /// Gets or sets the name of setting.
        /// </summary>
        public string Name
        {
            get { return name; }
            set
            {
                if (value != name)
                {
                    name = value;
                    RaisePropertyChanged("Name");
                }
            }
        }

        private string internalText;

        public string InternalText
        {
            get { return internalText; }
            set
            {
                if (value != internalText)
                {
                    internalText = value;
                    RaisePropertyChanged("InternalText");
                    // Stop followed by Start restarts the full interval. Typing "a", "ab", "abc"
                    // one second apart therefore sends once, three seconds after "abc". An
                    // unchanged value leaves the timer running as it was.
                    dispatcherTimer.Stop();
                    dispatcherTimer.Start();
                }
            }
        }

        /// <summary>
        /// Compared by the indexer against the UTF-8 byte count of InternalText, not its character
        /// count; the same holds for maxLength.
        /// </summary>
        private int minLength;

        /// <summary>
        /// Gets or sets the minimum length of the string. 
        /// </summary>
        public int MinLength
        {
            get
            {
                return minLength;
            }
            set
            {
                if (value != minLength)
                {
                    minLength = value;
                    RaisePropertyChanged("MinLength");
                }
            }
        }

        private int maxLength;

        /// <summary>
        /// Gets or sets the maximum length of the string. 
        /// </summary>
        public int MaxLength
        {
            get
            {
                return maxLength;
            }
            set
            {
                if (value != maxLength)
                {
                    maxLength = value;
                    RaisePropertyChanged("MaxLength");
                }
            }
        }

        private string regexPattern;

        /// <summary>
        /// Gets or sets a value regex pattern.
        /// </summary>
        public string RegexPattern
        {
            get { return regexPattern; }
            set
            {
                if (value != regexPattern)
                {
                    regexPattern = value;
                    RaisePropertyChanged("RegexPattern");
                }
            }
        }

        private string regexPatternErrorMessage;

        /// <summary>
        /// Gets or sets a value regex pattern error message.
        /// </summary>
        public string RegexPatternErrorMessage
        {
            get { return regexPatternErrorMessage; }
            set
            {
                if (value != regexPatternErrorMessage)
                {
                    regexPatternErrorMessage = value;
                    RaisePropertyChanged("RegexPatternErrorMessage");
                }
            }
        }

        private string helpText;

        /// <summary>
        /// Gets or sets the help text.
        /// </summary>
        public string HelpText
        {
            get { return helpText; }
            set
            {
                if (value != helpText)
                {
                    helpText = value;
                    RaisePropertyChanged("HelpText");
                }
            }
        }

        private bool enabled;

        /// <summary>
        /// Gets or sets the if the setting can be changed.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (value != enabled)
                {
                    enabled = value;
                    RaisePropertyChanged("Enabled");
                }
            }
        }

        private bool canInvoke;

        /// <summary>
        /// Gets or sets a value indicating whether the setting can be invoked.
        /// </summary>
        /// <value>
        /// <c>true</c> if the setting can be invoked; otherwise, <c>false</c>.
        /// </value>
        public bool CanInvoke
        {
            get { return canInvoke; }
            set
            {
                if (value != canInvoke)
                {
                    canInvoke = value;
                    RaisePropertyChanged("CanInvoke");
                }
            }
        }

        private bool isProtected;

        /// <summary>
        /// Gets or sets a value protection status.
        /// </summary>
        public bool IsProtected
        {
            get { return isProtected; }
            set
            {
                if (value != isProtected)
                {
                    isProtected = value;
                    RaisePropertyChanged("IsProtected");
                }
            }
        }

        public string Error
        {
            // Always null: only per-property errors from the indexer are reported.
            get { return null; }
        }

        public string this[string columnName]
        {
            // Only "InternalText" is validated. Any other name returns null and, through the
            // assignment at the end, sets HasValidationError to false. The checks use the current
            // MinLength, MaxLength and RegexPattern at the moment of the call.
            get
            {
                string result = null;

                switch (columnName)
                {
                    case "InternalText":
                        // Counts UTF-8 bytes, so non-ASCII characters count for more: "héllo" has
                        // 5 characters but 6 bytes and fails a MaxLength of 5. A null InternalText
                        // makes GetBytes throw ArgumentNullException.
                        if (Encoding.UTF8.GetBytes(InternalText).Length < MinLength)
                        {
                            result = "The string is too short";
                        }

                        // Checked after the short case and assigned rather than appended, so if
                        // MinLength exceeds MaxLength and both checks fail, only "too long"
                        // remains.
                        if (Encoding.UTF8.GetBytes(InternalText).Length > MaxLength)
                        {
                            result = "The string is too long";
                        }

                        // Regex.Match finds the pattern anywhere in the text unless the pattern is
                        // anchored, so "[0-9]" accepts "abc1". A null pattern throws
                        // ArgumentNullException.
                        Match match = Regex.Match(InternalText, RegexPattern);
                        if (!match.Success)
                        {
                            // The regex message goes on its own line after any length message;
                            // with no length error, appending to null yields just the message.
                            if (!string.IsNullOrEmpty(result))
                            {
                                result += Environment.NewLine;
                            }
                            result += RegexPatternErrorMessage;
                        }

                        break;
                }
                // Runs on every read, including the one in LostFocusCmdClick, so the flag always
                // reflects the most recent validation.
                HasValidationError = (result != null);
                return result;
            }
        }

        private ICommand invokeCmd;

        public ICommand InvokeCmd
        {
            // Invoke requests carry only the model id and setting id; the text is not sent.
            get { return invokeCmd ?? (invokeCmd = new RelayCommand(InvokeCmdClick)); }
        }

        private ICommand lostFocusCmd;

        public ICommand LostFocusCmd
        {
            // Lets the view send at once on focus loss instead of waiting for the timer.
            get { return lostFocusCmd ?? (lostFocusCmd = new RelayCommand(LostFocusCmdClick)); }
        }

        /// <summary>
        /// Handles InvokeCmd
        /// </summary>
        private void InvokeCmdClick()
        {
            var bag = new RequestSettingInvokeMessageBag {Id = modelId, SettingId = settingId};
            mediatorFacade.NotifyColleagues("RequestSettingInvokeMessageBag", bag);
        }

        /// <summary>
        /// Handles LostFocusCmd
        /// </summary>
        private void LostFocusCmdClick()
        {
            // Stopping first keeps a pending tick from sending the same text again three seconds
            // later.
            dispatcherTimer.Stop();
            // On any validation message nothing is sent and Text keeps its last committed value;
            // the rejected text stays in InternalText so the user can correct it.
            if (this["InternalText"] != null)
            {
                return;
            }
            // Nothing compares against the previous Text, so every valid tick or focus loss sends
            // a change request, even when the text is unchanged.
            Text = InternalText;
            // The setting carries the length and pattern constraints along with the new value,
            // taken from this view model's current properties.
            var setting = new TextSetting
            {
                Name = Name,
                Value = Text,
                MinLength = MinLength,
                MaxLength = MaxLength,
                RegexPattern = RegexPattern,
                RegexPatternErrorMessage = RegexPatternErrorMessage
            };

            var bag = new RequestSettingChangeMessageBag { Id = modelId, SettingId = settingId, Value = setting };
            mediatorFacade.NotifyColleagues("RequestSettingChangeMessageBag", bag);
        }

        protected bool Equals(TextViewModel other)
        {
            // Compares Text, the committed value, and not InternalText, so two instances that
            // differ only in unsent edits are equal. GetHashCode uses the same fields, so equal
            // instances hash alike.
            return string.Equals(Text, other.Text) && isProtected.Equals(other.isProtected) && canInvoke.Equals(other.canInvoke) && enabled.Equals(other.enabled) && string.Equals(helpText, other.helpText) && string.Equals(regexPatternErrorMessage, other.regexPatternErrorMessage) && string.Equals(regexPattern, other.regexPattern) && maxLength == other.maxLength && minLength == other.minLength && string.Equals(name, other.name);
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to the current <see cref="TextViewModel"/>.
        /// </summary>
        /// <returns>true if the specified <see cref="System.Object"/> is equal to the current
        /// <see cref="System.Object"/>; otherwise, false.</returns>
        /// <param name="obj">The <see cref="System.Object"/> to compare with the current <see cref="System.Object"/>.</param>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((TextViewModel) obj);
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // unchecked lets the multiply-by-397 steps wrap around on overflow instead of throwing
            // when the build checks arithmetic.
            unchecked
            {
                int hashCode = (Text != null ? Text.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ isProtected.GetHashCode();
                hashCode = (hashCode * 397) ^ canInvoke.GetHashCode();
                hashCode = (hashCode * 397) ^ enabled.GetHashCode();
                hashCode = (hashCode * 397) ^ (helpText != null ? helpText.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (regexPatternErrorMessage != null ? regexPatternErrorMessage.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (regexPattern != null ? regexPattern.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ maxLength;
                hashCode = (hashCode * 397) ^ minLength;
                hashCode = (hashCode * 397) ^ (name != null ? name.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
