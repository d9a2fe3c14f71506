/*
 * Main window of a WPF tool that reads an encrypted product table and encrypted upgrade package
 * descriptors, then builds the device and configuration trees shown to the user. The constructor's
 * order matters: LoadConfig sets MAX_PRODUCTS and fills the static configInfo array, and that
 * count then sizes upakList and codeplug.cpItemsCount before the single-instance check, the UI
 * setup, the worker wiring and the tree building. SearchUpgradePackages rebuilds upakList, one
 * list per product number, keeping only packages that pass the checks set by configInfo;
 * RetrieveMD5HashFromFile supplies the CSR firmware check. Both readers decrypt into a fixed temp
 * file, parse it forward-only with XmlTextReader and delete it in a finally block. Each method
 * catches its own exceptions, writes them to Debug output and shows a message box whose numeric
 * code identifies the failing method.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Xml;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using InTheHand.Net.Bluetooth;
using accyUtils;
using apsUtils;
using Accessory.Programming.Software;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// Main application window
    /// </summary>
    public partial class Main : Window
    {
        #region Public Variables

        /// <summary>
        /// Plain wrapper over its backing field; the setter swaps the whole collection object, so
        /// code still holding the old instance keeps its old items.
        /// </summary>
        public ObservableCollection<RootNode> DeviceTypeList
        {
            get { return _DeviceTypeList; }
            set { _DeviceTypeList = value; }
        }

        /// <summary>
        /// Same pattern as DeviceTypeList; the constructor adds configNode to this collection, so
        /// the backing field must already hold a collection when the constructor reaches that step.
        /// </summary>
        public ObservableCollection<GroupNode> ConfigList
        {
            get { return _ConfigList; }
            set { _ConfigList = value; }
        }

        private MenuItem miUpgradeAll;
        private MenuItem miUpgrade;
        private MenuItem miRetrieveLog;
        private MenuItem miIdentify;
        private MenuItem miInformation;
        private MenuItem miConfiguration;
        private MenuItem miAudio;

        /// <summary>
        /// configNode is the same instance the constructor puts into ConfigList, so changes made to
        /// configNode appear in that list without adding it again.
        /// </summary>
        private RootNode rootNode = new RootNode();
        private GroupNode configNode = new GroupNode();
        private Dictionary<string, PSKey> pskeyDict = new Dictionary<string, PSKey>();
        /// <summary>
        /// Starts at 0 and is changed only when LoadConfig reads the MAX_PRODUCTS row; it sizes
        /// configInfo, upakList and codeplug.cpItemsCount, so valid product numbers run from 0 to
        /// MAX_PRODUCTS - 1. For example, a value of 12 allows products 0 to 11.
        /// </summary>
        private int MAX_PRODUCTS = 0;
        private byte ALL_PRODUCTS = 254;
        private int deviceNum = 1;
        private Popup configHelpPopup = new Popup();
        private TextBlock configHelpText = new TextBlock();

        /// <summary>
        /// Static, so the static SearchUpgradePackages can read it; it is indexed by the product
        /// number taken from column 2 of the Products sheet.
        /// </summary>
        public static ProductInfo[] configInfo;
        /// <summary>
        /// One slot per product number; a slot stays null until the first accepted package for that
        /// product, and after that it is cleared and refilled by each search.
        /// </summary>
        public static List<PackageInfo>[] upakList;

        private byte[] deviceInfo = null;
        private byte[] rxPending = new byte[0];  //the bytes of a frame that a former read left unfinished
        private int sbCounter = 0;
        private bool statusBarTimerStop = false;
        private List<BluetoothDeviceInfo> btDeviceList = new List<BluetoothDeviceInfo>();

        /// <summary>
        /// Constructor
        /// </summary>
        public Main()
        {
            // The whole construction runs inside one try, so an exception at any step shows error
            // 1000 and leaves the steps after it undone.
            try
            {
                // LoadConfig has to come first because the arrays below are sized from
                // MAX_PRODUCTS, which only LoadConfig sets.
                if (!LoadConfig())
                {
                    CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Unable to load configuration file!!!  Application will be aborted.", "APS",
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                    // Shutdown does not end the constructor, so the return that follows stops the
                    // rest of the setup from running on a window that is closing.
                    Application.Current.Shutdown();
                    return;
                }

                // The array is created with MAX_PRODUCTS null slots; SearchUpgradePackages creates
                // the lists lazily.
                upakList = new List<PackageInfo>[MAX_PRODUCTS];

                // If another APS process instance is running, brings it to the front and exits
                Process localProcess = Process.GetCurrentProcess();
                // More than one process with this executable's name means another instance is
                // running; the loop brings the first other instance forward and this one shuts
                // down. The check runs after LoadConfig, so a second instance has already
                // decrypted and parsed the config by this point.
                if (Process.GetProcessesByName(localProcess.ProcessName).Length > 1)
                {
                    foreach (Process process in Process.GetProcessesByName(localProcess.ProcessName))
                    {
                        // The current process is in the list too, so it is skipped by Id; break
                        // stops after the first other instance is brought forward.
                        if (process.Id != localProcess.Id)
                        {
                            AccyUtils.ShowWindowAsync(process.MainWindowHandle, 9);
                            AccyUtils.SetForegroundWindow(process.MainWindowHandle);
                            break;
                        }
                    }
                    Application.Current.Shutdown();
                    return;
                }

                AccyUtils.SetDriverSearchingOrderInRegistry();
                // Elements declared in markup, such as sideExpander and mainGrd, which the
                // handlers below use, exist only after InitializeComponent.
                InitializeComponent();
                CreateCommandBindings();

                // Each handler is attached exactly once here; attaching again would run it twice
                // per run. Only the tree, identify and information workers get a DoWork handler,
                // so starting any of the other workers does no background work and only triggers
                // its completion handler.
                updateTreeviewWorker.DoWork += new DoWorkEventHandler(updateTreeView_DoWork);
                updateTreeviewWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(updateTreeView_RunWorkerCompleted);
                disableControlsWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(disableControls_RunWorkerCompleted);
                enableControlsWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(enableControls_RunWorkerCompleted);
                enableCloseWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(enableClose_RunWorkerCompleted);
                closeWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(close_RunWorkerCompleted);
                deviceIdentifyWorker.DoWork += new DoWorkEventHandler(deviceIdentifyWorker_DoWork);
                deviceInformationWorker.DoWork += new DoWorkEventHandler(deviceInformationWorker_DoWork);

                CreateContextMenuItems();
                // One byte per product, allocated with the same MAX_PRODUCTS count before
                // CreateCodeplugFields runs.
                codeplug.cpItemsCount = new byte[MAX_PRODUCTS];
                CreateCodeplugFields();
                ConfigList.Add(configNode);
                CreateConfigHelpPopup();

                // Assigned before CreateDeviceTree and UpdateTreeView, so code reaching this
                // window through the static MainHandler during those calls finds it.
                MainHandler.WPFHandler = this;
                CreateDeviceTree();
                UpdateTreeView();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                // Dispatcher.Invoke is synchronous, so the constructor waits until the error box
                // is closed; the code 1000 in the text marks a failure in the constructor.
                Dispatcher.Invoke(DispatcherPriority.Background,
                    new Action(delegate
                {
                    CustomMessageBox.Show(string.Format("Error {0}: {1}", 1000, ex.Message), "APS",
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
            }
        }

        /// <summary>
        /// Creates the popup used to show help on a specific device configuration
        /// </summary>
        private void CreateConfigHelpPopup()
        {
            // Built once from the constructor; the text block is the popup's only content, so
            // showing different help means changing configHelpText, not building a new popup.
            try
            {
                Border border = new Border();
                border.CornerRadius = new CornerRadius(10);

                // Coordinates are relative to the border, so the gradient runs top to bottom and
                // reaches its second color halfway down; with the default pad spread, the lower
                // half stays that second color.
                LinearGradientBrush brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(0, 0.5);
                GradientStopCollection gsc = new GradientStopCollection(2);
                GradientStop gs1 = new GradientStop();
                // Colors are ARGB hex strings; the leading FF is full alpha, so both stops are
                // opaque.
                gs1.Color = (Color)ColorConverter.ConvertFromString("#FF66CCFF");
                gs1.Offset = 0.0;
                GradientStop gs2 = new GradientStop();
                gs2.Color = (Color)ColorConverter.ConvertFromString("#FFCCFFFF");
                gs2.Offset = 1.0;
                gsc.Add(gs1);
                gsc.Add(gs2);
                brush.GradientStops = gsc;
                border.Background = brush;

                configHelpText.TextWrapping = TextWrapping.Wrap;
                configHelpText.FontSize = 11;
                configHelpText.FontWeight = FontWeights.Bold;
                configHelpText.Margin = new Thickness(10, 10, 10, 10);
                configHelpText.HorizontalAlignment = HorizontalAlignment.Center;
                configHelpText.VerticalAlignment = VerticalAlignment.Center;
                configHelpText.FontFamily = new FontFamily("Arial");
                border.Child = configHelpText;
                // With MousePoint placement and both offsets at 0, the popup's corner sits at the
                // mouse pointer. AllowsTransparency is needed for the Scroll animation to play and
                // for the rounded corners to show without a square background.
                configHelpPopup.Placement = PlacementMode.MousePoint;
                configHelpPopup.PopupAnimation = PopupAnimation.Scroll;
                configHelpPopup.AllowsTransparency = true;
                configHelpPopup.HorizontalOffset = 0;  //Hor offset between the mouse and the popup
                configHelpPopup.VerticalOffset = 0; //Vert offset between the mouse and the popup
                configHelpPopup.Child = border;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background,
                    new Action(delegate
                {
                    CustomMessageBox.Show(string.Format("Error {0}: {1}", 1001, ex.Message), "APS",
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
            }
        }

        /// <summary>
        /// Loads configuration from the xml file called config.xml
        /// </summary>
        /// <returns>The load success flag</returns>
        private bool LoadConfig()
        {
            // The decrypted config goes to a fixed name in the user's temp folder; the finally
            // block deletes it whether parsing succeeds or fails.
            string tempFile = Path.GetTempPath() + "config_temp.xml";
            XmlTextReader xmlConfig = null;

            try
            {
                // A missing config file returns false with no message of its own; the constructor
                // then shows its abort message and shuts down.
                if (File.Exists(AppConstants.DEFAULT_CONFIG_FILE))
                {
                    XmlDocument encryptedXmlDoc = new XmlDocument();
                    encryptedXmlDoc.PreserveWhitespace = true;
                    encryptedXmlDoc.Load(AppConstants.DEFAULT_CONFIG_FILE);
                    // The key material comes from a fixed password and salt. The IV is drawn first
                    // and the key second from the same derivation stream, so the order of the two
                    // GetBytes calls matters: swapping them changes both values and the file no
                    // longer decrypts. With Rijndael's default sizes, that is 16 bytes of IV for a
                    // 128-bit block, then 32 bytes of key for a 256-bit key.
                    RijndaelManaged rijndaelCSP = new RijndaelManaged();
                    byte[] password = UnicodeEncoding.UTF8.GetBytes("<CONFIG_PASSWORD>");
                    byte[] salt = UnicodeEncoding.UTF8.GetBytes("<CONFIG_SALT>");
                    PasswordDeriveBytes rfc2898 = new PasswordDeriveBytes(password, salt);
                    rijndaelCSP.IV = rfc2898.GetBytes(rijndaelCSP.BlockSize/8);
                    rijndaelCSP.Key = rfc2898.GetBytes(rijndaelCSP.KeySize/8);
                    // The same document object is saved right after Decrypt, so the parse below
                    // reads whatever Decrypt left in encryptedXmlDoc.
                    Decrypt(encryptedXmlDoc, rijndaelCSP);
                    encryptedXmlDoc.Save(tempFile);
			        
                	// With whitespace nodes dropped, a Read after a Data start tag lands directly
                	// on its text node, which the Data branch below relies on.
                	xmlConfig = new XmlTextReader(tempFile);
			        xmlConfig.WhitespaceHandling = WhitespaceHandling.None;
                    // These carry state across cells: deviceName comes from column 1 and product
                    // from column 2, and columns 3 to 20 of the same row write into
                    // configInfo[product].
                    string deviceName = "";
                    int index = 0;
                    byte product = 0;

                	// The outer loop skips everything until it reaches the SpreadsheetML worksheet
                	// whose ss:Name is Products; any other sheet is ignored.
                	while (xmlConfig.Read()) 
			        {
                        switch (xmlConfig.NodeType) 
				        {
                            case XmlNodeType.Element:
                                if (xmlConfig.Name == "Worksheet" && xmlConfig.GetAttribute("ss:Name") == "Products")
                                {
                                    // Reading up to the end of the first Row skips the header row,
                                    // so its column titles are never parsed as data.
                                    while (xmlConfig.Read())
                                    {
                                        if (xmlConfig.NodeType == XmlNodeType.EndElement && xmlConfig.Name == "Row")
                                        {
                                            break;
                                        }
                                    }

                                    // This inner loop consumes the rest of the Products sheet;
                                    // when it stops at the closing Worksheet tag, the outer loop
                                    // resumes after that sheet.
                                    while (xmlConfig.Read())
                                    {
                                        if (xmlConfig.NodeType == XmlNodeType.EndElement && xmlConfig.Name == "Worksheet")
                                        {
                                            break;
                                        }

                                        // Each new Row resets the column counter, so a row's first
                                        // cell without ss:Index is column 1.
                                        if (xmlConfig.NodeType == XmlNodeType.Element && xmlConfig.Name == "Row")
                                        {
                                            index = 1;
                                        }

                                        // ss:Index lets a spreadsheet skip empty columns. If a
                                        // row's first cell has no index and its next cell carries
                                        // ss:Index="4", the values go to column 1 (name) and
                                        // column 4 (supported devices).
                                        if (xmlConfig.NodeType == XmlNodeType.Element && xmlConfig.Name == "Cell")
                                        {
                                            if (xmlConfig.GetAttribute("ss:Index") != null)
                                            {
                                                index = Convert.ToInt16(xmlConfig.GetAttribute("ss:Index"));
                                            }
                                        }

                                        // The counter advances only after a Data element with text
                                        // has been handled, so a Cell without text leaves the next
                                        // Cell on the same column unless that Cell carries
                                        // ss:Index.
                                        if (xmlConfig.NodeType == XmlNodeType.Element && xmlConfig.Name == "Data")
                                        {
                                            xmlConfig.Read();
                                            
                                            if (xmlConfig.NodeType == XmlNodeType.Text && xmlConfig.HasValue)
                                            {
                                                // Column 1 holds either a product name or the
                                                // special marker row MAX_PRODUCTS.
                                                if (index == 1)
                                                {
                                                    deviceName = xmlConfig.Value.Trim();
                                                }
                                                else if (index == 2)
                                                {
                                                    // The MAX_PRODUCTS row allocates configInfo, so it
                                                    // must come before any product row; product rows
                                                    // index into this array.
                                                    if (deviceName == "MAX_PRODUCTS")
                                                    {
                                                        MAX_PRODUCTS = int.Parse(xmlConfig.Value, NumberStyles.Integer);
                                                        configInfo = new ProductInfo[MAX_PRODUCTS];
                                                        for (int i = 0; i < MAX_PRODUCTS; i++)
                                                        {
                                                            configInfo[i] = new ProductInfo();
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // The product number parses as a byte, so it has to
                                                        // be within 0 to 255 and below MAX_PRODUCTS to index
                                                        // configInfo. A later row with the same number
                                                        // overwrites that entry's name and ID.
                                                        product = byte.Parse(xmlConfig.Value, NumberStyles.Integer);
                                                        configInfo[product].productName = deviceName;
                                                        configInfo[product].ProductID = product;
                                                    }
                                                }
                                                else if (index == 3)
                                                {
                                                    // Kept as the raw cell text; it is not parsed as a
                                                    // number here.
                                                    configInfo[product].memSize = xmlConfig.Value;
                                                }
                                                else if (index == 4)
                                                {
                                                    // Column 4 is a semicolon list of supported device
                                                    // names, each mapped to this product. Empty parts
                                                    // are dropped, so "A;B;;C" gives A, B and C. If two
                                                    // products list the same name, the first one keeps
                                                    // it and later duplicates are ignored.
                                                    string[] sup = xmlConfig.Value.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                                    foreach (string s in sup)
                                                    {
                                                        if (!supDevicesDict.ContainsKey(s))
                                                        {
                                                            supDevicesDict.Add(s, product);
                                                        }
                                                    }
                                                }
                                                else if (index == 5)
                                                {
                                                    // Column 5 describes the Atmel part. "N" alone turns
                                                    // it off; anything else turns it on and needs four
                                                    // fields. "Y;N;Y;120" gives atmel true, manual reset
                                                    // false, external tool true and upgrade time 120.
                                                    // Any text other than "Y" in fields two and three
                                                    // counts as false.
                                                    string[] data = xmlConfig.Value.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                                    if (data[0] == "N")
                                                    {
                                                        configInfo[product].atmel = false;
                                                    }
                                                    else
                                                    {
                                                        configInfo[product].atmel = true;
                                                        if (data[1] == "Y")
                                                        {
                                                            configInfo[product].atmelManualReset = true;
                                                        }
                                                        else
                                                        {
                                                            configInfo[product].atmelManualReset = false;
                                                        }
                                                        if (data[2] == "Y")
                                                        {
                                                            configInfo[product].atmelExtTool = true;
                                                        }
                                                        else
                                                        {
                                                            configInfo[product].atmelExtTool = false;
                                                        }
                                                        configInfo[product].atmelUpgradeTime = int.Parse(data[3]);
                                                    }
                                                }
                                                else if (index == 6)
                                                {
                                                    // Column 6 is the CSR part in the same style with
                                                    // three fields: "Y;Y;60" gives csr true, manual
                                                    // reset true and upgrade time 60.
                                                    string[] data = xmlConfig.Value.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                                    if (data[0] == "N")
                                                    {
                                                        configInfo[product].csr = false;
                                                    }
                                                    else
                                                    {
                                                        configInfo[product].csr = true;
                                                        if (data[1] == "Y")
                                                        {
                                                            configInfo[product].csrManualReset = true;
                                                        }
                                                        else
                                                        {
                                                            configInfo[product].csrManualReset = false;
                                                        }
                                                        configInfo[product].csrUpgradeTime = int.Parse(data[2]);
                                                    }
                                                }
                                                else if (index == 7)
                                                {
                                                    // Column 7 is the DSP part with two fields: "Y;90"
                                                    // gives dsp true and upgrade time 90, while "N"
                                                    // turns it off.
                                                    string[] data = xmlConfig.Value.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                                    if (data[0] == "N")
                                                    {
                                                        configInfo[product].dsp = false;
                                                    }
                                                    else
                                                    {
                                                        configInfo[product].dsp = true;
                                                        configInfo[product].dspUpgradeTime = int.Parse(data[1]);
                                                    }
                                                }
                                                else if (index == 8)
                                                {
                                                    // The yes/no columns (8, 11 to 16 and 19) are
                                                    // trimmed and upper-cased before comparison, so "y"
                                                    // or " Y " count as true and any other text,
                                                    // including "N", counts as false.
                                                    if (xmlConfig.Value.Trim().ToUpper() == "Y")
                                                    {
                                                        configInfo[product].sendFactoryTest = true;
                                                    }
                                                    else
                                                    {
                                                        configInfo[product].sendFactoryTest = false;
                                                    }
                                                }
                                                else if (index == 9)
                                                {
                                                    // Column 9 is a semicolon list stored as-is, with
                                                    // empty parts dropped.
                                                    configInfo[product].leds = xmlConfig.Value.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);                                            
                                                }
                                                else if (index == 10)
                                                {
                                                    // The log size parses as a 16-bit value; anything
                                                    // above 32767 or non-numeric throws, which fails the
                                                    // whole load through the catch below.
                                                    configInfo[product].logSize = short.Parse(xmlConfig.Value, NumberStyles.Integer);
                                                }
                                                else if (index == 11)
                                                {
                                                    if (xmlConfig.Value.Trim().ToUpper() == "Y")
                                                    {
                                                        configInfo[product].multipleVersions = true;
                                                    }
                                                    else
                                                    {
                                                        configInfo[product].multipleVersions = false;
                                                    }
                                                }
                                                else if (index == 12)
                                                {
                                                    if (xmlConfig.Value.Trim().ToUpper() == "Y")
                                                    {
                                                        configInfo[product].voicePrompts = true;
                                                    }
                                                    else
                                                    {
                                                        configInfo[product].voicePrompts = false;
                                                    }
                                                }
                                                else if (index == 13)
                                                {
                                                    if (xmlConfig.Value.Trim().ToUpper() == "Y")
                                                    {
                                                        configInfo[product].upgrade = true;
                                                    }
                                                    else
                                                    {
                                                        configInfo[product].upgrade = false;
                                                    }
                                                }
                                                else if (index == 14)
                                                {
                                                    if (xmlConfig.Value.Trim().ToUpper() == "Y")
                                                    {
                                                        configInfo[product].retrieveLog = true;
                                                    }
                                                    else
                                                    {
                                                        configInfo[product].retrieveLog = false;
                                                    }
                                                }
                                                else if (index == 15)
                                                {
                                                    if (xmlConfig.Value.Trim().ToUpper() == "Y")
                                                    {
                                                        configInfo[product].configuration = true;
                                                    }
                                                    else
                                                    {
                                                        configInfo[product].configuration = false;
                                                    }
                                                }
                                                else if (index == 16)
                                                {
                                                    if (xmlConfig.Value.Trim().ToUpper() == "Y")
                                                    {
                                                        configInfo[product].audio = true;
                                                    }
                                                    else
                                                    {
                                                        configInfo[product].audio = false;
                                                    }
                                                }
                                                else if (index == 17)
                                                {
                                                    // Column 17 is stored untrimmed, exactly as it
                                                    // appears in the cell.
                                                    configInfo[product].csCommand = xmlConfig.Value;
                                                }
                                                else if (index == 18)
                                                {
                                                    // Column 18 is a semicolon list of codeplug
                                                    // component names, with empty parts dropped.
                                                    configInfo[product].cpComponents = xmlConfig.Value.Split(";".ToCharArray(), 
                                                        StringSplitOptions.RemoveEmptyEntries);                                            
                                                }
                                                else if (index == 19)
                                                {
                                                    if (xmlConfig.Value.Trim().ToUpper() == "Y")
                                                    {
                                                        configInfo[product].hwRev = true;
                                                    }
                                                    else
                                                    {
                                                        configInfo[product].hwRev = false;
                                                    }
                                                }
                                                else if (index == 20)
                                                {
                                                    // Any nonzero byte collapses to version 1: "0" gives
                                                    // 0, and "3" gives 1. Text that is not a byte from 0
                                                    // to 255 throws.
                                                    if (byte.Parse(xmlConfig.Value.Trim()) == 0)
                                                    {
                                                        configInfo[product].acmpVer = 0;
                                                    }
                                                    else
                                                    {
                                                        configInfo[product].acmpVer = 1;
                                                    }
                                                }

                                                // Consecutive cells without ss:Index therefore map
                                                // to 1, 2, 3 and so on along the row.
                                                index += 1;
                                            }
                                        }
                                     }
                                }
                                break;
                            // Nodes outside the Products sheet need no handling; only element
                            // starts are examined.
                            case XmlNodeType.Text:
                            case XmlNodeType.Comment:
                            case XmlNodeType.EndElement:
                                break;
                            case XmlNodeType.Attribute:
                                break;
                        }
			        }

                    // True is returned once the file has been read through, even if no Products
                    // sheet was found; in that case MAX_PRODUCTS stays 0.
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                // Error 1002 is shown here, and returning false also makes the constructor show
                // its own abort message and shut down.
                Dispatcher.Invoke(DispatcherPriority.Background,
                    new Action(delegate
                {
                    CustomMessageBox.Show(string.Format("Error {0}: {1}", 1002, ex.Message), "APS",
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
                return false;
            }
            finally
            {
                // The decrypted copy is closed and deleted on every path.
                if (xmlConfig != null)
                {
                    xmlConfig.Close();
                }
                // File.Delete does not fail when the file is absent, so this also runs cleanly on
                // the path where no config file existed.
                File.Delete(tempFile);
            }
        }

        /// <summary>
        /// Loads the upgrade packages information.
        /// </summary>
        public static void SearchUpgradePackages()
        {
            try
            {
                // Existing lists are cleared rather than replaced, so after a repeat search,
                // products that had packages before keep an empty list instead of null. upakList
                // must already be sized by the constructor.
                for (int i = 0; i < upakList.Length; i++)
                {
                    if (upakList[i] != null) { upakList[i].Clear(); }
                }

                // A missing upgrade folder leaves every list empty and shows no message.
                if (Directory.Exists(AppConstants.DEFAULT_UPGRADE_DIR))
                {
                    DirectoryInfo dir = new DirectoryInfo(AppConstants.DEFAULT_UPGRADE_DIR);
                    DirectoryInfo[] dirList = dir.GetDirectories();

                    // Each subfolder is one package, and its descriptor is named after the folder.
                    // A folder named Pkg1 is read from DEFAULT_UPGRADE_DIR\Pkg1\Pkg1.lmx; folders
                    // without that file are skipped silently.
                    foreach (DirectoryInfo upakDir in dirList)
                    {
                        string upakFile = AppConstants.DEFAULT_UPGRADE_DIR + "\\" + upakDir.Name + "\\" + upakDir.Name + ".lmx";
                        // Every package reuses the same temp file name; the finally block deletes
                        // it before the next folder is handled.
                        string tempFile = Path.GetTempPath() + "upak_temp.xml";
                        XmlTextReader xmlUpak = null;

                        try
                        {
                            if (File.Exists(upakFile))
                            {
                                XmlDocument encryptedXmlDoc = new XmlDocument();
                                encryptedXmlDoc.PreserveWhitespace = true;
                                encryptedXmlDoc.Load(upakFile);
                                // The same password and salt as LoadConfig are used, so
                                // descriptors decrypt with the same IV and key as the config file.
                                RijndaelManaged rijndaelCSP = new RijndaelManaged();
                                byte[] password = UnicodeEncoding.UTF8.GetBytes("<CONFIG_PASSWORD>");
                                byte[] salt = UnicodeEncoding.UTF8.GetBytes("<CONFIG_SALT>");
                                PasswordDeriveBytes rfc2898 = new PasswordDeriveBytes(password, salt);
                                rijndaelCSP.IV = rfc2898.GetBytes(rijndaelCSP.BlockSize / 8);
                                rijndaelCSP.Key = rfc2898.GetBytes(rijndaelCSP.KeySize / 8);
                                Decrypt(encryptedXmlDoc, rijndaelCSP);
                                encryptedXmlDoc.Save(tempFile);

                                xmlUpak = new XmlTextReader(tempFile);
                                xmlUpak.WhitespaceHandling = WhitespaceHandling.None;
                                // The package object is created at the UpgradePackage element; the
                                // element branches below write into it, so that element must come
                                // first in the descriptor.
                                PackageInfo upy = null;
                                // Position of the next File entry within atmelInfo; it restarts at
                                // 0 for each package folder.
                                int atmelCounter = 0;

                                while (xmlUpak.Read())
                                {
                                    switch (xmlUpak.NodeType)
                                    {
                                        case XmlNodeType.Element:
                                            if (xmlUpak.Name == "UpgradePackage")
                                            {
                                                upy = new PackageInfo();
                                                upy.upakName = upakDir.Name;
                                            }
                                            else if (xmlUpak.Name == "Product")
                                            {
                                                // The Product text becomes the index into both
                                                // configInfo and upakList, so it must be below
                                                // MAX_PRODUCTS.
                                                xmlUpak.Read();
                                                if (xmlUpak.NodeType == XmlNodeType.Text)
                                                {
                                                    upy.product = Convert.ToInt16(xmlUpak.Value);
                                                }
                                            }
                                            else if (xmlUpak.Name == "Version")
                                            {
                                                xmlUpak.Read();
                                                if (xmlUpak.NodeType == XmlNodeType.Text)
                                                {
                                                    upy.version = xmlUpak.Value.Trim();
                                                }
                                            }
                                            else if (xmlUpak.Name == "Atmel")
                                            {
                                                // The Atmel element has two forms. With Count, an
                                                // array of that size is allocated and filled by the
                                                // File children that follow; Count="2" with two File
                                                // elements fills entries 0 and 1. Without Count, the
                                                // element itself is the single entry, with its
                                                // Checksum attribute and its own text as the
                                                // firmware name.
                                                int fileCount = 0;
                                                if (xmlUpak.GetAttribute("Count") != null)
                                                {
                                                    fileCount = Convert.ToInt16(xmlUpak.GetAttribute("Count"));
                                                    upy.atmelInfo = new AtmelInfo[fileCount];
                                                }
                                                else
                                                {
                                                    upy.atmelInfo = new AtmelInfo[1];
                                                    upy.atmelInfo[0] = new AtmelInfo();
                                                    if (xmlUpak.GetAttribute("Checksum") != null)
                                                    {
                                                        upy.atmelInfo[0].atmelFileChecksum = xmlUpak.GetAttribute("Checksum");
                                                    }
                                                    else
                                                    {
                                                        // A missing checksum attribute is recorded as the
                                                        // text "N/A" rather than left null.
                                                        upy.atmelInfo[0].atmelFileChecksum = "N/A";
                                                    }
                                                    xmlUpak.Read();
                                                    if (xmlUpak.NodeType == XmlNodeType.Text)
                                                    {
                                                        upy.atmelInfo[0].atmelFWName = xmlUpak.Value.Trim();
                                                    }
                                                }
                                            }
                                            else if (xmlUpak.Name == "File")
                                            {
                                                // Each File fills the slot at atmelCounter, so File
                                                // entries fill the array in document order. More
                                                // File elements than Count run past the array, and
                                                // the package is then dropped through the catch with
                                                // a message.
                                                upy.atmelInfo[atmelCounter] = new AtmelInfo();
                                                if (xmlUpak.GetAttribute("fileCS") != null)
                                                {
                                                    upy.atmelInfo[atmelCounter].atmelFileChecksum = xmlUpak.GetAttribute("fileCS");
                                                }
                                                else
                                                {
                                                    upy.atmelInfo[atmelCounter].atmelFileChecksum = "N/A";
                                                }
                                                if (xmlUpak.GetAttribute("fwCS") != null)
                                                {
                                                    // fwCS holds a comma-separated list, and each part
                                                    // is trimmed, so "AB12, CD34" adds "AB12" and
                                                    // "CD34".
                                                    string[] checksums = xmlUpak.GetAttribute("fwCS").Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                                    for (int i = 0; i < checksums.Length; i++)
                                                    {
                                                        upy.atmelInfo[atmelCounter].atmelFWChecksum.Add(checksums[i].Trim());
                                                    }
                                                }
                                                xmlUpak.Read();
                                                if (xmlUpak.NodeType == XmlNodeType.Text)
                                                {
                                                    upy.atmelInfo[atmelCounter].atmelFWName = xmlUpak.Value.Trim();
                                                }
                                                atmelCounter++;
                                            }
                                            else if (xmlUpak.Name == "CSR")
                                            {
                                                // CSR and DSP are read the same way: the Checksum
                                                // attribute, or "N/A" when it is absent, plus the
                                                // element text as the firmware file name.
                                                if (xmlUpak.GetAttribute("Checksum") != null)
                                                {
                                                    upy.csrChecksum = xmlUpak.GetAttribute("Checksum");
                                                }
                                                else
                                                {
                                                    upy.csrChecksum = "N/A";
                                                }
                                                xmlUpak.Read();
                                                if (xmlUpak.NodeType == XmlNodeType.Text)
                                                {
                                                    upy.csrFWName = xmlUpak.Value.Trim();
                                                }
                                            }
                                            else if (xmlUpak.Name == "DSP")
                                            {
                                                if (xmlUpak.GetAttribute("Checksum") != null)
                                                {
                                                    upy.dspChecksum = xmlUpak.GetAttribute("Checksum");
                                                }
                                                else
                                                {
                                                    upy.dspChecksum = "N/A";
                                                }
                                                xmlUpak.Read();
                                                if (xmlUpak.NodeType == XmlNodeType.Text)
                                                {
                                                    upy.dspFWName = xmlUpak.Value.Trim();
                                                }
                                            }
                                            break;
                                        case XmlNodeType.Text:
                                        case XmlNodeType.Comment:
                                        case XmlNodeType.EndElement:
                                            break;
                                        case XmlNodeType.Attribute:
                                            break;
                                    }
                                }

                                // Packages are filtered against the config table: a product that
                                // uses an Atmel part needs an Atmel section. continue inside the
                                // try still runs the finally block, so the temp file is removed
                                // before the next folder.
                                if ((configInfo[upy.product].atmel == true && upy.atmelInfo == null))
                                {
                                    continue;
                                }
                                // For a product with a CSR part, the named firmware file must
                                // exist in the package folder, and its MD5 hex text must equal the
                                // descriptor's Checksum exactly, as a case-sensitive string
                                // comparison. The existence test comes first, so no hash is
                                // attempted for a missing file.
                                if ((configInfo[upy.product].csr == true) && ((!File.Exists(AppConstants.DEFAULT_UPGRADE_DIR + "\\" + upakDir.Name + "\\" + upy.csrFWName))
                                    || (RetrieveMD5HashFromFile(AppConstants.DEFAULT_UPGRADE_DIR + "\\" + upakDir.Name + "\\" + upy.csrFWName) != upy.csrChecksum)))
                                {
                                    continue;
                                }

                                // A product's list is created only when its first package passes
                                // the checks.
                                if (upakList[upy.product] == null)
                                {
                                    upakList[upy.product] = new List<PackageInfo>();
                                }
                                upakList[upy.product].Add(upy);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A package that fails to load is reported and skipped, so the other
                            // packages still load.
                            Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                            CustomMessageBox.Show(string.Format("Error {0}: {1}", AppConstants.INTERNAL_ERROR_ID, ex.Message), "APS",
                                MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                        finally
                        {
                            // The decrypted copy is closed and deleted on every path.
                            if (xmlUpak != null)
                            {
                                xmlUpak.Close();
                            }
                            File.Delete(tempFile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                // This outer catch covers failures in clearing the lists or listing the folders;
                // errors from individual packages are handled by the inner catch instead.
                CustomMessageBox.Show(string.Format("Error {0}: {1}", AppConstants.INTERNAL_ERROR_ID, ex.Message), "APS",
                    MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Retrieves the md5 hash from file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns></returns>
        public static string RetrieveMD5HashFromFile(string fileName)
        {
            byte[] hash = null;

            try
            {
                // The file is opened read-only and the whole stream is hashed; the using block
                // closes it even if hashing throws.
                using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    MD5 md5 = new MD5CryptoServiceProvider();
                    hash = md5.ComputeHash(file);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                CustomMessageBox.Show(string.Format("Error {0}: {1}", AppConstants.INTERNAL_ERROR_ID, ex.Message), "APS",
                    MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            // On an error, the message is shown and hash is still null when it is passed on. The
            // result is compared as text against descriptor checksums, so those must be written in
            // the same hex form that ByteArrayToHexString produces.
            return (AccyUtils.ByteArrayToHexString(hash));
        }

        #endregion

        #region Events Handling

        void CloseTab(object source, RoutedEventArgs args)
        {
            try
            {
                // Only events whose source is a TabItem inside a TabControl lead to closeMain; any
                // other source is ignored.
                TabItem tabItem = args.Source as TabItem;
                if (tabItem != null)
                {
                    TabControl tabControl = tabItem.Parent as TabControl;
                    // The tab is closed the way the Close menu closes the right panel.
                    if (tabControl != null)
                    {
                        closeMain();
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background,
                    new Action(delegate
                {
                    CustomMessageBox.Show(string.Format("Error {0}: {1}", 1033, ex.Message), "APS",
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
            }
        }

        private void expanderCollapsed(object sender, RoutedEventArgs e)
        {
            try
            {
                // Collapsing changes the header text and narrows the first grid column to 25
                // device-independent pixels, so only the expander's header stays visible.
                sideExpander.Header = "Show Navigation Panel";

                GridLengthConverter gridLengthConverter = new GridLengthConverter();
                // The string "25" converts to an absolute GridLength of 25, not a star or Auto
                // size; error 1034 in the catch marks failures here.
                mainGrd.ColumnDefinitions[0].Width =
                    (GridLength)gridLengthConverter.ConvertFromString("25");
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background,
                    new Action(delegate
                {
                    CustomMessageBox.Show(string.Format("Error {0}: {1}", 1034, ex.Message), "APS",
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
            }
        }

        #endregion
    }
}
