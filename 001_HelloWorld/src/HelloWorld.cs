/*
 * Connects the window to a shared dictionary at a fixed URL and keeps the button enabled only
 * while that connection is open. Clicking stores the text box contents plus a greeting under one
 * key. A subscription on that key reports changes, and the button then shows the stored text.
 * Every handler routes its control update through the window's Dispatcher.
 */
namespace HelloWorld {
    public partial class App : System.Windows.Application {
    }
    
    public partial class MainWindow : System.Windows.Window {
        
        private const string KEY = "/hello";
        
        private const string URL = "tcp://localhost:test";

        private GroupLab.Networking.SharedDictionary shDict = new GroupLab.Networking.SharedDictionary();

        private GroupLab.Networking.Subscription subscription = new GroupLab.Networking.Subscription();
                
        public MainWindow() {
            InitializeComponent();
            // The button starts disabled so that no write is tried before the dictionary has
            // opened.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => button1.IsEnabled = false));
            shDict.Url = URL;
            shDict.Opened += new System.EventHandler(this.shDict_Opened);
            shDict.Disconnected += new System.EventHandler<GroupLab.Networking.DisconnectedEventArgs>(this.shDict_Disconnected);
            // BeginInit and EndInit bracket the settings so they are applied together, and this
            // happens before Open is called.
            subscription.BeginInit();
            subscription.Dictionary = shDict;
            subscription.Pattern = KEY;
            subscription.Notified += new GroupLab.Networking.SubscriptionEventHandler(this.subscription_Notified);
            subscription.EndInit();
            shDict.Open();
        }

        private void shDict_Opened(object sender, System.EventArgs e)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => button1.IsEnabled = true));
        }

        private void shDict_Disconnected(object sender, GroupLab.Networking.DisconnectedEventArgs e)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => button1.IsEnabled = false));
        }

        private void subscription_Notified(object sender, GroupLab.Networking.SubscriptionEventArgs e)
        {
            // After a clear or a remove there is no entry to read, so show the default text from the XAML.
            string value = (e.Reason == GroupLab.Networking.SubscriptionNotification.DictionaryClear || e.Reason == GroupLab.Networking.SubscriptionNotification.Remove) ? "Click me" : (string)shDict.GetEntry(KEY).Value;
            // Invoke runs the assignment on the window's UI thread, because WPF controls may only
            // be changed there.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => button1.Content = value));
        }

        private void button1_Click(object sender, System.Windows.RoutedEventArgs e) {
            // This does not change the button directly; the button updates only when
            // subscription_Notified reports the change.
            shDict[KEY] = textBox1.Text + " says Hello!";
        }
    }
}
