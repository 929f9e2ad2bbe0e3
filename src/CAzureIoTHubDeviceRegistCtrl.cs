/*
 * Manages device identities in an Azure IoT Hub registry through a RegistryManager built from a
 * service connection string. ConnectionStringService must run first: it creates the manager and
 * records the hub's host name, and the other operations depend on both. Adding or updating a
 * device stores the hub's answer in the Value properties, including a device connection string
 * built from that host name, while listing stores the device IDs in DevicesList. Each public
 * operation reports its name through OnWriteLine and, on failure, reports the exception and throws
 * it again. CloseAsync closes the registry connection and Dispose releases the manager.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.Azure.Devices;

namespace AzureIoTService
{
    /// <summary>
    /// Azure IoT デバイス登録コントローラー(サービス接続文字列によるデバイスレジストリ操作)
    /// </summary>
    public class CAzureIoTHubDeviceRegistCtrl : IDisposable
    {
        /// <summary>
        /// ログ出力デリゲート
        /// </summary>
        public delegate void LogWriteLineHandler(string strLogMessage, Exception ex);
        /// <summary>
        /// ログ出力イベント
        /// </summary>
        public event LogWriteLineHandler OnWriteLine;

        /// <summary>
        /// Null until ConnectionStringService succeeds, and null again after Dispose.
        /// </summary>
        private RegistryManager m_RegistryManager;
        /// <summary>
        /// Stays empty when the connection string has no HostName part, which then leaves the host
        /// empty in ValueConnectStr.
        /// </summary>
        private string m_HostName = "";

        /// <summary>GetDeviceList の結果(デバイスID)</summary>
        public string[] DevicesList { get; private set; }

        /// <summary>
        /// These four describe the device last added or updated; a failed add or update leaves the
        /// previous values in place.
        /// </summary>
        public string ValueDeviceID { get; private set; }
        public string ValuePrimaryKey { get; private set; }
        public string ValueSecondaryKey { get; private set; }
        public string ValueConnectStr { get; private set; }

        /// <summary>GetDeviceList で取得する最大数</summary>
        private const int DEVICE_LIST_MAX = 1000;

        public CAzureIoTHubDeviceRegistCtrl()
        {
            DevicesList = new string[0];
            ValueDeviceID = "";
            ValuePrimaryKey = "";
            ValueSecondaryKey = "";
            ValueConnectStr = "";
        }

        private void WriteLine(string strLogMessage, Exception ex = null)
        {
            OnWriteLine?.Invoke(strLogMessage, ex);
        }

        /// <summary>
        /// サービス接続文字列でレジストリクライアント作成
        /// ・接続文字列の形式
        /// HostName=[IoT Hub Name].azure-devices.net;SharedAccessKeyName=[Policy Name];SharedAccessKey=[Policy Key]
        /// </summary>
        /// <param name="bstrConnStr">接続文字列</param>
        public void ConnectionStringService(string bstrConnStr)
        {
            try
            {
                WriteLine("CAzureIoTHubDeviceRegistCtrl:ConnectionStringService");
                // The registry client is created before the host name is read, so a string the SDK
                // rejects throws here and leaves both fields unchanged.
                m_RegistryManager = RegistryManager.CreateFromConnectionString(bstrConnStr);

                // Takes the value after the first '=' of a part whose key is exactly HostName
                // (case-sensitive):
                // HostName=hub.azure-devices.net;SharedAccessKeyName=p;SharedAccessKey=k gives
                // hub.azure-devices.net, and a later HostName part overwrites an earlier one.
                foreach (string strParam in bstrConnStr.Split(';'))
                {
                    int nIndex = strParam.IndexOf('=');
                    if (nIndex > 0 && strParam.Substring(0, nIndex) == "HostName")
                    {
                        m_HostName = strParam.Substring(nIndex + 1);
                    }
                }
            }
            catch (Exception vEx)
            {
                WriteLine("ConnectionStringService", vEx);
                throw vEx;
            }
        }

        /// <summary>
        /// レジストリ接続確認
        /// </summary>
        public async Task CheckDeviceRegistSync()
        {
            try
            {
                WriteLine("CAzureIoTHubDeviceRegistCtrl:CheckDeviceRegistSync");
                await m_RegistryManager.OpenAsync();
            }
            catch (Exception vEx)
            {
                WriteLine("CheckDeviceRegistSync", vEx);
                throw vEx;
            }
        }

        /// <summary>
        /// デバイス登録
        /// </summary>
        /// <param name="lstDeviceData">[デバイスID, プライマリキー, セカンダリキー](キーは省略可)</param>
        public async Task AddDeviceIdSync(List<string> lstDeviceData)
        {
            try
            {
                WriteLine("CAzureIoTHubDeviceRegistCtrl:AddDeviceIdSync");
                Device vDevice = new Device(CheckDeviceId(lstDeviceData));
                SetDeviceKeys(vDevice, lstDeviceData);
                // The hub's answer replaces the local object, so keys the hub made for omitted
                // ones are what SetDeviceValue stores.
                vDevice = await m_RegistryManager.AddDeviceAsync(vDevice);
                SetDeviceValue(vDevice);
            }
            catch (Exception vEx)
            {
                WriteLine("AddDeviceIdSync", vEx);
                throw vEx;
            }
        }

        /// <summary>
        /// デバイス更新(キーの設定)
        /// </summary>
        /// <param name="lstDeviceData">[デバイスID, プライマリキー, セカンダリキー](キーは省略可)</param>
        public async Task UpDateDeviceSync(List<string> lstDeviceData)
        {
            try
            {
                WriteLine("CAzureIoTHubDeviceRegistCtrl:UpDateDeviceSync");
                string strDeviceId = CheckDeviceId(lstDeviceData);
                Device vDevice = await m_RegistryManager.GetDeviceAsync(strDeviceId);
                // A null answer from the registry is treated as an unregistered device and
                // reported as an ArgumentException.
                if (vDevice == null)
                {
                    throw new ArgumentException("The device is not registered.");
                }
                // Keys absent from the list are set to null on the fetched device, so an update
                // given only the ID sends no keys.
                SetDeviceKeys(vDevice, lstDeviceData);
                vDevice = await m_RegistryManager.UpdateDeviceAsync(vDevice);
                SetDeviceValue(vDevice);
            }
            catch (Exception vEx)
            {
                WriteLine("UpDateDeviceSync", vEx);
                throw vEx;
            }
        }

        /// <summary>
        /// デバイス削除
        /// </summary>
        /// <param name="bstrDeviceId">デバイスID</param>
        public async Task DeleteDeviceSync(string bstrDeviceId)
        {
            try
            {
                WriteLine("CAzureIoTHubDeviceRegistCtrl:DeleteDeviceSync");
                // The ID is wrapped in a one-item list so that CheckDeviceId rejects a null or
                // blank ID before the hub is asked.
                await m_RegistryManager.RemoveDeviceAsync(CheckDeviceId(new List<string>() { bstrDeviceId }));
            }
            catch (Exception vEx)
            {
                WriteLine("DeleteDeviceSync", vEx);
                throw vEx;
            }
        }

        /// <summary>
        /// デバイス一覧取得(DevicesListに格納)
        /// </summary>
        public async Task GetDeviceListSync()
        {
            try
            {
                WriteLine("CAzureIoTHubDeviceRegistCtrl:GetDeviceListSync");
                List<string> lstDeviceId = new List<string>();
                // At most DEVICE_LIST_MAX (1000) devices are requested; DevicesList is replaced
                // only after the whole query succeeds, so a failure keeps the previous list.
                foreach (Device vDevice in await m_RegistryManager.GetDevicesAsync(DEVICE_LIST_MAX))
                {
                    lstDeviceId.Add(vDevice.Id);
                }
                DevicesList = lstDeviceId.ToArray();
            }
            catch (Exception vEx)
            {
                WriteLine("GetDeviceListSync", vEx);
                throw vEx;
            }
        }

        /// <summary>
        /// デバイスIDの確認(先頭要素)
        /// </summary>
        private string CheckDeviceId(List<string> lstDeviceData)
        {
            // The ID is the first element; a null list, an empty list and a blank first element
            // are all rejected.
            if (lstDeviceData == null || lstDeviceData.Count == 0 || string.IsNullOrWhiteSpace(lstDeviceData[0]))
            {
                throw new ArgumentException("The device id is missing.");
            }
            return lstDeviceData[0];
        }

        /// <summary>
        /// キーの設定(省略時はハブが作成)
        /// </summary>
        private void SetDeviceKeys(Device vDevice, List<string> lstDeviceData)
        {
            // Element 1 is the primary key and element 2 the secondary, and any further elements
            // are ignored: [dev1, k1] gives primary k1 and secondary null.
            vDevice.Authentication.SymmetricKey.PrimaryKey = lstDeviceData.Count > 1 ? lstDeviceData[1] : null;
            vDevice.Authentication.SymmetricKey.SecondaryKey = lstDeviceData.Count > 2 ? lstDeviceData[2] : null;
        }

        /// <summary>
        /// 登録・更新したデバイスの情報を保持
        /// </summary>
        private void SetDeviceValue(Device vDevice)
        {
            ValueDeviceID = vDevice.Id;
            ValuePrimaryKey = vDevice.Authentication.SymmetricKey.PrimaryKey;
            ValueSecondaryKey = vDevice.Authentication.SymmetricKey.SecondaryKey;
            // Built from the primary key only: host hub.azure-devices.net, device dev1 and key k1
            // give HostName=hub.azure-devices.net;DeviceId=dev1;SharedAccessKey=k1.
            ValueConnectStr = string.Format("HostName={0};DeviceId={1};SharedAccessKey={2}", m_HostName, ValueDeviceID, ValuePrimaryKey);
        }

        /// <summary>
        /// クローズ
        /// </summary>
        public void CloseAsync()
        {
            try
            {
                WriteLine("CAzureIoTHubDeviceRegistCtrl:CloseAsync");
                if (m_RegistryManager != null)
                {
                    // Blocks until the close completes; a failure arrives wrapped in an
                    // AggregateException from Wait, which is logged and rethrown.
                    m_RegistryManager.CloseAsync().Wait();
                }
            }
            catch (Exception vEx)
            {
                WriteLine("CloseAsync", vEx);
                throw vEx;
            }
        }

        /// <summary>
        /// 破棄
        /// </summary>
        public void Dispose()
        {
            // Does not close the manager first; clearing the field makes a second Dispose do
            // nothing.
            if (m_RegistryManager != null)
            {
                m_RegistryManager.Dispose();
                m_RegistryManager = null;
            }
        }
    }
}
