/*
 * A COM-visible, out-of-process CAO controller that connects to Azure IoT Hub. FinalConnect parses
 * the option string and picks one connection path: DPS, a device connection string, a service
 * connection string with or without a device id, or an X.509 certificate. It stores the result in
 * either the device-client field or the device-registration field. Received messages come in
 * through ReceiveDeviceClient and are raised as OnMessage events, and FinalExecute runs registry
 * commands only when the registration controller exists. FinalDisconnect tears both down. The
 * first instance fills the static variable-name maps, which the extension and file classes also
 * read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using CAOPROVLib;
using ORiN2.CAO.Provider.Utility;


using ORiN2.ManagedCaoProvBase;
using CONTROLLERLib;
using System.Net.Sockets;
using CaoProv.Microsoft.AzureIoT;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using AzureIoTService;
using ORiN2.CAO.Provider.AzureIoT;

using static CaoProv.Microsoft.AzureIoT.CErrorDefine;


namespace CaoProv.Microsoft.AzureIoT
{
    /// <summary>
    /// These COM attributes expose the class under the ProgId CaoProv.Microsoft.AzureIoT, with a
    /// fixed class GUID and the controller event source interface. ClassInterfaceType.None means no
    /// class interface is generated, so clients use the interfaces the base class implements.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    [Guid("7e7e91ff-3b50-446b-a662-129cf9e77f09")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("CaoProv.Microsoft.AzureIoT")]
    [ComSourceInterfaces(typeof(CAOPROVLib._ICaoProvControllerEvents))]
    public class CaoManagedProvController : CaoManagedProvOutprocessControllerBase
    {
        /// <summary>
        /// Azure IoT デバイスクライアントコントローラー
        /// </summary>
        public CAzureIoTHubDeviceClientCtrl m_clsDeviceClientCtrl = null;
        /// <summary>
        /// Azure IoT デバイス登録コントローラー
        /// </summary>
        public CAzureIoTHubDeviceRegistCtrl m_clsDeviceRegistCtrl = null;

        private bool FlagEventDisable { set; get; } = false;

        /// <summary>
        /// Created only in the constructor and set to null by FinalDisconnect. FinalConnect and
        /// FinalExecute both call through it.
        /// </summary>
        private CAzureIoTHubHelper _clsHelper;
        /// <summary>
        /// A regex character class that rejects a MethodNN value containing any of these
        /// characters: the quote, # $ / : * &lt; &gt; , | @ ; backslash, parentheses, space, [ ] ?
        /// and ^. Regex.Escape makes the special characters literal inside the brackets. For
        /// example, "Reboot" passes, but "Re boot" matches on the space.
        /// </summary>
        private readonly string _strMethodNameRegMatch = "[" + Regex.Escape("\"#$/:*<>,|@:;\\() ") + @"\[\]\?\^]";

        /// <summary>
        /// A static dictionary used as a set, with each key stored as its own value. Keys compare
        /// case-insensitively, so it is shared by all controller instances and by the extension and
        /// file classes.
        /// </summary>
        public static Dictionary<SystemVariableInfo, SystemVariableInfo> systemVariableMap;
        public static Dictionary<UserVariableInfo, UserVariableInfo> userVariableMap;

        /// <summary>
        /// The maps are static, so only the first instance to find them null fills them. A failure
        /// during filling is rethrown as ArgumentException, keeping only the original message.
        /// </summary>
        public CaoManagedProvController()
        {
            try
            {
                if (systemVariableMap == null)
                {
                    systemVariableMap = new Dictionary<SystemVariableInfo, SystemVariableInfo>();
                    InitializeSystemVariableMap();
                }
                if (userVariableMap == null)
                {
                    userVariableMap = new Dictionary<UserVariableInfo, UserVariableInfo>();
                    InitializeUserVariableMap();
                }
            }
            catch (Exception ex)
            {
                throw new ArgumentException(ex.Message);
            }
            // The helper is per instance. It is created after the maps so that a failure in
            // filling them stops construction before it exists.
            _clsHelper = new CAzureIoTHubHelper();

        }
        /// <summary>
        /// Indexer assignment is used instead of Add, so a name equal under the case-insensitive
        /// key rules replaces the entry instead of throwing.
        /// </summary>
        void AddSystemVariable(ParentObjectType type, string name)
        {
            SystemVariableInfo newItem = new SystemVariableInfo(type, name);
            systemVariableMap[newItem] = newItem;
        }
        void InitializeSystemVariableMap()
        {
            try
            {
                var type = ParentObjectType.Controller;
                // Adds six system variable names, all with the Controller parent type. This method
                // adds no Extension or File entries.
                foreach (var var in new string[] { "@SDK_VERSION", "@API_VERSION", "@DEVICEID", "@PRIMARY_KEY", "@SECONDARY_KEY", "@DEVICE_CONSTRING" })
                {
                    AddSystemVariable(type, var);
                }
            }
            catch (Exception ex)
            {
                throw new ArgumentException(ex.Message);
            }

        }
        void AddUserVariable(ParentObjectType type, string name)
        {
            UserVariableInfo newItem = new UserVariableInfo(type, name);
            userVariableMap[newItem] = newItem;
        }
        void InitializeUserVariableMap()
        {
            try
            {
                var type = ParentObjectType.Controller;
                // A single wildcard entry. get_VariableNames filters it out, so it never appears
                // in the returned name list.
                foreach (var var in new string[] { "*" })
                {
                    AddUserVariable(type, var);
                }
            }
            catch (Exception ex)
            {
                throw new ArgumentException(ex.Message);
            }

        }

        /// <summary>
        /// Regasm calls this on registration to record the class as a local server under the given
        /// ProgId and description. The new modifier hides the base static method of the same name.
        /// </summary>
        [ComRegisterFunction]
        internal static new void RegisterFunction(Type type)
        {
            //localhost(ローカル)登録が行われます
            CaoManagedProvOutprocessControllerBase.RegasmRegisterLocalServer(type, @"CaoProv.Microsoft.AzureIoT", @"Microsoft AzureIoT CAO Provider");
        }

        /// <summary>
        /// Regasm calls this on unregistration to remove the local-server registration made above.
        /// </summary>
        [ComUnregisterFunction]
        internal static new void UnregisterFunction(Type type)
        {
            CaoManagedProvControllerBase.RegasmUnregisterLocalServer(type);
        }

        /// <summary>
        /// Connection runs in this order: parse the options, validate the MethodNN entries,
        /// normalize ConnMode, classify the credentials into strNameIdentification, and branch.
        /// Each branch builds one controller, checks its host name and usually waits for a
        /// connection check before it starts receiving. Any exception calls FinalDisconnect before
        /// it is rethrown, so partly built controllers are released.
        /// </summary>
        protected override void FinalConnect(string bstrName, string bstrOption)
        {
            try
            {
                WriteLine("CaoManagedProvController:FinalConnect", null, FlagLL.fllvDebug);

                // Collects only the MethodNN entries. It is passed to each client-controller
                // connect call.
                Dictionary<string, string> opt = new Dictionary<string, string>();

                WriteLine($"SecurityProtocolType:{ServicePointManager.SecurityProtocol.ToString()}", null, FlagLL.fllvDebug);

                //bstrOptionの解析
                OptionStringParser strOption = new OptionStringParser(bstrOption);
                string strFlagEventDisable = strOption["@EventDisable"];
                string strConnStr = strOption["ConnStr"];
                string strDeviceId = strOption["DeviceId"];
                string strProtocol = strOption["Protocol"];
                string strConnMode = strOption["ConnMode"];
                string strIdScope = strOption["IdScope"];
                string strSas = strOption["SAS"];
                string strDpsEndpoint = strOption["DPSEndpoint"];
                string strHostName = strOption["HostName"];
                string strCertificate = strOption["Certificate"];
                string strPassphrase = strOption["Passphrase"];

                string strMethodName = "";
                string strMethodValue = "";
                // Reads Method01 through Method99 in order and stops at the first blank one, so a
                // gap hides every later entry. For example, Method01=Reboot, an empty Method02 and
                // Method03=Reset give opt a single entry, Method01.
                for (int i = 1; i < 100; i++)
                {
                    // The {1:00} format pads the index to two digits, so i=5 yields "Method05" and
                    // i=12 yields "Method12".
                    strMethodName = string.Format("{0}{1:00}", "Method", i);
                    strMethodValue = strOption[strMethodName];
                    if (string.IsNullOrWhiteSpace(strMethodValue))
                        break;
                    if (Regex.IsMatch(strMethodValue, _strMethodNameRegMatch))
                        throw new ArgumentException("The connection string is missing the MethodName.");

                    opt.Add(string.Format("{0}{1:00}", "Method", i), strMethodValue);
                }
                // A Protocol value of "2" may not be combined with any MethodNN entry, so the
                // connect is rejected.
                if (opt.Count > 0 && strProtocol == "2")
                {
                    throw new ArgumentException("The connection string is missing the MethodName.");
                }

                string strNameIdentification = "";
                // Returns "0" when ConnMode is blank and passes "0" or "1" through. Any other
                // value, or "1" without a DeviceId, throws.
                strConnMode = CheckConnModeParam(strDeviceId, strConnMode, strIdScope, strSas);
                // In hub mode, a connection string is classified by its keys. Otherwise HostName,
                // DeviceId and Certificate together select certificate login. A connection string
                // with neither DeviceId nor SharedAccessKeyName leaves the result "" and reaches
                // the final else below.
                if (strConnMode == "0")
                {
                    if (!string.IsNullOrWhiteSpace(strConnStr))
                    {
                        strNameIdentification = NameIdentification(strConnStr);
                    }
                    else if (!string.IsNullOrWhiteSpace(strHostName) && !string.IsNullOrWhiteSpace(strDeviceId) && !string.IsNullOrWhiteSpace(strCertificate))
                    {
                        strNameIdentification = "Certificate";
                    }
                    else
                    {
                        // Reached when hub mode has no connection string and the host-name,
                        // device-id and certificate trio is incomplete.
                        throw new ArgumentException("Represents one or more errors that occur during application execution.");
                    }
                }
                else if (!string.IsNullOrWhiteSpace(strDeviceId) && !string.IsNullOrWhiteSpace(strCertificate))
                {
                    // In DPS mode, DeviceId was already required by CheckConnModeParam. With a
                    // certificate path the DPS branch uses X.509; without one the result stays ""
                    // and the SAS path is taken.
                    strNameIdentification = "Certificate";
                }

                // bool.Parse accepts "true" or "false" in any letter case. Any other text throws
                // FormatException, which the general catch handles by disconnecting and
                // rethrowing.
                if (!string.IsNullOrEmpty(strFlagEventDisable))
                    FlagEventDisable = bool.Parse(strFlagEventDisable);

                // The DPS branch is tested first, so in mode "1" strNameIdentification only
                // chooses SAS or certificate. Unlike the hub branches, this path does not wait on
                // CheckDeviceConnectSync.
                if (strConnMode == "1")
                {
                    //DPS使用（DeviceConnection）
                    if (string.IsNullOrWhiteSpace(strDpsEndpoint))
                        strDpsEndpoint = "global.azure-devices-provisioning.net";

                    m_clsDeviceClientCtrl = new CAzureIoTHubDeviceClientCtrl(this);

                    // Anything other than "Certificate" takes the SAS route, using the IdScope and
                    // SAS options.
                    if (strNameIdentification != "Certificate")
                    {
                        m_clsDeviceClientCtrl.ConnectionStringDpsToDevice(strDeviceId, strProtocol, strIdScope, strSas, strDpsEndpoint, opt);
                    }
                    else
                    {
                        // Checks that the certificate file exists, so a wrong path fails as an
                        // ArgumentException here.
                        if (!System.IO.File.Exists(strCertificate))
                            throw new ArgumentException("Represents one or more errors that occur during application execution.");

                        m_clsDeviceClientCtrl.ConnectionCertDpsToDevice(strDeviceId, strProtocol, strIdScope, strCertificate, strPassphrase, strDpsEndpoint, opt);
                    }
                    // Passes the ValueHostName held by the client controller to the helper's
                    // host-name check once the connect call returns.
                    _clsHelper.CheckAzureHostName(m_clsDeviceClientCtrl.ValueHostName);
                    if (!FlagEventDisable)
                    {
                        m_clsDeviceClientCtrl.ReceiveStart();
                    }
                }
                else if (strNameIdentification == "DeviceId")
                {
                    //接続文字列をもとにデバイスクライアントのインスタンス作成
                    if (string.IsNullOrWhiteSpace(strConnStr))
                        throw new ArgumentException("Represents one or more errors that occur during application execution.");
                    m_clsDeviceClientCtrl = new CAzureIoTHubDeviceClientCtrl(this);
                    m_clsDeviceClientCtrl.ConnectionStringDeviceClient(strConnStr, strProtocol, opt);
                    _clsHelper.CheckAzureHostName(m_clsDeviceClientCtrl.ValueHostName);
                    // Wait blocks until the async connection check finishes. A fault arrives as an
                    // AggregateException and is handled by the catch below.
                    m_clsDeviceClientCtrl.CheckDeviceConnectSync().Wait();
                    if (!FlagEventDisable)
                    {
                        m_clsDeviceClientCtrl.ReceiveStart();
                    }
                }
                else if (strNameIdentification == "SharedAccessKeyName")
                {
                    //接続文字列をもとにサービス・デバイスクライアントのインスタンス作成
                    if (string.IsNullOrWhiteSpace(strConnStr))
                        throw new ArgumentException("Represents one or more errors that occur during application execution.");
                    // With a service connection string, a DeviceId makes this controller act as
                    // that device. Without one, it creates a registration controller instead, and
                    // only that path makes FinalExecute usable.
                    if (!string.IsNullOrEmpty(strDeviceId))
                    {
                        m_clsDeviceClientCtrl = new CAzureIoTHubDeviceClientCtrl(this);
                        m_clsDeviceClientCtrl.ConnectionStringServiceToDevice(strConnStr, strProtocol, strDeviceId, opt);
                        _clsHelper.CheckAzureHostName(m_clsDeviceClientCtrl.ValueHostName);
                        m_clsDeviceClientCtrl.CheckDeviceConnectSync().Wait();
                        if (!FlagEventDisable)
                        {
                            m_clsDeviceClientCtrl.ReceiveStart();
                        }
                    }
                    else
                    {
                        m_clsDeviceRegistCtrl = new CAzureIoTHubDeviceRegistCtrl();
                        // Forwards the registration controller's log lines to this provider's log
                        // through OnWriteLine.
                        m_clsDeviceRegistCtrl.OnWriteLine += new CAzureIoTHubDeviceRegistCtrl.LogWriteLineHandler(this.OnWriteLine);
                        m_clsDeviceRegistCtrl.ConnectionStringService(strConnStr);
                        // Blocks until the registry connection check completes. Its failures
                        // surface as AggregateException.
                        m_clsDeviceRegistCtrl.CheckDeviceRegistSync().Wait();

                        WriteLine($"m_clsDeviceRegistCtrl. SecurityProtocolType:{ServicePointManager.SecurityProtocol.ToString()}", null, FlagLL.fllvDebug);
                    }

                    if (opt != null)
                    {
                        opt.Clear(); opt = null;
                    }
                }
                else if (strNameIdentification == "Certificate")
                {
                    // Same file-existence check as the DPS certificate route, done before any
                    // client is created.
                    if (!System.IO.File.Exists(strCertificate))
                        throw new ArgumentException("Represents one or more errors that occur during application execution.");

                    m_clsDeviceClientCtrl = new CAzureIoTHubDeviceClientCtrl(this);
                    m_clsDeviceClientCtrl.ConnectionCertDeviceClient(strHostName, strDeviceId, strCertificate, strPassphrase, strProtocol, opt);
                    _clsHelper.CheckAzureHostName(m_clsDeviceClientCtrl.ValueHostName);
                    m_clsDeviceClientCtrl.CheckDeviceConnectSync().Wait();
                    if (!FlagEventDisable)
                    {
                        m_clsDeviceClientCtrl.ReceiveStart();
                    }
                }
                else
                {
                    // Reached when hub mode had a connection string without a DeviceId or
                    // SharedAccessKeyName key.
                    throw new ArgumentException("The connection string is missing the property:\r\nParameter Name:iotHubConnectionString");

                }
                WriteLine("CaoManagedProvController:FinalConnect Complete", null, FlagLL.fllvDebug);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // Releases whatever was created before the failure, then logs and rethrows.
                this.FinalDisconnect();
                WriteLine("FinalConnect", ex, FlagLL.fllvDebug);
                throw ex;
            }
            catch (ArgumentException ex)
            {
                this.FinalDisconnect();
                WriteLine("FinalConnect", ex, FlagLL.fllvDebug);
                throw ex;
            }
            catch (AggregateException ex)
            {
                this.FinalDisconnect();
                // Only the first inner exception is logged and rethrown, because the throw leaves
                // the loop at once. Any later inner exceptions are neither logged nor thrown.
                foreach (var innerException in ex.InnerExceptions)
                {
                    WriteLine("FinalConnect", innerException, FlagLL.fllvDebug);
                    throw innerException;
                }
            }
            catch (Exception ex)
            {
                this.FinalDisconnect();
                WriteLine("FinalConnect", ex,FlagLL.fllvDebug);
                throw ex;
            }
        }

        /// <summary>
        /// AzureIoTのログからの呼び出し
        /// </summary>
        /// <param name="strLogMessage">書き込みメッセージ</param>
        public void OnWriteLine(string strLogMessage, Exception ex=null)
        {
            // Logs at debug level whatever message and exception the registration controller
            // reports.
            WriteLine(strLogMessage, ex, FlagLL.fllvDebug);
        }

        /// <summary>
        /// デバイスクライアントからの受信メッセージ送出
        /// </summary>
        /// <param name="bstrReceiveMessage">受信メッセージ</param>
        /// <param name="strDescription">メッセージ内容の説明</param>
        public void ReceiveDeviceClient(string bstrReceiveMessage,DateTime date, int nNum = MethodType.ReceiveC2D,string strDescription=null)
        {
            try
            {
                WriteLine("CaoManagedProvController:ReceiveDeviceClient", null, FlagLL.fllvDebug);
                // When events are disabled, only C2D messages are suppressed. Other nNum values
                // still reach FireOnMessage, with event index 0.
                if (nNum == MethodType.ReceiveC2D)
                {
                    if (FlagEventDisable)
                        return;
                }

                FireOnMessage(new CaoManagedProvMessage(nNum, bstrReceiveMessage, date, strDescription), 0);
            }
            catch (Exception ex)
            {
                WriteLine("ReceiveDeviceClient", ex, FlagLL.fllvDebug);
                // A failure is logged first, then replaced by a new Exception that carries no
                // message.
                throw new Exception();
            }
        }

        /// <summary>
        /// Stops the device receiver, waits for it, closes and disposes the client, nulls the
        /// helper, then closes and disposes the registration controller. Each controller has its
        /// own try block, so a failure with the first one does not skip the second. The finally
        /// blocks null the fields, so calling this again, as the FinalConnect catches may, does
        /// nothing further.
        /// </summary>
        protected override void FinalDisconnect()
        {
            try
            {
                WriteLine("CaoManagedProvController:FinalDisconnect", null, FlagLL.fllvDebug);

                int intWaitCount = 0;
                if (m_clsDeviceClientCtrl != null)
                {
                    m_clsDeviceClientCtrl.ReceiveStop();
                    // Polls every 10 ms for up to 2000 tries, about 20 seconds at most, for the
                    // receiver to report it has stopped. After that, closing goes ahead anyway.
                    while (m_clsDeviceClientCtrl.FlagReceiveing && intWaitCount < 2000) { Thread.Sleep(10); intWaitCount++; }
                    m_clsDeviceClientCtrl.CloseAsync();
                    m_clsDeviceClientCtrl.Dispose();
                    m_clsDeviceClientCtrl = null;
                }
                WriteLine("CaoManagedProvController:FinalDisconnect device client End", null, FlagLL.fllvDebug);
            }
            catch (Exception ex)
            {
                WriteLine("FinalDisconnect", ex, FlagLL.fllvDebug);

            }
            finally
            {
                // The field is cleared even if stopping or disposing threw, so no half-closed
                // client stays referenced.
                m_clsDeviceClientCtrl = null;
            }
            if (_clsHelper != null)
            {
                _clsHelper = null;
            }
            try
            {
                if (m_clsDeviceRegistCtrl != null)
                {
                    m_clsDeviceRegistCtrl.CloseAsync();
                    m_clsDeviceRegistCtrl.Dispose();
                    m_clsDeviceRegistCtrl = null;
                }
                WriteLine("CaoManagedProvController:FinalDisconnect service client End", null, FlagLL.fllvDebug);

                // Returning inside the try still runs the finally below.
                return;
            }
            catch (Exception ex)
            {
                WriteLine("FinalDisconnect", ex, FlagLL.fllvDebug);

            }
            finally
            {
                m_clsDeviceRegistCtrl = null;
            }
        }




        protected override void DisposeManagedObjects()
        {
        }

        protected override void DisposeUnmanagedObjects()
        {
        }

        public override int Attribute
        {
            // This controller reports no attribute flags.
            get { return 0; }
        }

        /// <summary>
        /// Accepts four registry commands in any letter case. It needs the registration controller
        /// that only a service connection string without DeviceId creates. An unknown command
        /// throws ArgumentException, and a missing registration controller throws
        /// NotImplementedException. Only GETDEVICELIST returns a value; the others return null.
        /// </summary>
        protected override object FinalExecute(string command, object data)
        {
            object result = null;
            try
            {
                WriteLine("CaoManagedProvController:FinalExecute", null, FlagLL.fllvDebug);
                List<string> commandName = new List<string>()
                {
                    "CREATEDEVICE",
                    "EDITDEVICE",
                    "DELETEDEVICE",
                    "GETDEVICELIST"
                };
                List<string> commandData = null;
                // ToUpper makes matching case-insensitive, so "createDevice" and "CREATEDEVICE"
                // are handled alike.
                command = command.ToUpper();
                if (!commandName.Contains(command))
                {
                    WriteLine("FinalExecute:UnKnown Command", null, FlagLL.fllvDebug);
                    throw new ArgumentException();
                }
                if (commandName.Contains(command))
                {
                    if (this.m_clsDeviceRegistCtrl != null)
                    {
                        WriteLine($"CAzureIoTHubDeviceRegistCtrl:FinalExecute={command}", null, FlagLL.fllvDebug);

                        switch (command)
                        {
                            case "CREATEDEVICE":
                                // ChangeObjToStrArray fills commandData through ref. A true result
                                // is treated as failure and throws.
                                if (_clsHelper.ChangeObjToStrArray(data, ref commandData))
                                {
                                    throw new ArgumentException();
                                }
                                m_clsDeviceRegistCtrl.AddDeviceIdSync(commandData).Wait();
                                break;

                            case "EDITDEVICE":
                                if (_clsHelper.ChangeObjToStrArray(data, ref commandData))
                                {
                                    throw new ArgumentException();
                                }
                                else
                                {
                                    m_clsDeviceRegistCtrl.UpDateDeviceSync(commandData).Wait();
                                }
                                break;

                            case "DELETEDEVICE":
                                if (_clsHelper.ChangeObjToStrArray(data, ref commandData))
                                {
                                    throw new ArgumentException();
                                }
                                else
                                {
                                    // Only the first element of the converted array is used, as
                                    // the device id to delete.
                                    m_clsDeviceRegistCtrl.DeleteDeviceSync(commandData[0]).Wait();
                                }
                                break;

                            case "GETDEVICELIST":
                                m_clsDeviceRegistCtrl.GetDeviceListSync().Wait();
                                // Waits for the list to be fetched, then returns the registration
                                // controller's DevicesList.
                                result = m_clsDeviceRegistCtrl.DevicesList;
                                break;

                            default:
                                throw new NotImplementedException("The method or operation is not implemented.");
                        }
                        WriteLine($"CAzureIoTHubDeviceRegistCtrl:FinalExecute={command} Completed", null, FlagLL.fllvDebug);
                    }
                    else
                    {
                        throw new NotImplementedException("The method or operation is not implemented.");
                    }
                }
                else
                {
                    throw new NotImplementedException("The method or operation is not implemented.");
                }
            }
            catch (ArgumentException ex)
            {
                WriteLine("FinalExecute", ex, FlagLL.fllvDebug);
                // Unknown commands and conversion failures both end here, logged, and leave as an
                // ArgumentException with a generic message.
                throw new ArgumentException("Represents one or more errors that occur during application execution.");
            }
            catch (AggregateException ex)
            {
                // As in FinalConnect, only the first inner exception is logged and rethrown.
                foreach (var innerException in ex.InnerExceptions)
                {
                    WriteLine("FinalExecute", innerException, FlagLL.fllvDebug);
                    throw innerException;
                }
            }
            catch (Exception ex)
            {
                WriteLine("FinalExecute", ex, FlagLL.fllvDebug);
                throw ex;
            }
            return result;
        }

        public override string Help
        {
            // No help text is provided, so an empty string is returned.
            get { return ""; }
        }

        public override object get_CommandNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override object get_ExtensionNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override object get_FileNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override object get_RobotNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override object get_TaskNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// Lists controller-level names; the "*" wildcard is excluded.
        /// </summary>
        public override object get_VariableNames(string bstrOption)
        {
            try
            {
                WriteLine("CaoManagedProvController:get_VariableNames", null, FlagLL.fllvDebug);

                // Collects Controller-parent names from both static maps, system names first.
                // Names come back with their stored case. With the maps as filled by the
                // constructor, the result holds the six system names.
                List<string> names = new List<string>();

                foreach (SystemVariableInfo info in systemVariableMap.Keys)
                {
                    if (info.ParentObject == ParentObjectType.Controller)
                    {
                        names.Add(info.Name);
                    }
                }

                foreach (UserVariableInfo info in userVariableMap.Keys)
                {
                    // Skips the "*" wildcard so it is never offered as a variable name.
                    if (info.ParentObject == ParentObjectType.Controller && !info.Name.ToUpper().Equals("*"))
                    {
                        names.Add(info.Name);
                    }
                }

                return names.ToArray();
            }
            catch (Exception)
            {
                // Any failure while collecting is reported as ArgumentNullException with this
                // fixed message.
                throw new ArgumentNullException("The exception that is thrown when a null reference is passed to a method that does not accept it as a valid argument. ");
            }
        }

        protected override CaoManagedProvCommandBase CreateCommand(string name, string option)
        {
            // Each Create method returns a new instance and reads neither name nor option.
            return new CaoManagedProvCommand();
        }

        protected override CaoManagedProvExtensionBase CreateExtension(string name, string option)
        {
            return new CaoManagedProvExtension();
        }

        protected override CaoManagedProvFileBase CreateFile(string name, string option)
        {
            return new CaoManagedProvFile();
        }

        protected override CaoManagedProvRobotBase CreateRobot(string name, string option)
        {
            return new CaoManagedProvRobot();
        }

        protected override CaoManagedProvTaskBase CreateTask(string name, string option)
        {
            return new CaoManagedProvTask();
        }

        protected override CaoManagedProvVariableBase CreateVariable(string name, string option)
        {
            return new CaoManagedProvVariable();
        }

        /// <summary>
        /// 接続文字列から接続の指定を特定
        /// </summary>
        /// <param name="bstrConnStr">接続文字列</param>
        private string NameIdentification(string bstrConnStr)
        {
            // Returns "" for null or empty input, and also when no key matches.
            if (string.IsNullOrEmpty(bstrConnStr))
                return "";

            //接続文字列からの確認
            foreach (string strParam in bstrConnStr.Split(new char[] { ';' }))
            {
                // Splits on ';' and then '=', and keeps the text before the first '='. Keys must
                // match exactly and are not trimmed, so "deviceid=x" or " DeviceId=x" gives no
                // match.
                string[] strTmp = strParam.Split(new char[] { '=' });
                // The first matching segment wins. For example,
                // "HostName=h;DeviceId=d;SharedAccessKey=k" yields "DeviceId", while
                // "HostName=h;SharedAccessKeyName=owner;SharedAccessKey=k" yields
                // "SharedAccessKeyName".
                if (strTmp[0] == "DeviceId" || strTmp[0] == "SharedAccessKeyName")
                {
                    return strTmp[0];
                }
            }
            return "";
        }

        /// <summary>
        /// Normalizes ConnMode to "0" (hub) or "1" (DPS). Other values throw, and DPS also needs a
        /// non-blank DeviceId.
        /// </summary>
        private string CheckConnModeParam(string strDeviceId, string strConnMode, string strIdScope, string strSas)
        {
            string strConnModeDef = "0";   //接続先指定のデフォルトはハブ接続

            //接続先指定の確認
            if (string.IsNullOrWhiteSpace(strConnMode))
            {
                strConnModeDef = "0";
            }
            else
            {
                if (strConnMode == "0" || strConnMode == "1")
                {
                    strConnModeDef = strConnMode;
                }
                else
                {
                    WriteLine("CheckConnMode Not Mode", null, FlagLL.fllvDebug);
                    throw new ArgumentException("The connection string is missing the DPSParam.");
                }
            }
            if (strConnModeDef == "1")
            {
                if (string.IsNullOrWhiteSpace(strDeviceId))
                {
                    WriteLine("CheckConnMode Not Param", null, FlagLL.fllvDebug);
                    throw new ArgumentException("The connection string is missing the DPSParam.");
                }
            }
            return strConnModeDef;
        }
    }

    //-----------------------------------------------------
    //Exポイント②

    [ComVisible(false)]
    public class SystemVariableInfo : IComparable<SystemVariableInfo>
    {
        /// <summary>
        /// The key for system variable names: a parent object type plus a name compared without
        /// regard to letter case.
        /// </summary>
        private string _name;
        private ParentObjectType _parentObject;

        public SystemVariableInfo(ParentObjectType parent, string name)
        {
            this._parentObject = parent;
            this._name = name;
        }
        public ParentObjectType ParentObject { get { return this._parentObject; } }
        public string Name { get { return this._name; } }
        public override bool Equals(object obj)
        {
            SystemVariableInfo other = obj as SystemVariableInfo;
            if (other == null) return false;
            // Upper-casing both names makes "@deviceid" and "@DEVICEID" equal under the same
            // parent.
            return this.ParentObject == other.ParentObject && this.Name.ToUpper() == other.Name.ToUpper();
        }
        public override int GetHashCode()
        {
            // Hashes the parent and the upper-cased name joined by a tab, so the hash agrees with
            // Equals. For example, Controller with "@sdk_version" and Controller with
            // "@SDK_VERSION" hash alike.
            return string.Format("{0}\t{1}", ParentObject, Name.ToUpper()).GetHashCode();
        }
        public int CompareTo(SystemVariableInfo other)
        {
            // Orders first by parent enum value, then by the culture-sensitive comparison of the
            // upper-cased names.
            int tmp = this.ParentObject.CompareTo(other.ParentObject);
            if (tmp == 0)
            {
                tmp = this.Name.ToUpper().CompareTo(other.Name.ToUpper());
            }
            return tmp;
        }
    }

    //-----------------------------------------------------
    //Exポイント③

    [ComVisible(false)]
    public class UserVariableInfo : IComparable<UserVariableInfo>
    {
        /// <summary>
        /// The key for user variable names, with the same case-insensitive equality, hashing and
        /// ordering as SystemVariableInfo. It holds entries such as the "*" wildcard.
        /// </summary>
        private string _name;
        private ParentObjectType _parentObject;

        public UserVariableInfo(ParentObjectType parent, string name)
        {
            this._parentObject = parent;
            this._name = name;
        }
        public ParentObjectType ParentObject { get { return this._parentObject; } }
        public string Name { get { return this._name; } }
        public override bool Equals(object obj)
        {
            UserVariableInfo other = obj as UserVariableInfo;
            if (other == null) return false;
            // Equality ignores the name's letter case but requires the same parent type.
            return this.ParentObject == other.ParentObject && this.Name.ToUpper() == other.Name.ToUpper();
        }
        public override int GetHashCode()
        {
            return string.Format("{0}\t{1}", ParentObject, Name.ToUpper()).GetHashCode();
        }
        public int CompareTo(UserVariableInfo other)
        {
            int tmp = this.ParentObject.CompareTo(other.ParentObject);
            if (tmp == 0)
            {
                tmp = this.Name.ToUpper().CompareTo(other.Name.ToUpper());
            }
            return tmp;
        }
    }
}
