using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Provisioning.Client;
using Microsoft.Azure.Devices.Provisioning.Client.Transport;

using Newtonsoft.Json;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace CaoProv.Microsoft.AzureIoT
{
    /// <summary>
    /// Holds one DeviceClient at a time: each Connection… call assigns a new client to
    /// m_DeviceClient, and CloseAsync and Dispose act on whichever client was assigned last.
    /// </summary>
    public class CAzureIoTHubDeviceClientCtrl : IDisposable
    {
        /// <summary>
        /// Receiver of every inbound event: direct-method payloads, desired-property JSON, C2D
        /// message bodies and the abort texts of the receive loop all go to its
        /// ReceiveDeviceClient.
        /// </summary>
        private CaoManagedProvController m_MainThreadController;

        /// <summary>
        /// Null until a Connection… method succeeds and again after Dispose; the send, receive and
        /// twin methods use it directly, so they need a prior successful connection.
        /// </summary>
        private DeviceClient m_DeviceClient;

        /// <summary>
        /// Written by the receive paths when they catch ObjectDisposedException or
        /// ArgumentException; set to none in the constructor.
        /// </summary>
        private ErrorState m_ErrorState = ErrorState.none;

        /// <summary>
        /// Condition of the AsyncReceiveLoop while: set true when a loop starts and false in its
        /// finally, so it reads true only while a loop runs; setting it false from outside ends the
        /// loop after the current iteration.
        /// </summary>
        public bool FlagReceiveing { get; set; }

        public string ValueDeviceID { get; set; }
        public string ValueConnectStr { get; set; }
        /// <summary>
        /// True only after the X.509 file connection; the connection-string paths and the
        /// constructor set it false, and the DPS paths leave it as it was.
        /// </summary>
        private bool ValueX509 { get; set; }
        /// <summary>
        /// Both keys are reset to empty by the two PropertySet methods and are not filled anywhere
        /// in this class; the SharedAccessKey in a connection string is not copied into them.
        /// </summary>
        public string ValuePrimaryKey { get; set; }
        public string ValueSecondaryKey { get; set; }
        public string ValueHostName { get; set; }
        /// <summary>
        /// Raw protocol code as passed in ("1" to "5" or empty), kept beside the mapped
        /// ValueProtocol.
        /// </summary>
        public string ValueProtocolStr { get; private set; }
        /// <summary>
        /// Read by RegisterDeviceAsync, the receive paths and GetDeviceTwinPropertiesAsync; the DPS
        /// methods set it before provisioning because both the provisioning transport and the hub
        /// client are chosen from it.
        /// </summary>
        public TransportType ValueProtocol { get; private set; }
        /// <summary>
        /// Holds the last non-empty dictionary passed to SetDirectMethod, the caller's instance
        /// itself and not a copy; its values, not its keys, are the method names CalledDirectMethod
        /// accepts.
        /// </summary>
        public Dictionary<string, string> ValueMethodDic { get; private set; }
        /// <summary>
        /// The three twin strings are filled by GetDeviceTwinPropertiesAsync; each call updates
        /// only the one selected by its type argument, except a null twin, which clears all three.
        /// </summary>
        public string ValueTwinProperties { get; private set; }
        public string ValueTwinDesired { get; private set; }
        public string ValueTwinReported { get; private set; }
        /// <summary>
        /// Set only by the X.509 file connection and cleared by the connection-string paths.
        /// </summary>
        public string ValueDeviceCertPath { get; private set; }

        /// <summary>
        /// Source of the running receive loop: assigned when a loop starts, cancelled by
        /// ReceiveStop, cleared by that loop's finally or by Dispose.
        /// </summary>
        CancellationTokenSource _cancelSource;
        /// <summary>
        /// Token copied from the source at loop start; the loop itself polls the source, not this
        /// field.
        /// </summary>
        CancellationToken _cancelToken;

        /// <summary>
        /// Receive wait for the MQTT transports (1000 ms), also used as the extra pause after each
        /// Http1 poll.
        /// </summary>
        private TimeSpan m_TimeSpanRecv = TimeSpan.FromMilliseconds(1000);
        /// <summary>
        /// Longer receive wait (10000 ms) used only for Amqp and Amqp_WebSocket_Only.
        /// </summary>
        private TimeSpan m_TimeSpanRecvAmqp = TimeSpan.FromMilliseconds(10000);

        /// <summary>
        /// 60 * 1000 = 60000 ms, applied as OperationTimeoutInMilliseconds to every client this
        /// class creates.
        /// </summary>
        private readonly uint _opretionTimeout = 60 * 1000;

        /// <summary>ライブラリアセンブリバイナリファイル名 </summary>
        private const string ASSEMBLY_NAME_JSON = "Newtonsoft.Json, Version=6.0.0.0, Culture=neutral, PublicKeyToken=30ad4fe6b2a6aeed";
        /// <summary>
        /// Each ASSEMBLY_NAME_* value must equal the requested full display name exactly, version
        /// and token included, for OnAssemblyResolve to map it to its paired ASSEMBLY_DLLNAME_*
        /// file.
        /// </summary>
        private const string ASSEMBLY_DLLNAME_JSON = "Newtonsoft.Json.dll";

        /// <summary>InteropServices.RuntimeInformation</summary>
        private const string ASSEMBLY_NAME_INTEROP = "System.Runtime.InteropServices.RuntimeInformation, Version=4.0.1.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
        private const string ASSEMBLY_DLLNAME_INTEROP = "System.Runtime.InteropServices.RuntimeInformation.dll";
        /// <summary>
        /// Maps to the same file as the older interop name, but OnAssemblyResolve loads it from the
        /// executing assembly's own directory instead of the Dependencies subfolder.
        /// </summary>
        private const string ASSEMBLY_NAME_INTEROP_NEW = "System.Runtime.InteropServices.RuntimeInformation, Version=0.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

        private const string ASSEMBLY_NAME_AMQP = "Microsoft.Azure.Amqp, Version=2.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35";
        private const string ASSEMBLY_DLLNAME_AMQP = "Microsoft.Azure.Amqp.dll";

        private const string ASSEMBLY_NAME_SHR = "Microsoft.Azure.Devices.Shared, Version=1.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35";
        private const string ASSEMBLY_NAME_SHR_NEW = "Microsoft.Azure.Devices.Shared, Version=1.16.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35";
        private const string ASSEMBLY_DLLNAME_SHR = "Microsoft.Azure.Devices.Shared.dll";

        /// <summary>
        /// Appended by plain string concatenation to the executing assembly's directory, so the
        /// leading backslash supplies the path separator.
        /// </summary>
        private const string ASSEMBLY_DLL_FOLDER = @"\Dependencies";

        /// <summary>
        /// Like the newer interop name, this one is loaded from the executing assembly's directory,
        /// not from Dependencies.
        /// </summary>
        private const string ASSEMBLY_NAME_REST = "Microsoft.Rest.ClientRuntime, Version=2.4.10.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35";
        private const string ASSEMBLY_DLLNAME_REST = "Microsoft.Rest.ClientRuntime.dll";

        private const string ASSEMBLY_NAME_DPS = "Microsoft.Azure.Devices.Provisioning.Client, Version=1.4.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35";
        private const string ASSEMBLY_DLLNAME_DPS = "Microsoft.Azure.Devices.Provisioning.Client.dll";

        /// <summary>
        /// Every instance registers OnAssemblyResolve on the current AppDomain, so several live
        /// instances each add a handler until their own Dispose removes it.
        /// </summary>
        public CAzureIoTHubDeviceClientCtrl(CaoManagedProvController MainThreadController)
        {
            m_MainThreadController = MainThreadController;
            m_ErrorState = ErrorState.none;
            ValueX509 = false;
            ValueDeviceID = "";
            ValueConnectStr = "";
            ValuePrimaryKey = "";
            ValueSecondaryKey = "";
            ValueMethodDic = new Dictionary<string, string>();
            ValueTwinProperties = "";
            ValueTwinDesired = "";
            ValueTwinReported = "";
            FlagReceiveing = false;

            // Subscribed before any Connection… call touches SDK types, so dependency loads
            // triggered by those calls can be redirected to the listed files.
            AppDomain.CurrentDomain.AssemblyResolve +=
                new ResolveEventHandler(OnAssemblyResolve);
        }
        private System.Reflection.Assembly OnAssemblyResolve(object source, ResolveEventArgs e)
        {
            try
            {
                // Default folder for matched names; the newer interop and REST branches below
                // replace it with the bare directory.
                string strDllDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + ASSEMBLY_DLL_FOLDER;
                CErrorDefine.WriteLine(string.Format("CAzureIoTHubDeviceRegistCtrl:OnAssemblyResolve: DllDir={0}:DLLName={1}", strDllDir, e.Name), null, CErrorDefine.FlagLL.fllvDebug);
                string strDllName = "";
               if (e.Name == ASSEMBLY_NAME_AMQP)
                {
                    strDllName = ASSEMBLY_DLLNAME_AMQP;
                }
                else if (e.Name == ASSEMBLY_NAME_SHR)
                {
                    strDllName = ASSEMBLY_DLLNAME_SHR;
                }
                 else if (e.Name == ASSEMBLY_NAME_JSON)
                {
                    strDllName = ASSEMBLY_DLLNAME_JSON;
                }
                else if (e.Name == ASSEMBLY_NAME_INTEROP)
                {
                    strDllName = ASSEMBLY_DLLNAME_INTEROP;
                }
                else if (e.Name == ASSEMBLY_NAME_INTEROP_NEW)
                {
                    strDllDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    strDllName = ASSEMBLY_DLLNAME_INTEROP;
                }
                else if (e.Name == ASSEMBLY_NAME_REST)
                {
                    strDllDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    strDllName = ASSEMBLY_DLLNAME_REST;
                }
                else
                {
                    // Returning null means this handler does not supply the requested assembly and
                    // leaves the load unresolved by it.
                    return null;
                }
                //パス名指定でロード
                System.Reflection.Assembly vSystemAssy = System.Reflection.Assembly.LoadFrom(System.IO.Path.Combine(strDllDir, strDllName));


                CErrorDefine.WriteLine("CAzureIoTHubDeviceRegistCtrl:OnAssemblyResolve: DLL Load", null, CErrorDefine.FlagLL.fllvDebug);

                return vSystemAssy;
            }
            catch (Exception vEx)
            {
                CErrorDefine.WriteLine(string.Format("CAzureIoTHubDeviceClientCtrl:OnAssemblyResolve:Error :DLLName={0}", e.Name), null, CErrorDefine.FlagLL.fllvDebug);
                // A load failure, such as a missing file, is logged and rethrown out of the
                // resolve event into the code whose load triggered it.
                throw vEx;
            }
        }
        /// <summary>
        /// 接続文字列でデバイスクライアント登録
        /// ・接続文字列の形式
        ///HostName=[IoT Hub Name].azure-devices.net;DeviceId=[Device Name];SharedAccessKey=[Device Key]
        /// ・プロトコルの形式
        /// Mqtt_Tcp_only	ContentProtocol.Mqtt	ContentTransportProtocol.Tcp
        /// Mqtt_WebSocket_Only	ContentProtocol.Mqtt	ContentTransportProtocol.WebSocket
        /// </summary>
        /// <param name="bstrConnStr">接続文字列</param>
        /// <param name="bstrProtocol">プロトコル</param>
        /// <param name="dicMethodName">ダイレクトメソッドリスト</param>
        public void ConnectionStringDeviceClient(string bstrConnStr, string bstrProtocol, Dictionary<string, string> dicMethodName)
        {
            // The protocol code is validated first, so a bad code throws before any client is
            // created, and the properties are overwritten only after CreateFromConnectionString
            // has succeeded.
            try
            {
                CErrorDefine.WriteLine("CAzureIoTHubDeviceClientCtrl:ConnectionStringDeviceClient", null, CErrorDefine.FlagLL.fllvDebug);

                // An empty or null code maps to Mqtt; anything other than "1" to "5" raises
                // ArgumentException.
                TransportType vContentProtocol = CheckProtocol(bstrProtocol);

                // The SDK parses the connection string here; a malformed string throws before any
                // Value… property changes.
                m_DeviceClient = DeviceClient.CreateFromConnectionString(bstrConnStr, vContentProtocol);


                // Fills ValueHostName and ValueDeviceID from the string and clears the certificate
                // fields, since this connection authenticates with the key inside the string.
                PropertySetSpritConnectString(bstrConnStr, bstrProtocol);

                // The direct-method registrations below already run under the 60 s operation
                // timeout set here.
                m_DeviceClient.OperationTimeoutInMilliseconds = _opretionTimeout;

                //メソッドコールバック登録
                SetDirectMethod(dicMethodName);
            }
            catch (ArgumentException vEx) {
                CErrorDefine.WriteLine("ConnectionStringDeviceClient", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
            catch (Exception vEx)
            {
                CErrorDefine.WriteLine("ConnectionStringDeviceClient", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
        }
        /// <summary>
        /// 証明書でデバイスクライアント登録
        /// ・プロトコルの形式
        /// Mqtt_Tcp_only	ContentProtocol.Mqtt	ContentTransportProtocol.Tcp
        /// Mqtt_WebSocket_Only	ContentProtocol.Mqtt	ContentTransportProtocol.WebSocket
        /// </summary>
        /// <param name="bstrHostName">ホスト名</param>
        /// <param name="bstrDeviceId">デバイスID</param>
        /// <param name="bstrDeviceCertPath">証明書ファイルパス</param>
        /// <param name="bstrDeviceCertPassphrase">証明書パスフレーズ</param>
        /// <param name="bstrProtocol">プロトコル</param>
        /// <param name="dicMethodName">ダイレクトメソッドリスト</param>
        public void ConnectionCertDeviceClient(string bstrHostName, string bstrDeviceId, string bstrDeviceCertPath, string bstrDeviceCertPassphrase, string bstrProtocol, Dictionary<string, string> dicMethodName)
        {
            try
            {
                CErrorDefine.WriteLine("CAzureIoTHubDeviceClientCtrl:ConnectionCertDeviceClient", null, CErrorDefine.FlagLL.fllvDebug);

                TransportType vContentProtocol = CheckProtocol(bstrProtocol);
                X509Certificate2 vCert;

                // A null or empty passphrase selects the password-less constructor, for a
                // certificate file that needs none.
                if (string.IsNullOrEmpty(bstrDeviceCertPassphrase))
                {
                    vCert = new X509Certificate2(bstrDeviceCertPath);
                }
                else
                {
                    vCert = new X509Certificate2(bstrDeviceCertPath, bstrDeviceCertPassphrase);
                }

                DeviceAuthenticationWithX509Certificate vAuth = new DeviceAuthenticationWithX509Certificate(bstrDeviceId, vCert);

                // The device ID comes from the argument, not from the certificate, and the hub
                // from the host name argument.
                m_DeviceClient = DeviceClient.Create(bstrHostName, vAuth, vContentProtocol);

                if (m_DeviceClient == null)
                {
                    throw new Exception("Device Client Error");
                }

                m_DeviceClient.OperationTimeoutInMilliseconds = _opretionTimeout;

                // Records host, device, certificate path and protocol, marks ValueX509 and clears
                // the connection-string fields left by any earlier connection.
                PropertySetConnectString(bstrHostName, bstrDeviceId, bstrDeviceCertPath, bstrProtocol);

                //メソッドコールバック登録
                SetDirectMethod(dicMethodName);
            }
            catch (ArgumentException vEx)
            {
                CErrorDefine.WriteLine("ConnectionCertDeviceClient", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
            catch (Exception vEx)
            {
                CErrorDefine.WriteLine("ConnectionCertDeviceClient", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
        }
        /// <summary>
        /// Connects with a connection string that carries no DeviceId, such as a hub-level one,
        /// plus a separately given device ID, using the SDK overload that combines the two.
        /// </summary>
        public void ConnectionStringServiceToDevice(string bstrConnStr, string bstrProtocol, string bstrDeviceId, Dictionary<string, string> dicMethodName)
        {
            try
            {
                CErrorDefine.WriteLine("CAzureIoTHubDeviceClientCtrl:ConnectionStringServiceToDevice", null, CErrorDefine.FlagLL.fllvDebug);

                TransportType vContentProtocol = CheckProtocol(bstrProtocol);

                m_DeviceClient = DeviceClient.CreateFromConnectionString(bstrConnStr, bstrDeviceId, vContentProtocol);

                m_DeviceClient.OperationTimeoutInMilliseconds = _opretionTimeout;

                // The device ID argument becomes ValueDeviceID only when the string itself has no
                // DeviceId entry.
                PropertySetSpritConnectString(bstrConnStr, bstrProtocol, bstrDeviceId);

                //メソッドコールバック登録
                SetDirectMethod(dicMethodName);
            }
            catch (ArgumentException vEx)
            {
                CErrorDefine.WriteLine("ConnectionStringServiceToDevice", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
            catch (Exception vEx)
            {
                CErrorDefine.WriteLine("ConnectionStringServiceToDevice", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
        }
		/// <summary>
		/// Provisions through DPS with a symmetric key and then connects to the assigned hub.
		/// ValueProtocol is set first because the creation method reads it for both the
		/// provisioning transport and the hub client.
		/// </summary>
		public void ConnectionStringDpsToDevice(string bstrDeviceId, string bstrProtocol, string bstrIdScope, string bstrSas, string bstrEndPoint, Dictionary<string, string> dicMethodName)
        {
            try
            {
                CErrorDefine.WriteLine("CAzureIoTHubDeviceClientCtrl:ConnectionStringDpsToDevice", null, CErrorDefine.FlagLL.fllvDebug);
                ValueProtocol = CheckProtocol(bstrProtocol);

                // Wait blocks until provisioning and connection finish; a failure inside arrives
                // wrapped in AggregateException, so it reaches the general catch even when the
                // inner error is an ArgumentException.
                CreateCentralDeviceClientwithSAS(bstrDeviceId, bstrIdScope, bstrSas, bstrEndPoint).Wait();

                if (m_DeviceClient == null)
                {
                    throw new Exception("DPS error");
                }

                // ValueDeviceID takes the caller's registration ID, while the hub client
                // authenticates with the device ID that DPS returned.
                ValueDeviceID = bstrDeviceId;
                ValueProtocolStr = bstrProtocol;

                //メソッドコールバック登録
                SetDirectMethod(dicMethodName);
            }
            catch (ArgumentException vEx)
            {
                CErrorDefine.WriteLine("ConnectionStringDpsToDevice", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
            catch (Exception vEx)
            {
                CErrorDefine.WriteLine("ConnectionStringDpsToDevice", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
        }
        /// <summary>
        /// Certificate variant of the DPS flow, with the same ordering, blocking and error wrapping
        /// as ConnectionStringDpsToDevice.
        /// </summary>
        public void ConnectionCertDpsToDevice(string bstrDeviceId, string bstrProtocol, string bstrIdScope, string bstrDeviceCertPath, string bstrDevicePassphrase, string bstrEndPoint, Dictionary<string, string> dicMethodName)
        {
            try
            {
                CErrorDefine.WriteLine("CAzureIoTHubDeviceClientCtrl:ConnectionCertDpsToDevice", null, CErrorDefine.FlagLL.fllvDebug);
                ValueProtocol = CheckProtocol(bstrProtocol);

                CreateCentralDeviceClientwithCert(bstrDeviceId, bstrIdScope, bstrDeviceCertPath, bstrDevicePassphrase, bstrEndPoint).Wait();

                if (m_DeviceClient == null)
                {
                    throw new Exception("DPS error");
                }

                ValueDeviceID = bstrDeviceId;
                ValueProtocolStr = bstrProtocol;

                //メソッドコールバック登録
                SetDirectMethod(dicMethodName);
            }
            catch (ArgumentException vEx)
            {
                CErrorDefine.WriteLine("ConnectionCertDpsToDevice", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
            catch (Exception vEx)
            {
                CErrorDefine.WriteLine("ConnectionCertDpsToDevice", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
        }
        /// <summary>
        /// SAS認証でデバイスクライアント登録
        /// </summary>
        /// <param name="strDeviceId">デバイスID</param>
        /// <param name="strIdScope">ID Scope</param>
        /// <param name="strSas">SASキー</param>
        /// <param name="strEndPoint">DPSエンドポイント(グローバルデバイスエンドポイント)</param>
        public async Task CreateCentralDeviceClientwithSAS(string strDeviceId, string strIdScope, string strSas, string strEndPoint)
        {
            try
            {
                // The device ID doubles as the DPS registration ID and strSas as the primary key;
                // no secondary key is supplied.
                using (SecurityProviderSymmetricKey vSecurity = new SecurityProviderSymmetricKey(strDeviceId, strSas, null))
                {
                    // RegisterDeviceAsync chooses its transport from ValueProtocol, which the
                    // caller must already have set.
                    DeviceRegistrationResult vRet = await RegisterDeviceAsync(vSecurity, strIdScope, strEndPoint);
                    // Any status other than Assigned ends the flow with an exception before a hub
                    // client exists, so m_DeviceClient keeps its previous value.
                    if (vRet.Status != ProvisioningRegistrationStatusType.Assigned)
                    {
                        throw new Exception("DPS error");
                    }

                    CErrorDefine.WriteLine(string.Format("Connected Dps with {0}", ValueProtocol.ToString()), null, CErrorDefine.FlagLL.fllvDebug);
                    CErrorDefine.WriteLine(string.Format("CreateCentralDeviceClientwithSAS. SecurityProtocolType:{0}", System.Net.ServicePointManager.SecurityProtocol.ToString()), null, CErrorDefine.FlagLL.fllvDebug);
                    // The primary key is read while the provider is still inside its using block;
                    // the hub credentials pair it with the device ID returned by DPS.
                    IAuthenticationMethod vAuth = new DeviceAuthenticationWithRegistrySymmetricKey(vRet.DeviceId, vSecurity.GetPrimaryKey());

                    // Connects to the hub named by DPS, not to a host given by the caller, and
                    // that name becomes ValueHostName.
                    m_DeviceClient = DeviceClient.Create(vRet.AssignedHub, vAuth, ValueProtocol);
                    m_DeviceClient.OperationTimeoutInMilliseconds = _opretionTimeout;
                    ValueHostName = vRet.AssignedHub;
                    // Registers desired-property notifications; only the two DPS paths do this, so
                    // clients made from connection strings or certificate files get no
                    // DesiredPropChanged calls.
                    await m_DeviceClient.SetDesiredPropertyUpdateCallbackAsync(DesiredPropChanged, null);

                }
            }
            catch (ArgumentException vEx)
            {
                CErrorDefine.WriteLine("CreateCentralDeviceClientwithSAS", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
            catch (Exception vEx)
            {
                CErrorDefine.WriteLine("CreateCentralDeviceClientwithSAS", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
        }
        /// <summary>
        /// 証明書認証でデバイスクライアント登録
        /// </summary>
        /// <param name="strDeviceId">デバイスID</param>
        /// <param name="strIdScope">ID Scope</param>
        /// <param name="strCertPass">証明書ファイルパス</param>
        /// <param name="strCertPassphrase">証明書パスフレーズ</param>
        /// <param name="strEndPoint">DPSエンドポイント(グローバルデバイスエンドポイント)</param>
        public async Task CreateCentralDeviceClientwithCert(string strDeviceId, string strIdScope, string strCertPass, string strCertPassphrase, string strEndPoint)
        {
            try
            {
                // The whole certificate file is read into memory so the certificate is built from
                // bytes; a single Read that returns fewer bytes than the file length throws.
                byte[] vBuf = null;
                using (FileStream vFileStreamSource = new FileStream(strCertPass, FileMode.Open, FileAccess.Read))
                {
                    vBuf = new byte[vFileStreamSource.Length];
                    if (vFileStreamSource.Read(vBuf, 0, vBuf.Length) != vFileStreamSource.Length)
                    {
                        throw new Exception("DPS error");
                    }
                }
                X509Certificate2 cert;
                // Same passphrase rule as the file-based certificate connection: null or empty
                // means none.
                if (string.IsNullOrEmpty(strCertPassphrase))
                {
                    cert = new X509Certificate2(vBuf);
                }
                else
                {
                    cert = new X509Certificate2(vBuf, strCertPassphrase);
                }

                // The same certificate object serves both provisioning and the hub authentication
                // below.
                using (SecurityProviderX509Certificate vSecurity = new SecurityProviderX509Certificate(cert, null))
                {
                    DeviceRegistrationResult vRet = await RegisterDeviceAsync(vSecurity, strIdScope, strEndPoint);
                    if (vRet.Status != ProvisioningRegistrationStatusType.Assigned)
                    {
                        throw new Exception("DPS error");
                    }

                    CErrorDefine.WriteLine(string.Format("Connected Dps with {0}", ValueProtocol.ToString()), null, CErrorDefine.FlagLL.fllvDebug);
                    CErrorDefine.WriteLine(string.Format("CreateCentralDeviceClientwithSAS. SecurityProtocolType:{0}", System.Net.ServicePointManager.SecurityProtocol.ToString()), null, CErrorDefine.FlagLL.fllvDebug);
                    // Authenticates to the assigned hub with the certificate and the device ID
                    // returned by DPS.
                    IAuthenticationMethod vAuth = new DeviceAuthenticationWithX509Certificate(vRet.DeviceId, cert);

                    m_DeviceClient = DeviceClient.Create(vRet.AssignedHub, vAuth, ValueProtocol);
                    m_DeviceClient.OperationTimeoutInMilliseconds = _opretionTimeout;
                    ValueHostName = vRet.AssignedHub;
                    await m_DeviceClient.SetDesiredPropertyUpdateCallbackAsync(DesiredPropChanged, null);
                }
            }
            catch (ArgumentException vEx)
            {
                CErrorDefine.WriteLine("CreateCentralDeviceClientwithCert", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
            catch (Exception vEx)
            {
                CErrorDefine.WriteLine("CreateCentralDeviceClientwithCert", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
        }

        /// <summary>
        /// Creates a DPS client for the given endpoint and ID scope and runs one registration,
        /// returning the result without checking its status. The transport follows ValueProtocol:
        /// Amqp maps to AMQP over TCP only, Amqp_WebSocket_Only to AMQP over WebSocket, Http1 to
        /// HTTP, Mqtt_WebSocket_Only to MQTT over WebSocket, and every other value, including the
        /// plain Mqtt that code "1" yields, to MQTT over TCP only.
        /// </summary>
        public async Task<DeviceRegistrationResult> RegisterDeviceAsync(SecurityProvider security, string strIdScope, string strEndPoint)
        {
            ProvisioningTransportHandler transport = null;
            try
            {
                CErrorDefine.WriteLine(string.Format("RegisterDeviceAsync. SecurityProtocolType:{0}", System.Net.ServicePointManager.SecurityProtocol.ToString()), null, CErrorDefine.FlagLL.fllvDebug);
                switch (ValueProtocol)
                {
                    case TransportType.Amqp_Tcp_Only:
                    case TransportType.Amqp:
                        transport = new ProvisioningTransportHandlerAmqp(TransportFallbackType.TcpOnly);
                        break;
                    case TransportType.Amqp_WebSocket_Only:
                        transport = new ProvisioningTransportHandlerAmqp(TransportFallbackType.WebSocketOnly);
                        break;
                    case TransportType.Http1:
                        transport = new ProvisioningTransportHandlerHttp();
                        break;
                    case TransportType.Mqtt_WebSocket_Only:
                        transport = new ProvisioningTransportHandlerMqtt(TransportFallbackType.WebSocketOnly);
                        break;
                    default:
                        transport = new ProvisioningTransportHandlerMqtt(TransportFallbackType.TcpOnly);
                        break;

                }
                ProvisioningDeviceClient vProvClient = ProvisioningDeviceClient.Create(strEndPoint, strIdScope, security, transport);
                // Awaits one complete registration attempt; a transport or service failure
                // propagates as an exception rather than a status.
                DeviceRegistrationResult vRegistrationResult = await vProvClient.RegisterAsync();
                return vRegistrationResult;
            }
            catch (ArgumentException vEx)
            {
                CErrorDefine.WriteLine("RegisterDeviceAsync", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
            catch (Exception vEx)
            {
                CErrorDefine.WriteLine("RegisterDeviceAsync", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
        }



        /// <summary>
        /// メソッドコールバック登録
        /// </summary>
        private void SetDirectMethod(Dictionary<string, string> dicMethodName)
        {
            try
            {
                // An empty dictionary returns here and leaves any earlier ValueMethodDic and
                // registered handlers in place.
                if (dicMethodName.Count == 0)
                {
                    return;
                }
                foreach (KeyValuePair<string, string> vPair in dicMethodName)
                {
                    // Values are the hub-side method names and keys are ignored; each registration
                    // blocks in turn, and Wait surfaces a failure as AggregateException for the
                    // general catch.
                    m_DeviceClient.SetMethodHandlerAsync(vPair.Value, CalledDirectMethod, null).Wait();
                }
                // Stored only after every registration has succeeded, so a failure part-way keeps
                // the previous dictionary for lookups even though some new names may already be
                // registered.
                ValueMethodDic = dicMethodName;
            }
            catch (ArgumentException vEx)
            {
                CErrorDefine.WriteLine("SetDirectMethod", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
            catch (Exception vEx)
            {
                CErrorDefine.WriteLine("SetDirectMethod", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
        }
        /// <summary>
        /// ダイレクトメソッド呼び出しコールバック通知
        /// </summary>
        /// <param name="methodRequest">リクエストデータ（メソッド名、ペイロード）</param>
        /// <param name="userContext">コンテキスト</param>
        private Task<MethodResponse> CalledDirectMethod(MethodRequest methodRequest, object userContext)
        {
            // Answers 200 with {"Result":"Success"} only when the method name is one of
            // ValueMethodDic's values and forwarding to the controller did not throw; otherwise it
            // answers 500 with {"Result":"Failure"}. Example: with {"k":"reboot"} stored, a call
            // to "reboot" is forwarded and answered 200, while a call to "k" gets 500.
            string strData = string.Empty;
            bool flagResult = false;
            bool flagFind = false;

            try
            {
                //事前にメソッド名が含まれているかチェック
                if (ValueMethodDic.ContainsValue(methodRequest.Name))
                {
                    flagFind = true;
                }

                if (flagFind)
                {
                    // The payload bytes are decoded as UTF-8 and passed on as text together with
                    // the method name.
                    strData = System.Text.Encoding.UTF8.GetString(methodRequest.Data);
                    m_MainThreadController.ReceiveDeviceClient(strData, DateTime.Now, MethodType.MethodDirect, methodRequest.Name);
                    flagResult = true;
                }
            }
            catch (Exception vEx)
            {
                CErrorDefine.WriteLine("CallDirectMethodError", vEx, CErrorDefine.FlagLL.fllvDebug);
            }
            // The response is built synchronously and wrapped with Task.FromResult, since nothing
            // here awaits.
            string strAnswer = string.Empty;
            int nRet = flagResult ? 200 : 500;
            strAnswer = flagResult ? "{\"Result\":\"Success\"}" : "{\"Result\":\"Failure\"}";
            MethodResponse response = new MethodResponse(System.Text.Encoding.UTF8.GetBytes(strAnswer), nRet);
            return Task.FromResult(response);
        }
        /// <summary>
        /// デバイスのデザイアプロパティ更新時の動作
        /// </summary>
        async Task DesiredPropChanged(TwinCollection desiredProperties, object userContext)
        {
            //デザイアードプロパティ更新の非同期通知
            try
            {
                // The twin collection is serialized and handed to the controller on a thread-pool
                // task; exceptions from either step are logged here and are not passed back to the
                // SDK.
                await Task.Run(() =>
                {
                    string str = JsonConvert.SerializeObject(desiredProperties);
                    // No method name is passed for desired-property updates.
                    m_MainThreadController.ReceiveDeviceClient(str, DateTime.Now, MethodType.DesiredPropUpdate, null);
                });
            }
            catch (Exception vEx)
            {
                CErrorDefine.WriteLine("DesiredPropChanged", vEx, CErrorDefine.FlagLL.fllvDebug);
            }
        }
        /// <summary>
        /// デバイスからのメッセージ送信(同期)
        /// </summary>
        /// <param name="value">送信データ</param>
        public async Task PutMessageSync(object value)
        {
            // Declared outside the try so the finally can dispose whichever message was built,
            // even when sending throws.
            Message message = null;
            try
            {
                // The payload type picks the body: byte[] is sent as is, a single byte as a
                // one-byte body, a string as UTF-8 JSON, a string array as UTF-8 lines; null and
                // any other type are rejected.
                if (value is byte[] vVal)
                {
                    message = new Message(vVal);
                    await m_DeviceClient.SendEventAsync(message);
                }
                else if (value is byte vByteVal)
                {
                    message = new Message( new byte[] { vByteVal });
                    await m_DeviceClient.SendEventAsync(message);
                }
                else if (value is string)
                {

                    var vStrVal = value as string;
                    message = new Message(System.Text.Encoding.UTF8.GetBytes(vStrVal));
                    // Content type and encoding are set only for text payloads; byte bodies carry
                    // neither.
                    message.ContentEncoding = "utf-8";
                    message.ContentType = "application/json";
                    await m_DeviceClient.SendEventAsync(message);
                }
                else if (value is string[])
                {

                    var vStrVal = value as string[];
                    string strVal = "";
                    // Lines are joined with CRLF, but a separator is added only once the
                    // accumulated text is non-empty, so leading empty entries vanish: ["", "a",
                    // "", "b"] gives "a\r\n\r\nb".
                    foreach (string strWork in vStrVal)
                    {
                        if (strVal != "")
                        {
                            strVal += "\r\n";
                        }
                        strVal += strWork;
                    }
                    message = new Message(System.Text.Encoding.UTF8.GetBytes(strVal));
                    message.ContentEncoding = "utf-8";
                    message.ContentType = "application/json";
                    await m_DeviceClient.SendEventAsync(message);

                }
                else
                {
                    // Caught by the first catch below and replaced there with the fixed-message
                    // exception.
                    throw new ArgumentException();
                }
                CErrorDefine.WriteLine(string.Format("PutMessageSync. SecurityProtocolType:{0}", System.Net.ServicePointManager.SecurityProtocol.ToString()), null, CErrorDefine.FlagLL.fllvDebug);
            }
            catch (ArgumentException vEx)
            {
                CErrorDefine.WriteLine("PutMessageSync", vEx, CErrorDefine.FlagLL.fllvDebug);
                // Every ArgumentException, whether from the type check or from the SDK, leaves as
                // a new ArgumentException with a fixed message; the original is only logged.
                throw new ArgumentException("Represents one or more errors that occur during application execution.");
            }
            catch (Exception vEx)
            {
                CErrorDefine.WriteLine("PutMessageSync", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
            finally
            {
                if (message != null)
                {
                    message.Dispose();
                }
            }
        }
        /// <summary>
        /// Blob転送(同期)
        /// </summary>
        /// <param name="bstrFilePath">転送ファイルパス</param>
        /// <param name="bstrBlobName">Blobファイル名</param>
        public async Task PutBlobStorageSync(string bstrFilePath, string bstrBlobName)
        {
             try
            {
                // Picks the blob name: no blob name keeps the file's own name, one ending in "\"
                // or "/" is used as a prefix, and anything else replaces the name. Example for
                // C:\data\log.txt: "" gives "log.txt", "dir/" gives "dir/log.txt", "x.bin" gives
                // "x.bin".
                string strTargetFileName = Path.GetFileName(bstrFilePath);
                if (!string.IsNullOrEmpty(bstrBlobName))
                {
                    if (bstrBlobName.EndsWith("\\") || bstrBlobName.EndsWith("/"))
                    {
                        strTargetFileName = bstrBlobName + strTargetFileName;
                    }
                    else
                    {
                        strTargetFileName = bstrBlobName;
                    }
                }
                // A missing or locked file throws here, before any hub call; the using block
                // releases the stream afterwards.
                using (FileStream FileStreamSource = new FileStream(bstrFilePath, FileMode.Open))
                {
                    await m_DeviceClient.UploadToBlobAsync(strTargetFileName, FileStreamSource);
                    FileStreamSource.Close();
                }
                CErrorDefine.WriteLine(string.Format("PutBlobStorageSync. SecurityProtocolType:{0}", System.Net.ServicePointManager.SecurityProtocol.ToString()), null, CErrorDefine.FlagLL.fllvDebug);
            }
            catch (Exception vEx)
            {
                CErrorDefine.WriteLine( "PutBlobStorageSync", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
        }

        /// <summary>
        /// Reportedプロパティ値更新
        /// </summary>
        /// <param name="value">Reportedプロパティ(JSON文字列)</param>
        public async Task UpdateReportedPropertiesAsync(object value)
        {
            try
            {
                // Only a string is accepted; it is parsed as JSON into a TwinCollection and sent
                // as the reported-property patch.
                if (value is string vVal)
                {
                    TwinCollection reportedProperties = new TwinCollection(vVal);
                    await m_DeviceClient.UpdateReportedPropertiesAsync(reportedProperties);
                    return;
                    
                }

                // Non-string input, null included, ends here and is rethrown by the catch below as
                // an ArgumentException with a fixed message.
                throw new ArgumentException();
            }
            catch (ArgumentException vEx)
            {
                CErrorDefine.WriteLine("UpdateReportedPropertiesAsync", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw new ArgumentException("Represents one or more errors that occur during application execution.");
            }
            catch (Exception vEx)
            {
                CErrorDefine.WriteLine("UpdateReportedPropertiesAsync", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
        }
        public async Task GetDeviceTwinPropertiesAsync(string strType)
        {
            try
            {
                // Twin reads are refused for Http1 with a plain Exception, which passes through
                // the general catch unchanged.
                if (ValueProtocol == TransportType.Http1)
                {
                    throw new Exception("Device twins are not supported with Http protocol.");
                }
                    
                // The full twin is fetched before strType is checked, so an unknown type still
                // costs one round trip before it fails.
                Twin twin = await m_DeviceClient.GetTwinAsync();

                // A null twin clears all three cached strings.
                if (twin == null)
                {
                    ValueTwinProperties = "";
                    ValueTwinDesired = "";
                    ValueTwinReported = "";
                    return;
                }

                // Only the selected string is updated and the other two keep earlier values:
                // "PROPERTIES" stores the whole twin, "DESIRED" and "REPORTED" only that section,
                // all as compact JSON.
                if (strType == "PROPERTIES")
                {
                    ValueTwinProperties = twin.ToJson(Formatting.None);
                }
                else  if (strType == "DESIRED")
                {
                    ValueTwinDesired = twin.Properties.Desired.ToJson(Formatting.None);
                }
                else if (strType == "REPORTED")
                {
                    ValueTwinReported = twin.Properties.Reported.ToJson(Formatting.None);
                }
                else
                {
                    throw new ArgumentException();
                }
                CErrorDefine.WriteLine(string.Format("GetDeviceTwinPropertiesAsync. SecurityProtocolType:{0}", System.Net.ServicePointManager.SecurityProtocol.ToString()), null, CErrorDefine.FlagLL.fllvDebug);
            }
            catch (ArgumentException vEx)
            {
                CErrorDefine.WriteLine("GetDeviceTwinPropertiesAsync", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw new ArgumentException("Represents one or more errors that occur during application execution.");
            }
            catch (Exception vEx)
            {
                CErrorDefine.WriteLine("GetDeviceTwinPropertiesAsync", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }

        }
        /// <summary>
        /// C2Dメッセージ送信用非同期ループ開始
        /// </summary>
        public void ReceiveStart()
        {
            // Returns once the loop reaches its first await, and the loop continues on
            // continuations; without a connected client the loop fails at once and reports through
            // the controller instead of throwing to the caller.
            CErrorDefine.WriteLine("CAzureIoTHubDeviceClientCtrl:ReceiveStart", null, CErrorDefine.FlagLL.fllvDebug);
            AsyncReceiveLoop();


        }
        /// <summary>
        /// C2Dメッセージ送信用非同期ループ停止
        /// </summary>
        public void ReceiveStop()
        {
            if (_cancelSource != null)
            {
                CErrorDefine.WriteLine("CAzureIoTHubDeviceClientCtrl:ReceiveStop", null, CErrorDefine.FlagLL.fllvDebug);
                // Only requests cancellation: the loop sees it at the top of its next iteration,
                // after the pending receive and its pauses, and its finally then clears the field.
                _cancelSource.Cancel();
            }
        }
        /// <summary>
        /// C2Dメッセージ送信用非同期ループ処理本体
        /// </summary>
        private async void AsyncReceiveLoop()
        {
            string strMessageData;
            // A new source is made on every start; calling ReceiveStart twice leaves two loops
            // running with only the latest source stored in the field. Each loop checks and
            // disposes its own source.
            CancellationTokenSource vCancelSource = new CancellationTokenSource();
            try
            {
                CErrorDefine.WriteLine("CAzureIoTHubDeviceClientCtrl:AsyncReceiveLoop Start", null, CErrorDefine.FlagLL.fllvDebug);
                // Published to the fields so ReceiveStop and Dispose can reach the running loop.
                _cancelSource = vCancelSource;
                _cancelToken = vCancelSource.Token;

                Message receivedMessage = null;
                FlagReceiveing = true;
                while (FlagReceiveing)
                {
                    // This is the loop's only cancellation check; ReceiveAsync gets no token, so a
                    // pending receive runs until its wait ends.
                    if (vCancelSource.IsCancellationRequested)
                    {
                        CErrorDefine.WriteLine("CAzureIoTHubDeviceClientCtrl:AsyncReceiveLoop END", null, CErrorDefine.FlagLL.fllvDebug);

                        return;
                    }
                    // プロトコルによる受信タイムアウト値の変更
                    if (ValueProtocol == TransportType.Http1)
                    {
                        // Http1 receives without a wait argument; the pause further down spaces
                        // its polls.
                        receivedMessage = await m_DeviceClient.ReceiveAsync();
                    }
                    else if (ValueProtocol == TransportType.Amqp ||
                            ValueProtocol == TransportType.Amqp_WebSocket_Only)
                    {
                        // AMQP transports wait up to 10 s per receive; Mqtt and
                        // Mqtt_WebSocket_Only fall to the else branch with 1 s.
                        receivedMessage = await m_DeviceClient.ReceiveAsync(m_TimeSpanRecvAmqp);
                    }
                    else
                    {
                        receivedMessage = await m_DeviceClient.ReceiveAsync(m_TimeSpanRecv);
                    }
                    // A null result means no message arrived within the wait, and the loop goes
                    // round again.
                    if (receivedMessage != null)
                    {
                        // The body is decoded as UTF-8 whatever its content type.
                        strMessageData = System.Text.Encoding.UTF8.GetString(receivedMessage.GetBytes());
                        DateTime utcDt = receivedMessage.EnqueuedTimeUtc;
                        TimeZoneInfo tz = System.TimeZoneInfo.Local;

                        // EnqueuedTimeUtc is converted to the machine's local zone before being
                        // passed on with the body.
                        DateTime convertedDt = System.TimeZoneInfo.ConvertTimeFromUtc(utcDt, tz);

                        // The message is completed with the hub before the controller is called,
                        // so it is settled even if forwarding then throws.
                        await m_DeviceClient.CompleteAsync(receivedMessage);
                        // An exception from the controller ends the loop through the catches
                        // below.
                        m_MainThreadController.ReceiveDeviceClient(strMessageData, convertedDt, MethodType.ReceiveC2D, null);

                    }
                    //HttpだとWait・・・する
                    if (ValueProtocol == TransportType.Http1)
                    {
                        // Http1 pauses m_TimeSpanRecv (1000 ms) plus the 100 ms below, about 1.1 s
                        // per poll; these Sleep calls block the thread running the loop.
                        System.Threading.Thread.Sleep((int)m_TimeSpanRecv.TotalMilliseconds);
                    }
                    System.Threading.Thread.Sleep(100);
                    //GC
                    System.GC.Collect();
                }
            }
            catch (System.ObjectDisposedException vEx)
            {
                // Each catch ends the loop and reports the reason to the controller as a
                // ReceiveC2D text starting "Reception process is aborted:", stamped with local
                // time.
                CErrorDefine.WriteLine("ReceiveLoop", vEx, CErrorDefine.FlagLL.fllvDebug);
                m_ErrorState = ErrorState.ObjectDisposedException;
                strMessageData = "Reception process is aborted:" + vEx.Message;
                m_MainThreadController.ReceiveDeviceClient(strMessageData, DateTime.Now, MethodType.ReceiveC2D, null);
            }
            catch (ArgumentException vEx)
            {
                CErrorDefine.WriteLine("ReceiveLoop", vEx, CErrorDefine.FlagLL.fllvDebug);
                m_ErrorState = ErrorState.ArgumentException;
                strMessageData = "Reception process is aborted:" + vEx.Message;
                m_MainThreadController.ReceiveDeviceClient(strMessageData, DateTime.Now, MethodType.ReceiveC2D, null);

            }
            catch (Exception vEx)
            {
                CErrorDefine.WriteLine("ReceiveLoop", vEx, CErrorDefine.FlagLL.fllvDebug);
                strMessageData = "Reception process is aborted:" + vEx.Message;
                m_MainThreadController.ReceiveDeviceClient(strMessageData, DateTime.Now, MethodType.ReceiveC2D, null);
            }
            finally
            {
                // Runs on every exit, including cancellation, so after the loop ends ReceiveStop
                // finds no source and does nothing. The field is cleared only while it still holds
                // this loop's source, not after Dispose or a later start replaced it.
                vCancelSource.Dispose();
                Interlocked.CompareExchange(ref _cancelSource, null, vCancelSource);
                // Cleared last, so FlagReceiveing turns false only after the source has been
                // released.
                FlagReceiveing = false;
            }
        }

       
        /// <summary>
        /// C2Dメッセージ送信用同期処理
        /// </summary>
        public async Task CheckDeviceConnectSync()
        {
            // Performs one receive with the same per-protocol waits as the loop but without its
            // pauses or cancellation; a message found is completed and forwarded as in the loop,
            // and no message simply returns.
            try
            {
                CErrorDefine.WriteLine("CheckDeviceConnectSync", null, CErrorDefine.FlagLL.fllvDebug);
                Message receivedMessage = null;
                if (ValueProtocol == TransportType.Http1)
                {
                    receivedMessage = await m_DeviceClient.ReceiveAsync();
                }
                else if (ValueProtocol == TransportType.Amqp ||
                         ValueProtocol == TransportType.Amqp_WebSocket_Only)
                {
                    receivedMessage = await m_DeviceClient.ReceiveAsync(m_TimeSpanRecvAmqp);
                }
                else
                {
                    receivedMessage = await m_DeviceClient.ReceiveAsync(m_TimeSpanRecv);
                }
                if (receivedMessage != null)
                {
                    String strMessageData = System.Text.Encoding.UTF8.GetString(receivedMessage.GetBytes());
                    DateTime utcDt = receivedMessage.EnqueuedTimeUtc;
                    DateTime convertedDt = System.TimeZoneInfo.ConvertTimeFromUtc(utcDt, System.TimeZoneInfo.Local);
                    await m_DeviceClient.CompleteAsync(receivedMessage);
                    m_MainThreadController.ReceiveDeviceClient(strMessageData, convertedDt, MethodType.ReceiveC2D, null);
                    return;
                }
                return; 
            }
            catch (System.ObjectDisposedException vEx)
            {
                CErrorDefine.WriteLine("CheckDeviceConnectSync", vEx, CErrorDefine.FlagLL.fllvDebug);
                // ObjectDisposedException, for example after Dispose, becomes an ArgumentException
                // with the fixed message, so callers see one exception type for both cases.
                throw new ArgumentException("Represents one or more errors that occur during application execution.");
            }
            catch (ArgumentException vEx)
            {
                CErrorDefine.WriteLine("CheckDeviceConnectSync", vEx, CErrorDefine.FlagLL.fllvDebug);
                m_ErrorState = ErrorState.ArgumentException;

                throw new ArgumentException("Represents one or more errors that occur during application execution.");
            }
            catch (Exception vEx)
            {
                CErrorDefine.WriteLine("CheckDeviceConnectSync", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
        }
        /// <summary>
        /// 接続文字列からプロパティ取得
        /// </summary>
        /// <param name="bstrConnStr">接続文字列</param>
        /// <param name="bstrProtocol">プロトコル</param>
        /// <param name="bstrDeviceId">デバイスID</param>
        private void PropertySetSpritConnectString(string bstrConnStr, string bstrProtocol, string bstrDeviceId = "")
        {
            
            // Resets every connection field before parsing so nothing from an earlier connection
            // remains; the certificate fields stay empty for string connections.
            ValueConnectStr = bstrConnStr;
            ValueProtocolStr = bstrProtocol;
            ValueProtocol = CheckProtocol(bstrProtocol);

            ValueHostName = "";
            ValuePrimaryKey = "";
            ValueSecondaryKey = "";
            ValueDeviceID = "";
            ValueDeviceCertPath = "";
            ValueX509 = false;

            // Splits on ';' and treats the text before the first '=' as the key; only DeviceId and
            // HostName are kept. Example:
            // "HostName=h.azure-devices.net;DeviceId=dev1;SharedAccessKey=…" yields ValueHostName
            // "h.azure-devices.net" and ValueDeviceID "dev1".
            String[] strConnStrList = bstrConnStr.Split(';');
            string strType = string.Empty;
            for (int inI = 0; inI < strConnStrList.Length; inI++)
            {
                int nIndex = strConnStrList[inI].IndexOf('=');

                // nIndex > 0 skips entries without '=' and entries starting with '=', such as the
                // empty entry after a trailing ';'.
                if (nIndex > 0)
                {
                    strType = strConnStrList[inI].Substring(0, nIndex);
                    if (strType == "DeviceId")
                    {
                        // The value is everything after the first '=', so any later '=' characters
                        // stay in it.
                        ValueDeviceID = strConnStrList[inI].Substring(nIndex + 1);
                    }
                    else if (strType == "HostName")
                    {
                        ValueHostName = strConnStrList[inI].Substring(nIndex + 1);
                    }
                }
            }
            // The fallback device ID applies only when the string has no usable DeviceId entry;
            // with the default argument it stays empty.
            if(ValueDeviceID == "")
            {
                ValueDeviceID = bstrDeviceId;

            }
         }
        /// <summary>
        /// 証明書接続の情報からプロパティ設定
        /// </summary>
        /// <param name="bstrHostName">ホスト名</param>
        /// <param name="bstrDeviceId">デバイスID</param>
        /// <param name="bstrDeviceCertPath">証明書ファイルパス</param>
        /// <param name="bstrProtocol">プロトコル</param>
        private void PropertySetConnectString(string bstrHostName, string bstrDeviceId, string bstrDeviceCertPath, string bstrProtocol )
        {
            // Stores the certificate connection details and clears the string-based fields, so the
            // properties describe only the current connection.
            ValueHostName = bstrHostName;
            ValueDeviceID = bstrDeviceId;
            ValueDeviceCertPath = bstrDeviceCertPath;
            ValueProtocolStr = bstrProtocol;
            ValueProtocol = CheckProtocol(bstrProtocol);
            ValueX509 = true;
            ValueConnectStr = string.Empty;
            ValuePrimaryKey = string.Empty;
            ValueSecondaryKey = string.Empty;
        }
        /// <summary>
        /// プロトコルチェック
        /// </summary>
        /// <param name="bstrProtocol">プロトコル</param>
        /// <returns>トランスポート種別</returns>
        private TransportType CheckProtocol(string bstrProtocol)
        {
            // Maps the protocol code: "1" or null/empty to Mqtt, "2" to Http1, "3" to Amqp, "4" to
            // Mqtt_WebSocket_Only, "5" to Amqp_WebSocket_Only. Codes are compared as exact
            // strings, so " 1" or "01" is rejected.
            TransportType vContentProtocol = TransportType.Mqtt;
            if (bstrProtocol == "1" || string.IsNullOrEmpty(bstrProtocol))
            {
                vContentProtocol = TransportType.Mqtt;
            }
            else if (bstrProtocol == "2" )
            {
                vContentProtocol = TransportType.Http1;
            }
            else if (bstrProtocol == "3")
            {
                vContentProtocol = TransportType.Amqp;
            }
            else if (bstrProtocol == "4")
            {
                vContentProtocol = TransportType.Mqtt_WebSocket_Only;
            }
            else if (bstrProtocol == "5")
            {
                vContentProtocol = TransportType.Amqp_WebSocket_Only;
            }
            else
            {
                CErrorDefine.WriteLine("CheckProtocol Not Protocol", null, CErrorDefine.FlagLL.fllvDebug);
                // Every Connection… method calls this first, so an unknown code throws before any
                // client is created.
                throw new ArgumentException("The connection string is missing the protocol.");
            }
            return vContentProtocol;
        }
        /// <summary>
        /// クローズ
        /// </summary>
        public void CloseAsync()
        {
            // Blocks until the SDK close finishes despite its name; a null client is skipped, and
            // the client stays assigned until Dispose releases it.
            try
            {
                CErrorDefine.WriteLine("CAzureIoTHubDeviceClientCtrl:CloseAsync start", null, CErrorDefine.FlagLL.fllvDebug);
                if (m_DeviceClient != null)
                {
                    // Wait rethrows failures as AggregateException, which the catch logs and
                    // rethrows.
                    m_DeviceClient.CloseAsync().Wait();
                }

                CErrorDefine.WriteLine("CAzureIoTHubDeviceClientCtrl:CloseAsync end", null, CErrorDefine.FlagLL.fllvDebug);

            }
            catch (Exception vEx)
            {
                CErrorDefine.WriteLine("CloseAsync", vEx, CErrorDefine.FlagLL.fllvDebug);
                throw vEx;
            }
        }
        /// <summary>
        /// 破棄
        /// </summary>
        public void Dispose()
        {
            // Disposes the loop's source without cancelling it first and does not wait for a
            // running receive loop.
            _cancelToken = CancellationToken.None;


            if (_cancelSource != null)
            {
                _cancelSource.Dispose();
                _cancelSource = null;               
            }
            if (m_DeviceClient != null)
            {
                m_DeviceClient.Dispose();
                m_DeviceClient = null;
            }
            // A new delegate for the same instance method and target compares equal to the
            // subscribed one, so this removes the constructor's subscription.
            AppDomain.CurrentDomain.AssemblyResolve -=
                new ResolveEventHandler(OnAssemblyResolve);
 
        }
        /// <summary>
        /// Kinds of failure recorded in m_ErrorState by the receive paths.
        /// </summary>
        private enum ErrorState
        {
            none = 0,
            ObjectDisposedException, ArgumentException, Exception
        }
    }
}
