using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GroupLab.Networking;


namespace SharedDictionaryExample
{
    public partial class Window1 : Window
    {
        #region global vars

        /// <summary>
        /// A single dictionary and subscription are reused across connect and disconnect cycles.
        /// Handlers are added on each connect and removed on each disconnect.
        /// </summary>
        private SharedDictionary shDict = new SharedDictionary();

        private Subscription subscription = new Subscription();

        /// <summary>
        /// This one string is both the key the button writes and the subscription pattern. That is
        /// how the button's own writes come back as notifications.
        /// </summary>
        private const string PATTERN = "/increment";

        #endregion

        #region window initialization

        /// <summary>
        /// Initialize the various variables and GUI widgets for this example application.
        /// </summary>
        public Window1()
        {
            InitializeComponent();
            // This goes through the Dispatcher too, so the button becomes disabled only once the
            // queued call runs, not on return.
            ControlEnabledState(btnIncrement, false);
        }

        /// <summary>
        /// Configure the shared dictionary using our settings.
        /// </summary>
        private void ConfigureDictionary()
        {
            // Set the properties of the dictionary object.
            shDict.Url = textBoxShDictURL.Text;

            // Attach events associated with the SharedDictionary object.
            shDict.Connected    += new EventHandler(shDict_Connected);
            shDict.Opened       += new EventHandler(shDict_Opened);
            shDict.Closed       += new EventHandler(shDict_Closed);
            shDict.Disconnected += new EventHandler<DisconnectedEventArgs>(shDict_Disconnected);
        }

        /// <summary>
        /// Clean up what we've configured in the ConfigureDictionary method.
        /// </summary>
        private void EndDictionary()
        {
            // Close the dictionary first.
            shDict.Close();

            // Unliink the various event handlers.
            shDict.Connected    -= new EventHandler(shDict_Connected);
            // A new delegate removes the earlier one, because delegates compare equal when their
            // target and method match.
            shDict.Opened       -= new EventHandler(shDict_Opened);
            shDict.Closed       -= new EventHandler(shDict_Closed);
            shDict.Disconnected -= new EventHandler<DisconnectedEventArgs>(shDict_Disconnected);
        }

        /// <summary>
        /// Configure our subscriptions using various settings.
        /// </summary>
        private void ConfigureSubscriptions()
        {
            // We utilize the subscription.BeginInit() and EndInit() methods to tell the subscription
            // object to do it's magic only after all the settings have been made. This delays the
            // subscription object's processing of related notifications until after all settings
            // have been processed via the EndInit() call.
            subscription.BeginInit();
            // Let the subscription know what dictionary it is to be connected to.
            subscription.Dictionary = shDict;
            // Indicate the pattern to be used to match against incoming notifications from the
            // dictionary.
            subscription.Pattern = PATTERN;
            // Register which calback method to invoke when it's time to process notifications.
            subscription.Notified += new SubscriptionEventHandler(subscription_Notified);
            // Complete the initialization settings for the subscription object.
            subscription.EndInit();
        }

        /// <summary>
        /// Shut down what was configured in the ConfigureSubscriptions method.
        /// </summary>
        private void EndSubscriptions()
        {
            // Configure the subscription object before resetting its related event handlers.
            subscription.BeginInit();
            // Remove the event handler.
            subscription.Notified -= new SubscriptionEventHandler(subscription_Notified);
            // Complete the configuration tasks.
            subscription.EndInit();
        }

        #endregion

        #region thread-safe gui widget manipulation

        // Define delegates to assist in GUI manipulation from
        // asynchronous method calls (thread-safe calls).
        private delegate void TranscriptAddLineDelegate(
            TextBox textBox, string line);
        private delegate void ControlIsEnabledDelegate(
            Control control, bool state);
        private delegate void CheckBoxStateDelegate(
            CheckBox checkBox, bool state);

        /// <summary>
        /// Add a string with a trailing new line at the beginning of the passed TextBox object,
        /// shifting existing text "down".
        /// </summary>
        /// <param name="tbox">TextBox where the new text hat to be added to.</param>
        /// <param name="str">String to add to the TextBox.</param>
        private void TranscriptAddLine(TextBox tbox, string str)
        {
            // Store events may arrive off the UI thread, so the update is queued to the window's
            // Dispatcher. BeginInvoke returns before the text changes. Calls queued at the same
            // priority run in the order they were made.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new TranscriptAddLineDelegate(
                    delegate(TextBox textBox, string line)
                    {
                        // Each new line goes in front of the existing text, so the log reads
                        // newest first. The whole Text is rebuilt on every call, so each addition
                        // costs more as the transcript grows.
                        textBox.Text = line + "\n" + textBox.Text;
                    }
                    ),
            tbox, str);
        }

        /// <summary>
        /// Enable or disable widgets.
        /// </summary>
        /// <param name="control">Control or widget whose IsEnabled state is to be toggled.</param>
        /// <param name="state">true sets to enabled, false sets to disabled.</param>
        private void ControlEnabledState(object control, bool state)
        {
            // The value passed in must be a Control, because the queued delegate takes a Control
            // parameter.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new ControlIsEnabledDelegate(
                    delegate(Control ctl, bool value)
                    {
                        ctl.IsEnabled = value;
                    }
                ),
            control, state);
        }

        /// <summary>
        /// Sets a CheckBox widget's IsChecked property to either true or false.
        /// </summary>
        /// <param name="checkBox">CheckBox whose IsChecked state is to be toggled.</param>
        /// <param name="state">true sets the box to checked, false sets the box to unchecked.</param>
        private void CheckBoxState(CheckBox checkBox, bool state)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new CheckBoxStateDelegate(
                    delegate(CheckBox cBox, bool newState)
                    {
                        cBox.IsChecked = newState;
                    }
                ),
            checkBox, state);
        }

        #endregion

        #region events

        // Various events that may be fired.
        private void shDict_Connected(object sender, EventArgs e)
        {
            // A Connected event is mostly a successful TCP/IP connection to the remote
            // server.  Immediately following, an Opened event should be available.
            TranscriptAddLine(this.textBoxTranscript, "Connected");
        }

        private void shDict_Opened(object sender, EventArgs e)
        {
            // An Opened event means that the SharedDictionary object has successfully
            // connected, is available and ready to use.
            TranscriptAddLine(textBoxTranscript, "Opened");
            // The URL box is locked while the dictionary is open, because Url is read only in
            // ConfigureDictionary and an edit would have no effect until the next connect.
            ControlEnabledState(btnIncrement, true);
            ControlEnabledState(textBoxShDictURL, false);
        }

        /// <summary>
        /// The message comes from the event args. Only the retry flag is changed here.
        /// </summary>
        private void shDict_Disconnected(object sender, DisconnectedEventArgs e)
        {
            // A Disconnected event indicates that there has been a problem.
            TranscriptAddLine(textBoxTranscript, "Disconnected: (" + e.Message +
                "), retry# what happened to e.RetryCount ???");
            // This sets Retry on the event args, asking the dictionary to retry after the
            // disconnect rather than stay down.
            e.Retry = true;
        }

        private void shDict_Closed(object sender, EventArgs e)
        {
            // A Closed event indicates that the SharedDictionary object is now closed
            // and ready to be Opened once again.
            TranscriptAddLine(textBoxTranscript, "Closed");
            // These undo the Opened changes, so the URL can be edited again before reconnecting.
            ControlEnabledState(btnIncrement, false);
            ControlEnabledState(textBoxShDictURL, true);
            // Setting IsChecked to false raises checkBoxConnect_Unchecked. By then the status
            // should be Closed, so that handler skips the teardown.
            CheckBoxState(this.checkBoxConnect, false);
        }

        private void subscription_Notified(object sender, SubscriptionEventArgs e)
        {
            // Subscription events occur when a notified change is present.
            // The e.Reason determines the notification type.
            switch (e.Reason)
            {
                // Add, Attribute and Change all log the path and value. Any other reason is
                // ignored without a message.
                case SubscriptionNotification.Add:
                    TranscriptAddLine(textBoxTranscript, "Notified (Added): "
                        + e.Path + ": " + e.Value);
                    break;
                case SubscriptionNotification.Attribute:
                    TranscriptAddLine(textBoxTranscript, "Notified (Attribute): "
                        + e.Path + ": " + e.Value);
                    break;
                case SubscriptionNotification.Change:
                    TranscriptAddLine(textBoxTranscript, "Notified (Changed): "
                        + e.Path + ": " + e.Value);
                    break;
                // A Remove notification logs only the path.
                case SubscriptionNotification.Remove:
                    TranscriptAddLine(textBoxTranscript, "Notified (Removed): " + e.Path);
                    break;
            }
        }

        /// <summary>
        /// Event handler for the Increment button.
        /// </summary>
        private void btnIncrement_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored unless the dictionary is Open.
            if (shDict.Status == ConnectionStatus.Open)
            {
                // The first click only stores 0, and later clicks add one each. For example, three
                // clicks leave the values 0, 1 and 2. The cast below expects the stored value to
                // be an int.
                if (!shDict.Contains(PATTERN))
                {
                    shDict[PATTERN] = 0;
                }
                else
                {
                    // The dictionary already has the key specified.  Retrieve its
                    // current value, then increment it.
                    shDict[PATTERN] = (int)shDict.GetEntry(PATTERN).Value + 1;
                }
            }
        }

        private void checkBoxConnect_Checked(object sender, RoutedEventArgs e)
        {
            // This guard means checking the box while the dictionary is already open does nothing
            // more.
            if (shDict.Status != ConnectionStatus.Open)
            {
                // Handlers and the subscription are attached before Open, so the Connected and
                // Opened events raised by opening are not missed.
                ConfigureDictionary();
                ConfigureSubscriptions();
                shDict.Open();
            }
        }

        private void checkBoxConnect_Unchecked(object sender, RoutedEventArgs e)
        {
            // Teardown runs only if the dictionary is not already Closed.
            if (shDict.Status != ConnectionStatus.Closed)
            {
                // The subscription is detached before the dictionary is closed, so the Notified
                // handler is removed first.
                EndSubscriptions();
                EndDictionary();
            }
        }

        #endregion
    }
}
