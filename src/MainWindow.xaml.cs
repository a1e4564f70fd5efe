/*
 * Finds addresses reported as duplicates in log files, then inspects and repairs their
 * SystemUniqueId and MacAddress columns in a SQLite Server table. On construction it reads paths
 * from an XML config, creating a default config if none exists, and then runs an integrity check
 * on the database. Typing in the IP box or picking a listed address runs FindInDatabase, which
 * asks arp for the host's live MAC and shows the stored and live values with colour cues. The
 * update button combines that ARP result with the stored row to pick a case and, where one
 * applies, writes both columns through UpdateDatabase on the connection it just opened. Each
 * method that opens the database builds a fresh connection into the shared _Connection field and
 * disposes it when it is done.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Linq;
using System.Windows.Input;
using System.Xml.Linq;
using System.Data.SQLite;
using System.Diagnostics;
using System.Windows.Shapes;
using System.Threading.Tasks;

namespace WpfApp3
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Relative path, so the file is read and created in the process's current working
        /// directory.
        /// </summary>
        public const string ConfigFilePath = "AppConfig.xml"; // Path to the config file
        /// <summary>
        /// Filled by LoadPathsFromConfig; each value stays null when its element is missing or
        /// loading fails. A null path later shows up as a log-search error, or as "Database file
        /// does not exist" because File.Exists returns false for null.
        /// </summary>
        public string LogFilePath;
        public string DatabasePath;
        public string DatabasePassword;
        /// <summary>
        /// Replaced by ConstructConnection at the start of each database operation and disposed by
        /// that operation's using block, so it is only usable between those two points.
        /// </summary>
        private SQLiteConnection _Connection = null;
        public MainWindow()
        {
            InitializeComponent();
            // Paths must be loaded before the integrity check, because the check reads
            // DatabasePath.
            LoadPathsFromConfig();
            PerformDatabaseIntegrityCheck(); // Perform integrity check when the window loads
        }

        private void LoadPathsFromConfig()
        {
            // Missing elements yield null through the ?. chain instead of throwing; only a missing
            // or malformed file reaches the catch. The default file written below has no
            // DatabasePassword element, so on a first run the password is null.
            if (!File.Exists(ConfigFilePath))
            {
                // If creation fails, XDocument.Load below throws in turn, so the user sees two
                // message boxes and all three values stay null.
                CreateDefaultConfigFile();
            }

            try
            {
                XDocument configDoc = XDocument.Load(ConfigFilePath);
                LogFilePath = configDoc.Element("Configuration")?.Element("Paths")?.Element("LogFilePath")?.Value;
                DatabasePath = configDoc.Element("Configuration")?.Element("Paths")?.Element("DatabasePath")?.Value;
                DatabasePassword = configDoc.Element("Configuration")?.Element("Paths")?.Element("DatabasePassword")?.Value;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to load configuration: {ex.Message}");
            }
        }
        private void CreateDefaultConfigFile()
        {
            try
            {
                // The element nesting must match the Configuration/Paths chain that
                // LoadPathsFromConfig reads, or the values load as null.
                var defaultConfig = new XDocument(
                    new XElement("Configuration",
                        new XElement("Paths",
                            new XElement("LogFilePath", @"C:\Program Files\Valnebex\AppServer\Log\00000000-0000-0000-0000-000000000000"),
                            new XElement("DatabasePath", @"C:\Program Files\Valnebex\AppServer\Database\AppServer.configuration.db")
                        )
                    )
                );
                defaultConfig.Save(ConfigFilePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to create default config file: {ex.Message}");
            }
        }

        // Handle the button click to start the search asynchronously
        private async void CheckLogsButton_Click(object sender, RoutedEventArgs e)
        {
            // Read on the UI thread before Task.Run, because the worker thread cannot touch
            // controls.
            string cameraIp = CameraIpTextBox.Text;

            // Show the loading window
            loadingWindow loadingWindow = new loadingWindow();
            loadingWindow.Owner = this; // Center over the main window
            // Show is modeless, and the handler awaits below, so the main window keeps handling
            // events while the search runs.
            loadingWindow.Show();

            // The search runs on a pool thread so the UI stays responsive. SearchLogsForCamera
            // catches and lists most of its own failures, so this catch only sees what escapes it.
            try
            {
                // Run the log search asynchronously
                await Task.Run(() => SearchLogsForCamera(cameraIp));
            }
            catch (Exception ex)
            {
                // Clears any partial results so that only the error is listed.
                LogResultsListBox.Items.Clear();
                LogResultsListBox.Items.Add($"Error occurred: {ex.Message}");
            }
            finally
            {
                // Close the loading window after completion
                loadingWindow.Close();
            }
        }

        private void LogResultsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection below raises SelectionChanged again with no selected item,
            // and this check makes that second call do nothing.
            if (LogResultsListBox.SelectedItem != null)
            {
                // Set the CameraIpTextBox.Text with the selected item
                CameraIpTextBox.Text = LogResultsListBox.SelectedItem.ToString();

                // Clear the selection after copying the value
                LogResultsListBox.SelectedItem = null;

                // Setting Text from code does not raise KeyUp, so the lookup is started explicitly
                // here.
                FindInDatabase(); // Run the database search with the new IP
            }
        }

        // Searches the log files for duplicate device entries
        private void SearchLogsForCamera(string cameraIp)
        {
            // Define strings to search for
            string searchString = "already exist in Application Server";
            var searchStringCroped = "already exist device is '";

            // Use HashSet to store unique IP addresses
            var foundAddresses = new HashSet<string>();

            // This method runs on a pool thread, so every ListBox access goes through
            // Dispatcher.Invoke, which blocks until the UI thread has applied the change.
            this.Dispatcher.Invoke(() => LogResultsListBox.Items.Clear()); // Clear previous results

            try
            {
                // Every file in the folder is read, whatever its extension. A null or missing
                // LogFilePath throws here and lands in the catch below.
                string[] logFiles = Directory.GetFiles(LogFilePath, "*.*");
                foreach (string logFile in logFiles)
                {
                    // Each whole file is loaded into memory at once.
                    var lines = File.ReadAllLines(logFile);
                    foreach (var line in lines)
                    {
                        if (line.Contains(searchString))
                        {
                            // Extract the IP address after the specific string
                            var startIndex = line.IndexOf(searchStringCroped);
                            if (startIndex >= 0)
                            {
                                // If the text after the marker has no ':', Split returns it whole,
                                // so the entry keeps everything up to the end of the line.
                                var ip = line.Substring(startIndex + searchStringCroped.Length).Split(':')[0].Trim();

                                // Ensure no duplicates are added to the ListBox
                                if (!string.IsNullOrWhiteSpace(ip) && foundAddresses.Add(ip))
                                {
                                    // Add the found IP address to the ListBox in real-time
                                    this.Dispatcher.Invoke(() => LogResultsListBox.Items.Add(ip));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch wraps the whole loop, so one unreadable file stops the scan of all
                // later files, while addresses already listed stay.
                this.Dispatcher.Invoke(() => LogResultsListBox.Items.Add($"Error reading logs: {ex.Message}"));
            }

            // If no unique results are found
            if (foundAddresses.Count == 0)
            {
                // Also shown after an error message if nothing was found before the failure.
                this.Dispatcher.Invoke(() => LogResultsListBox.Items.Add("No duplicate mac address issues found :)"));
            }
        }

        // Runs the database search for the entered camera IP
        private void FindInDatabase()
        {
            // Callers set CameraIpTextBox.Text first; the query below reads the box again, which
            // gives the same value on the UI thread.
            string cameraIp = CameraIpTextBox.Text;

            // Enable the button
            UpdateSystemUniqueIdButton.IsEnabled = true;

            //Get the Mac of this camera address
            GetMacAddress(cameraIp);

            // The button has already been enabled and arp already run before this check, so both
            // happen even for an empty box.
            if (string.IsNullOrWhiteSpace(cameraIp))
            {
                MessageBox.Show("Please enter a camera IP address.");
                return;
            }

            try
            {
                if (!File.Exists(DatabasePath))
                {
                    DbStatusTextBox.Text = "Database file does not exist.";
                    return;
                }

                // A new connection replaces _Connection and the using block disposes it, so this
                // pair must stay together in each method.
                ConstructConnection(DatabasePath);
                using (_Connection)
                {
                    _Connection.Open();

                    var command = _Connection.CreateCommand();
                    command.CommandText = "SELECT Id, Host, SystemUniqueId, MacAddress FROM Server WHERE Host = @Host";
                    command.Parameters.AddWithValue("@Host", CameraIpTextBox.Text);

                    using (var reader = command.ExecuteReader())
                    {
                        var readResult = new Server();
                        // Each row overwrites the same object, so when several rows share the
                        // Host, the last one read is shown.
                        while (reader.Read())
                        {
                            readResult.Id = reader.IsDBNull(0) ? null : reader.GetString(0);
                            readResult.Host = reader.IsDBNull(1) ? null : reader.GetString(1);
                            readResult.SystemUniqueId = reader.IsDBNull(2) ? null : reader.GetString(2);
                            readResult.MacAddress = reader.IsDBNull(3) ? null : reader.GetString(3);
                        }

                        // readResult is never null here. Host is non-null only when a row was
                        // read, because Host = @Host cannot match a NULL column.
                        if (readResult != null && readResult.Host != null)
                        {
                            // Display the result in the MAC Address and SystemUniqueId boxes
                            unique.Text = readResult.SystemUniqueId;
                            // Example: SystemUniqueId "aa:bb" with MacAddress "aa:bb" takes the
                            // green branch; "x" with "aa:bb" takes the last branch with a red MAC
                            // box; an empty MacAddress takes the middle branch whatever
                            // SystemUniqueId holds. The SystemUniqueId box turns green in all
                            // three.
                            mac.Text = readResult.MacAddress;

                            // Equal, non-empty stored values are treated as the correct state.
                            if (unique.Text == mac.Text && mac.Text != "")
                            {
                                unique.Background = new SolidColorBrush(Colors.Green);
                                mac.Background = new SolidColorBrush(Colors.Green);
                                unique.Foreground = new SolidColorBrush(Colors.White);
                                mac.Foreground = new SolidColorBrush(Colors.White);

                                DbStatusTextBox.Text = $"Camera has the correct settings. If you see 'MAC address already exists' in the logs, this may be due to old data.";
                            }
                            else if (mac.Text == "")
                            {
                                // Reached whenever the stored MAC is empty.
                                unique.Background = new SolidColorBrush(Colors.Green);
                                mac.Background = new SolidColorBrush(Colors.Red);
                                unique.Foreground = new SolidColorBrush(Colors.White);
                                mac.Foreground = new SolidColorBrush(Colors.White);
                                UpdateSystemUniqueIdButton.IsEnabled = true;

                                DbStatusTextBox.Text = $"Mac empty";
                            }

                            else
                            {
                                unique.Background = new SolidColorBrush(Colors.Green);
                                mac.Background = new SolidColorBrush(Colors.Red);
                                unique.Foreground = new SolidColorBrush(Colors.White);
                                mac.Foreground = new SolidColorBrush(Colors.White);
                                UpdateSystemUniqueIdButton.IsEnabled = true;

                                DbStatusTextBox.Text = $"Found";
                            }
                        }
                        else
                        {
                            // The unique and mac boxes are not cleared here, so they keep values
                            // from the previous lookup.
                            DbStatusTextBox.Text = "Camera not found in database.";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Matched on the message text, which System.Data.SQLite trims.
                if (ex.Message.Contains("disk I/O error"))
                {
                    DbStatusTextBox.Text = $"Database error: {ex.Message} please, re-open the tool on Administrator mode";
                }
                else
                {
                    DbStatusTextBox.Text = $"Database error: {ex.Message}";
                }
            }
        }
        /// <summary>
        /// Reads the stored row, then walks the branches in order; each branch assumes the earlier
        /// ones failed, so reordering them changes which case applies. Branches that write call
        /// UpdateDatabase on the still-open _Connection and return early when no row changed,
        /// leaving its failure message in place.
        /// </summary>
        private void UpdateSystemUniqueIdButton_Click(object sender, RoutedEventArgs e)
        {
            string cameraIp = CameraIpTextBox.Text;

            if (string.IsNullOrWhiteSpace(cameraIp))
            {
                MessageBox.Show("Please enter a camera IP address.");
                return;
            }

            try
            {
                if (!File.Exists(DatabasePath))
                {
                    DbStatusTextBox.Text = "Database file does not exist.";
                    return;
                }

                ConstructConnection(DatabasePath);
                using (_Connection)
                {
                    _Connection.Open();

                    // Fetch current SystemUniqueId and MacAddress from the database
                    var command = _Connection.CreateCommand();
                    command.CommandText = "SELECT SystemUniqueId, MacAddress FROM Server WHERE Host = @Host";
                    command.Parameters.AddWithValue("@Host", cameraIp);
                    // ArpMacTextBox holds what the last GetMacAddress call wrote: a
                    // colon-separated MAC or "device offline". It reflects this IP only if that
                    // lookup ran for it.
                    string currentUniqueId = null;
                    string currentMacAddress = null;

                    // Use SQLiteDataReader to retrieve the values
                    using (var reader = command.ExecuteReader())
                    {
                        // Only the first matching row is read. With no row, both values stay null,
                        // which leads to the offline message or to scenario 1, whose update then
                        // changes no rows and leaves "Update failed".
                        if (reader.Read())
                        {
                            currentUniqueId = reader.IsDBNull(0) ? null : reader.GetString(0); // Retrieve SystemUniqueId
                            currentMacAddress = reader.IsDBNull(1) ? null : reader.GetString(1); // Retrieve MacAddress
                        }
                    }

                    // Use the macAddress from the ARP MAC Address box, assume it's provided correctly
                    string macAddress = ArpMacTextBox.Text; // macAddress passed from ARP MAC Address box

                    // The device is offline and no MAC is stored, so there is nothing to set either value from
                    if (macAddress == "device offline" && string.IsNullOrEmpty(currentMacAddress))
                    {
                        DbStatusTextBox.Text = "The device is offline and the MAC Address is empty, so there is no MAC to set. No update made.";
                        DbStatusTextBox.Foreground = new SolidColorBrush(Colors.Red);
                    }
                    // Scenario 1: If MacAddress is empty and SystemUniqueId is empty
                    else if (string.IsNullOrEmpty(currentMacAddress) && string.IsNullOrEmpty(currentUniqueId))
                    {
                        // The first branch already caught an offline device with an empty MAC, so
                        // here macAddress is a MAC read from arp. Scenarios 1 and 2 put it into
                        // both columns, while scenarios 3 to 5 copy the stored MAC into
                        // SystemUniqueId and rewrite the MAC unchanged.
                        if (!UpdateDatabase(cameraIp, macAddress, macAddress)) return;
                        // This message replaces the success message UpdateDatabase just wrote; the
                        // same holds in each scenario below.
                        DbStatusTextBox.Text = "MAC Address and SystemUniqueId were empty. Both set from arpMac.";
                        DbStatusTextBox.Foreground = new SolidColorBrush(Colors.GreenYellow);
                    }
                    // Scenario 2: MacAddress is empty, SystemUniqueId has value
                    else if (string.IsNullOrEmpty(currentMacAddress) && !string.IsNullOrEmpty(currentUniqueId))
                    {
                        if (!UpdateDatabase(cameraIp, macAddress, macAddress)) return;
                        DbStatusTextBox.Text = "MAC Address was empty, SystemUniqueId was not. Both set from arpMac.";
                        DbStatusTextBox.Foreground = new SolidColorBrush(Colors.GreenYellow);
                    }
                    // Scenario 3: MacAddress has value, SystemUniqueId is empty
                    else if (!string.IsNullOrEmpty(currentMacAddress) && string.IsNullOrEmpty(currentUniqueId))
                    {
                        if (!UpdateDatabase(cameraIp, currentMacAddress, currentMacAddress)) return;
                        DbStatusTextBox.Text = "MAC Address was not empty, SystemUniqueId was empty. SystemUniqueId set from MAC Address.";
                        DbStatusTextBox.Foreground = new SolidColorBrush(Colors.GreenYellow);
                    }
                    // Scenario 4: MacAddress and SystemUniqueId both have different values, and MacAddress matches arpMac
                    else if (!string.IsNullOrEmpty(currentMacAddress) && !string.IsNullOrEmpty(currentUniqueId) && currentMacAddress != currentUniqueId && currentMacAddress == macAddress)
                    {
                        // The comparison is exact string equality, so the stored MAC must use the
                        // same separators and letter case that GetMacAddress produces.
                        if (!UpdateDatabase(cameraIp, currentMacAddress, currentMacAddress)) return;
                        DbStatusTextBox.Text = "MAC Address and SystemUniqueId were different, and MAC matches arpMac. SystemUniqueId set to MAC Address.";
                        DbStatusTextBox.Foreground = new SolidColorBrush(Colors.GreenYellow);
                    }
                    // Scenario 5: Device is offline, and MacAddress and SystemUniqueId differ
                    else if (macAddress == "device offline" && currentMacAddress != currentUniqueId)
                    {
                        // Reached only when the device is offline and both values are populated
                        // and different, since empty values were handled by earlier branches.
                        if (!UpdateDatabase(cameraIp, currentMacAddress, currentMacAddress)) return;
                        DbStatusTextBox.Text = "The device is offline, but SystemUniqueId set to MAC Address";
                        DbStatusTextBox.Foreground = new SolidColorBrush(Colors.GreenYellow);
                    }
                    // Scenario 6: Device is offline, and MacAddress and SystemUniqueId match
                    else if (macAddress == "device offline" && currentMacAddress == currentUniqueId)
                    {
                        DbStatusTextBox.Text = "The device is offline but the SystemUniqueId matches with the MAC Address, no update needed";
                        DbStatusTextBox.Foreground = new SolidColorBrush(Colors.GreenYellow);
                    }
                    // Scenario 7: No update needed (SystemUniqueId and MacAddress are both populated and match conditions)
                    else
                    {
                        // Reached when the device is online, both values are populated, and they
                        // are either equal or differ while the stored MAC does not equal the ARP
                        // value; nothing is written in either case.
                        DbStatusTextBox.Text = "No update needed. SystemUniqueId and MAC Address are both already populated and match conditions.";
                        DbStatusTextBox.Foreground = new SolidColorBrush(Colors.GreenYellow);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from the read and from UpdateDatabase alike; an update that
                // threw leaves the unique and mac boxes unchanged.
                DbStatusTextBox.Text = $"Database error: {ex.Message}";
                DbStatusTextBox.Foreground = new SolidColorBrush(Colors.Red);
            }
        }

        // Helper method to update the database with the provided values
        private bool UpdateDatabase(string cameraIp, string uniqueIdValue, string macAddressValue)
        {
            // Update query for both SystemUniqueId and MacAddress
            var updateCommand = _Connection.CreateCommand();
            // Uses _Connection as opened by the caller, so this must only be called inside that
            // caller's using block after Open.
            updateCommand.CommandText = "UPDATE Server SET SystemUniqueId = @UniqueId, MacAddress = @MacAddress WHERE Host = @Host";
            updateCommand.Parameters.AddWithValue("@UniqueId", uniqueIdValue);
            updateCommand.Parameters.AddWithValue("@MacAddress", macAddressValue);
            updateCommand.Parameters.AddWithValue("@Host", cameraIp);

            int rowsAffected = updateCommand.ExecuteNonQuery();
            // Every row with this Host is updated, so rowsAffected can exceed one when hosts
            // repeat.
            if (rowsAffected > 0)
            {
                // Refresh TextBox with the updated values
                unique.Text = uniqueIdValue;
                mac.Text = macAddressValue;
                unique.Background = new SolidColorBrush(Colors.Green);
                mac.Background = new SolidColorBrush(Colors.Green);
                unique.Foreground = new SolidColorBrush(Colors.White);
                mac.Foreground = new SolidColorBrush(Colors.White);
                // After a true return, callers overwrite this text and set the foreground
                // themselves.
                DbStatusTextBox.Text = "Database updated successfully.";
            }
            else
            {
                DbStatusTextBox.Text = "Update failed. No rows were affected.";
                DbStatusTextBox.Foreground = new SolidColorBrush(Colors.Red);
            }

            return rowsAffected > 0;
        }

        /// <summary>
        /// Runs "arp -a" through cmd and searches its cached table for ipAddress, so a host is
        /// found only if it appears in that table. Otherwise the text "device offline" is both
        /// returned and shown, and the update handler tests for that exact text.
        /// </summary>
        private string GetMacAddress(string ipAddress)
        {
            ArpMacTextBox.Text = "";

            Process process = new Process();
            process.StartInfo.FileName = "cmd.exe";
            process.StartInfo.Arguments = "/c arp -a";
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.Start();

            // Reading all output before WaitForExit keeps the child process from blocking on a
            // full output pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            process.Dispose();

            string macAddress = null;
            Regex regex = new Regex(@"(?<![\d.])" + Regex.Escape(ipAddress) + @"\s+([a-fA-F0-9-]+)", RegexOptions.IgnoreCase);
            Match match = regex.Match(output);

            if (match.Success)
            {
                // Hyphens become colons, giving "aa:bb:cc:dd:ee:ff" for the example above.
                macAddress = match.Groups[1].Value.Replace('-', ':');
                ArpMacTextBox.Background = new SolidColorBrush(Colors.White);
                ArpMacTextBox.Foreground = new SolidColorBrush(Colors.Black);
            }
            else
            {
                macAddress = "device offline";
                ArpMacTextBox.Background = new SolidColorBrush(Colors.Red);
                ArpMacTextBox.Foreground = new SolidColorBrush(Colors.White);
            }

            ArpMacTextBox.Text = macAddress;

            return macAddress;
        }

        /// <summary>
        /// Runs once from the constructor and writes to the same status box that later lookups
        /// overwrite.
        /// </summary>
        private void PerformDatabaseIntegrityCheck()
        {
            if (!File.Exists(DatabasePath))
            {
                DbStatusTextBox.Text = "Database file does not exist.";
                return;
            }

            try
            {
                ConstructConnection(DatabasePath);
                using (_Connection)
                {
                    _Connection.Open();
                    var command = _Connection.CreateCommand();
                    command.CommandText = "PRAGMA integrity_check";
                    // SQLite returns a single "ok" row when it finds no problems; otherwise
                    // ExecuteScalar yields only the first reported problem.
                    var integrityResult = command.ExecuteScalar().ToString();

                    if (integrityResult == "ok")
                    {
                        DbStatusTextBox.Text = "✔ Database integrity check passed. No issues found.";
                        DbStatusTextBox.Foreground = new SolidColorBrush(Colors.GreenYellow);
                    }
                    else
                    {
                        DbStatusTextBox.Text = $"❌ Database integrity check failed: {integrityResult}";
                        DbStatusTextBox.Foreground = new SolidColorBrush(Colors.Red);
                    }
                }
            }
            catch (Exception ex)
            {
                DbStatusTextBox.Text = $"❌ Database integrity check error: {ex.Message}";
                DbStatusTextBox.Foreground = new SolidColorBrush(Colors.Red);
            }
        }

        private void ConstructConnection(string filePath)
        {
            // The path is quoted so that spaces in it are kept, and the password is inserted as it
            // stands. Pooling is on, so disposed connections can be kept for reuse.
            string connectionString = $"Data Source=\"{filePath}\"; Version=3; Password={DatabasePassword}; Foreign Keys=True; Pooling=true; Max Pool Size=100;";
            _Connection = new SQLiteConnection(connectionString);
        }

        /// <summary>
        /// Runs the full lookup, including starting arp, on each key release, even for keys that do
        /// not change the text.
        /// </summary>
        private void CameraIpTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            // KeyUp fires after the pressed key edits the text, so the lookup sees that character.
            FindInDatabase();
        }
    }
}
