/*
 * Implements each variable object of the Azure IoT provider. FinalInitialize validates the name
 * and DataType option against the static systemVariableMap and userVariableMap of
 * CaoManagedProvController, and Value then routes every read and write by the name's "@" prefix.
 * "@" names are system variables served from application settings, the controller's device
 * registration or device client, or the process security-protocol setting. Other names are user
 * variables whose DataType picks a device twin read, a message send, a blob upload or a
 * reported-property update, each awaited with Wait(). Unsupported combinations raise
 * NotImplementedException, and bad options or input raise ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.IO;                            // for unhandled exc.
using System.Diagnostics;
using System.Collections;                   // ArrayList
using System.Runtime.InteropServices;
using System.Threading;                     // AutoResetEvent
using System.Threading.Tasks;               // Task
using System.Text.RegularExpressions;       // Replace
using Microsoft.Azure.Devices;
using Newtonsoft.Json;

// カスタムオプション PROPERTIES
using Microsoft.Azure.Devices.Shared;
// カスタムオプション MSG
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Exceptions;

// ORiN2参照用
using ORiN2.CAO.Provider.AzureIoT;
using ORiN2.ManagedCaoProvBase;
using ORiN2.CAO.Provider.Utility;

namespace CaoProv.Microsoft.AzureIoT
{
    /// <summary>
    /// 変数オブジェクトの実装クラス
    /// </summary>
    /// <remarks>
    /// </remarks>
    [Serializable()]
    [ComVisible(false)]
    public class CaoManagedProvVariable : CaoManagedProvVariableBase
    {
        private string m_Name = null;
        /// <summary>
        /// Holds the DataType entry of the option string in its original casing, or null when the
        /// option string is blank. Every comparison against it ignores case.
        /// </summary>
        private string m_Option = null;

        //Azure IoTのヘルパー
        private CAzureIoTHubHelper _clsHelper = null;
        /// <summary>
        /// The parent controller. Its m_clsDeviceClientCtrl and m_clsDeviceRegistCtrl fields are
        /// read afresh on every access, so connections made or dropped after creation affect later
        /// reads and writes.
        /// </summary>
        private CaoManagedProvController _clsProvCtrl = null;

        /// <summary>
        /// Accepts the variable only in two cases, and every other path throws. The first is an "@"
        /// name listed in systemVariableMap for this parent type. The second is a non-empty user
        /// name, listed or not, given a device client and a DataType of MSG, BLOB, PROPERTIES,
        /// DESIRED or REPORTED in any casing. An unlisted user name therefore passes here and
        /// relies, at access time, on the "*" fallback in GetUserVariableInfo.
        /// </summary>
        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
            try
            {
                m_Name = bstrName;
                _clsHelper = new CAzureIoTHubHelper();
                // The explicit cast throws InvalidCastException for a parent of any other type,
                // before any name check runs.
                _clsProvCtrl = (CaoManagedProvController)parent;
                
                if (!String.IsNullOrWhiteSpace(bstrOption))
                {
                    OptionStringParser optionParser = new OptionStringParser(bstrOption);
                    // Example: a DataType of "reported" is stored as is and later matches
                    // "REPORTED", since String.Compare with true ignores case. Without an option
                    // string, m_Option stays null and user variables are rejected below with
                    // ArgumentException.
                    m_Option = optionParser["DataType"];
                }

                // Value applies the same "@" test, so a variable is always read and written
                // through the map it was validated against here.
                if ( this.Name.StartsWith("@") )
                {
                    // An unlisted "@" name falls through to the NotImplementedException at the
                    // end.
                    var info = new SystemVariableInfo(GetObjectType(), this.Name);
                    if (CaoManagedProvController.systemVariableMap.ContainsKey(info))
                    {
                        return;
                    }
                }
                else
                {
                    var info = new UserVariableInfo(GetObjectType(), this.Name);
                    if (CaoManagedProvController.userVariableMap.ContainsKey(info))
                    {
                        // User variables need a device client at creation. A controller with only
                        // m_clsDeviceRegistCtrl cannot create them, though it still serves the "@"
                        // device values.
                        if (_clsProvCtrl.m_clsDeviceClientCtrl == null)
                        {
                            throw new NotImplementedException("The method or operation is not implemented.");   // 検査証拠
                        }
                        // Of the five accepted values, PROPERTIES and DESIRED are only readable,
                        // MSG and BLOB only writable, and REPORTED both, as GetUserVariableValue
                        // and PutUserVariableValue decide.
                        if (!String.IsNullOrEmpty(m_Option))
                        {
                            if (String.Compare("MSG", m_Option, true) == 0)
                            {
                                return;
                            }
                            else if (String.Compare("BLOB", m_Option, true) == 0)
                            {
                                return;
                            }
                            else if(String.Compare("PROPERTIES", m_Option, true) == 0)
                            {
                                return;
                            }
                            else if (String.Compare("DESIRED", m_Option, true) == 0)
                            {
                                return;
                            }
                            else if (String.Compare("REPORTED", m_Option, true) == 0)
                            {
                                return;
                            }
                        }
                        // Reached when DataType is missing or is not one of the five values.
                        throw new ArgumentException("Represents one or more errors that occur during application execution.");
                    }
                    else
                    {
                        // An unlisted name gets the same checks as a listed one. Only an empty
                        // bstrName skips them and reaches the final throw.
                        if (!String.IsNullOrEmpty(bstrName))
                        {
                            if (_clsProvCtrl.m_clsDeviceClientCtrl == null)
                            {
                                throw new NotImplementedException("The method or operation is not implemented.");   // 検査証拠
                            }
                            if (!String.IsNullOrEmpty(m_Option))
                            {
                                if (String.Compare("MSG", m_Option, true) == 0)
                                {
                                    return;
                                }
                                else if (String.Compare("BLOB", m_Option, true) == 0)
                                {
                                    return;
                                }
                                else if (String.Compare("PROPERTIES", m_Option, true) == 0)
                                {
                                    return;
                                }
                                else if (String.Compare("DESIRED", m_Option, true) == 0)
                                {
                                    return;
                                }
                                else if (String.Compare("REPORTED", m_Option, true) == 0)
                                {
                                    return;
                                }
                            }
                            throw new ArgumentException("Represents one or more errors that occur during application execution.");
                        }
                    }
                }

                throw new NotImplementedException("The method or operation is not implemented.");   // 検査証拠
            }
            catch (Exception e)
            {                
                // Every exception, including the InvalidCastException from the parent cast, goes
                // on to the caller.
                throw e;    // 検査証拠
            }
        }

        #region CaoUninitialize
        /// <summary>
        /// No field is released: _clsProvCtrl is the parent controller, not an object this variable
        /// created.
        /// </summary>
        protected override void DisposeManagedObjects()
        {
        }

        protected override void DisposeUnmanagedObjects()
        {
        }
        #endregion

        #region CaoManagedProvVariableBase member
        public override int Attribute
        {
            get { return 0; }
        }

        public override string Help
        {
            get { return ""; }
        }

        public override int Microsecond
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override object Value
        {
            get
            {
                object vntValue = null;
                if (this.Name.StartsWith("@"))
                {
                    vntValue = GetSystemVariableValue();
                }
                else
                {
                    vntValue = GetUserVariableValue();
                }
                return ManagedCaoProvUtility.ConvertDecimalToCy(vntValue);
            }
            set
            {
                // Writes to "@" names always end in NotImplementedException, since every branch of
                // PutSystemVariableValue rejects them.
                if (this.Name.StartsWith("@"))
                {
                    PutSystemVariableValue(value);
                }
                else
                {
                    PutUserVariableValue(value);
                }
            }
        }
        #endregion

        #region private method
        /// <summary>
        /// Maps the runtime type of Parent to the ParentObjectType half of the map keys, testing
        /// Controller, Task, Robot, Extension and File in that order. A null or any other parent
        /// fails the Debug.Assert in debug builds and throws InvalidOperationException in every
        /// build.
        /// </summary>
        private ParentObjectType GetObjectType()
        {
            if (this.Parent is CaoManagedProvController)
            {
                return ParentObjectType.Controller;
            }
            else if (this.Parent is CaoManagedProvTask)
            {
                return ParentObjectType.Task;
            }
            else if (this.Parent is CaoManagedProvRobot)
            {
                return ParentObjectType.Robot;
            }
            if (this.Parent is CaoManagedProvExtension)
            {
                return ParentObjectType.Extension;
            }
            else if (this.Parent is CaoManagedProvFile)
            {
                return ParentObjectType.File;
            }
            else
            {
                Debug.Assert(false);
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Repeats the FinalInitialize lookup on each access and reports a missing key as
        /// NotImplementedException.
        /// </summary>
        private SystemVariableInfo GetSystemVariableInfo()
        {
            var info = new SystemVariableInfo(GetObjectType(), this.Name);
            if (!CaoManagedProvController.systemVariableMap.ContainsKey(info))
            {
                throw new NotImplementedException();
            }
            return info;
        }

        /// <summary>
        /// Tries the exact name first, then the "*" entry for the same parent type. Example: a
        /// controller variable "Temp" uses (Controller, "Temp") if listed, else (Controller, "*"),
        /// else throws NotImplementedException. The fallback info carries "*" as its name, which
        /// callers ignore because they switch only on ParentObject.
        /// </summary>
        private UserVariableInfo GetUserVariableInfo()
        {
            var info = new UserVariableInfo(GetObjectType(), this.Name);
            if (!CaoManagedProvController.userVariableMap.ContainsKey( info ))
            {
                info = new UserVariableInfo( GetObjectType(), "*" );
                if (!CaoManagedProvController.userVariableMap.ContainsKey(info))
                {
                    throw new NotImplementedException();    // 検査証拠
                }
            }
            return info;
        }

        /// <summary>
        /// Produces a value only for a Controller parent and one of the seven names in the inner
        /// switch. Any other parent type or name ends in NotImplementedException, even when the
        /// name is listed in systemVariableMap.
        /// </summary>
        private object GetSystemVariableValue()
        {
            SystemVariableInfo variableInfo = GetSystemVariableInfo();
            // Upper-casing lets the switch match names in any casing.
            string strVarUpper = variableInfo.Name.ToUpper();
            // bValid set to true means no case produced a value: it is the error flag.
            bool bValid = false;
            object vntRet = null;

            // コントローラー情報取得
            switch (variableInfo.ParentObject)
            {
                case ParentObjectType.Controller:
                {
                    switch (strVarUpper)
                    {
                        case "@SDK_VERSION":
                            {
                                vntRet = Properties.Settings.Default.SDKVersion;
                                break;
                            }
                        case "@API_VERSION":
                            {
                                vntRet = Properties.Settings.Default.APIVersion;
                                break;
                            }
                        case "@DEVICEID":
                            {
                                // The registration controller wins over the device client. With
                                // neither present, vntRet stays null and bValid stays false, so
                                // the read returns null instead of throwing. The key and
                                // connection-string cases below use the same order.
                                if (_clsProvCtrl.m_clsDeviceRegistCtrl != null)
                                {
                                    vntRet = _clsProvCtrl.m_clsDeviceRegistCtrl.ValueDeviceID;
                                }
                                else if (_clsProvCtrl.m_clsDeviceClientCtrl != null)
                                {
                                    vntRet = _clsProvCtrl.m_clsDeviceClientCtrl.ValueDeviceID;
                                }
                                break;
                            }
                        case "@PRIMARY_KEY":
                            {
                                if (_clsProvCtrl.m_clsDeviceRegistCtrl != null)
                                {
                                    vntRet = _clsProvCtrl.m_clsDeviceRegistCtrl.ValuePrimaryKey;
                                }
                                else if (_clsProvCtrl.m_clsDeviceClientCtrl != null)
                                {
                                    vntRet = _clsProvCtrl.m_clsDeviceClientCtrl.ValuePrimaryKey;
                                }
                                break;
                            }
                        case "@SECONDARY_KEY":
                            {
                                if (_clsProvCtrl.m_clsDeviceRegistCtrl != null)
                                {
                                    vntRet = _clsProvCtrl.m_clsDeviceRegistCtrl.ValueSecondaryKey;
                                }
                                else if (_clsProvCtrl.m_clsDeviceClientCtrl != null)
                                {
                                    vntRet = _clsProvCtrl.m_clsDeviceClientCtrl.ValueSecondaryKey;
                                }
                                break;
                            }
                        case "@DEVICE_CONSTRING":
                            {
                                if (_clsProvCtrl.m_clsDeviceRegistCtrl != null)
                                {
                                    vntRet = _clsProvCtrl.m_clsDeviceRegistCtrl.ValueConnectStr;
                                }
                                else if (_clsProvCtrl.m_clsDeviceClientCtrl != null)
                                {
                                    vntRet = _clsProvCtrl.m_clsDeviceClientCtrl.ValueConnectStr;
                                }
                                break;
                            }
                        case "@SECURITY_PROTOCOLTYPE":
                            {
                                // Reports the process-wide ServicePointManager.SecurityProtocol
                                // setting as the enum's text, not the protocol of any one
                                // connection.
                                var type = System.Net.ServicePointManager.SecurityProtocol;
                                vntRet = type.ToString();
                                break;
                            }
                        default:
                            {
                                bValid = true;  // 上記以外のパラメーターを設定
                                break;
                            }
                    }
                    break;
                }
                case ParentObjectType.Extension:
                {
                    bValid = true;  // エクステンションオブジェクトが検査対象外
                    break;
                }
                case ParentObjectType.File:
                {
                    bValid = true;  // ファイルオブジェクトが検査対象外
                    break;
                }
                case ParentObjectType.Robot:
                {
                    bValid = true;  // ロボットオブジェクトが検査対象外
                    break;
                }
                case ParentObjectType.Task:
                {
                    bValid = true;  // タスクオブジェクトが検査対象外
                    break;
                }
                default:
                {
                    bValid = true;
                    break;
                }
            }

            // Covers listed names that have no case above, as well as every non-Controller parent.
            if (bValid)
            {
                // 子のストリングによっては、処理がなかった場合
                throw new NotImplementedException();    // 検査証拠
            }

            return vntRet;
        }

        /// <summary>
        /// For a Controller parent with a device client, fetches the twin for the upper-cased
        /// DataType and returns the matching ValueTwin property. Any other parent, or no device
        /// client, ends in NotImplementedException.
        /// </summary>
        private object GetUserVariableValue()
        {
            object vntRet = null;

            try
            {
                UserVariableInfo variableInfo = GetUserVariableInfo();
                bool bValid = false;

                switch (variableInfo.ParentObject)
                {
                    case ParentObjectType.Controller:
                        {
                            if (_clsProvCtrl.m_clsDeviceClientCtrl == null)
                            {
                                bValid = true;
                            }
                            else
                            {
                                // 変数PROPERTIESはここから
                                CErrorDefine.WriteLine(string.Format("CAzureIoTHubDeviceClientCtrl:GetUserVariableValue:GetTwinInfo({0})", m_Option.ToUpper()), null, CErrorDefine.FlagLL.fllvDebug);

                                // The fetch runs before DataType is checked, so reading an MSG or
                                // BLOB variable still makes the call before it is rejected. Wait()
                                // blocks until the fetch ends and wraps a failure in
                                // AggregateException, which is handled below.
                                _clsProvCtrl.m_clsDeviceClientCtrl.GetDeviceTwinPropertiesAsync(m_Option.ToUpper()).Wait();

                                if (String.Compare("PROPERTIES", m_Option, true) == 0)
                                {
                                    vntRet = _clsProvCtrl.m_clsDeviceClientCtrl.ValueTwinProperties;
                                }
                                else if (String.Compare("DESIRED", m_Option, true) == 0)
                                {
                                    vntRet = _clsProvCtrl.m_clsDeviceClientCtrl.ValueTwinDesired;
                                }
                                else if (String.Compare("REPORTED", m_Option, true) == 0)
                                {
                                    vntRet = _clsProvCtrl.m_clsDeviceClientCtrl.ValueTwinReported;
                                }
                                else
                                {
                                    bValid = true;  // 上記以外のパラメーターを弾く
                                }
                            }
                            break;
                        }
                    case ParentObjectType.Extension:
                        {
                            bValid = true;  // エクステンションオブジェクトが検査対象外
                            break;
                        }
                    case ParentObjectType.File:
                        {
                            bValid = true;  // ファイルオブジェクトが検査対象外
                            break;
                        }
                    case ParentObjectType.Robot:
                        {
                            bValid = true;  // ロボットオブジェクトが検査対象外
                            break;
                        }
                    case ParentObjectType.Task:
                        {
                            bValid = true;  // タスクオブジェクトが検査対象外
                            break;
                        }
                    default:
                        {
                            bValid = true;
                            break;
                        }
                }

                if (bValid)
                {
                    // 子のストリングによっては、処理がなかった場合
                    throw new NotImplementedException();    // 検査証拠
                }
            }
            catch( System.NotImplementedException e)
            {
                // Without this clause, the generic catch below would turn NotImplementedException
                // into a plain Exception.
                throw e;
            }
            catch( System.ArgumentException e)
            {
                CErrorDefine.WriteLine("GetUserVariableValue", e, CErrorDefine.FlagLL.fllvDebug);
                // Any ArgumentException, subclasses included, is replaced by a new one with a
                // fixed message; the original only reaches the log.
                throw new ArgumentException("Represents one or more errors that occur during application execution.");
            }
            catch (AggregateException aggregateEx)
            {
                CErrorDefine.WriteLine("GetUserVariableValue", aggregateEx.InnerException, CErrorDefine.FlagLL.fllvDebug);
                // Only the first inner exception is logged and thrown. A catch clause does not
                // catch what a sibling clause throws, so an inner ArgumentException escapes as is
                // rather than being rewrapped.
                throw aggregateEx.InnerException;
            }
            catch ( System.Exception e )
            {
                CErrorDefine.WriteLine("GetUserVariableValue", e, CErrorDefine.FlagLL.fllvDebug);
                // Any other failure, such as a NullReferenceException, reaches the caller only as
                // a plain Exception with a fixed message.
                throw new Exception("Initializes a new instance of the SystemException class with a specified error message.");
            }
            return vntRet;
        }

        /// <summary>
        /// Every branch sets bValid, so all writes to "@" variables end in NotImplementedException.
        /// An unlisted name fails earlier in GetSystemVariableInfo with the same exception type.
        /// </summary>
        private void PutSystemVariableValue(object value)
        {
            SystemVariableInfo variableInfo = GetSystemVariableInfo();
            bool bValid = false;

            // コントローラー変数情報はPUTできません
            switch (variableInfo.ParentObject)
            {
                case ParentObjectType.Controller:
                {
                    bValid = true;  // コントローラー変数情報はGETの値です
                    break;
                }
                case ParentObjectType.Extension:
                {
                    bValid = true;  // エクステンションオブジェクトが検査対象外
                    break;
                }
                case ParentObjectType.File:
                {
                    bValid = true;  // ファイルオブジェクトが検査対象外
                    break;
                }
                case ParentObjectType.Robot:
                {
                    bValid = true;  // ロボットオブジェクトが検査対象外
                    break;
                }
                case ParentObjectType.Task:
                {
                    bValid = true;  // タスクオブジェクトが検査対象外
                    break;
                }
                default:
                    {
                        bValid = true;
                        break;
                    }
            }

            if (bValid)
            {
                // コントローラー サーバー情報はPUTできません
                throw new NotImplementedException();    // 検査証拠
            }
        }

        /// <summary>
        /// For a Controller parent with a device client, sends value by DataType, each call awaited
        /// with Wait(): MSG to PutMessageSync, BLOB to PutBlobStorageSync, REPORTED to
        /// UpdateReportedPropertiesAsync. PROPERTIES, DESIRED, a missing device client or another
        /// parent type end in NotImplementedException. The catch clauses match GetUserVariableValue
        /// except for AggregateException.
        /// </summary>
        private void PutUserVariableValue(object value)
        {
            try
            {
                UserVariableInfo variableInfo = GetUserVariableInfo();
                bool bValid = false;

                switch (variableInfo.ParentObject)
                {
                    case ParentObjectType.Controller:
                        {
                            if (String.Compare("MSG", m_Option, true) == 0)
                            {
                                if (_clsProvCtrl.m_clsDeviceClientCtrl != null)
                                {
                                    // 変数MSGはここから
                                    // coreプロパティ->カスタムアトリビュートにMSGを入れる
                                    CErrorDefine.WriteLine("CAzureIoTHubDeviceClientCtrl:PutUserVariableValue:SendMsg", null, CErrorDefine.FlagLL.fllvDebug);
                                    _clsProvCtrl.m_clsDeviceClientCtrl.PutMessageSync(value).Wait();
                                }
                                else
                                {
                                    bValid = true;
                                }
                            }
                            else if (String.Compare("BLOB", m_Option, true) == 0)
                            {
                                if (_clsProvCtrl.m_clsDeviceClientCtrl != null)
                                {
                                    // 変数BLOBはここから
                                    // value引数を解析: ["file name"] or ["file name", "text"] <--- sample
                                    List<string> list = null;
                                    // A true return is treated as failure and becomes
                                    // ArgumentException, which the clause below re-raises with its
                                    // fixed message.
                                    if (_clsHelper.ChangeObjToStrArray(value, ref list))
                                    {
                                        throw new System.ArgumentException();
                                    }
                                    // The first element is the file path; a second element, if
                                    // present, is the blob name or a folder ending in / or \,
                                    // otherwise the file's own name is used. Elements past the
                                    // second are ignored.
                                    string fileName = list[0];
                                    // Example: ["data.csv"] gives fileName "data.csv" and blobName
                                    // "", while ["data.csv", "logs/"] gives blobName "logs/". An
                                    // empty list makes list[0] throw ArgumentOutOfRangeException,
                                    // which the ArgumentException clause below catches.
                                    string blobName = "";
                                    if ( list.Count > 1 )
                                    {
                                        blobName = list[1];
                                    }

                                    CErrorDefine.WriteLine("CAzureIoTHubDeviceClientCtrl:PutBlobStorageSync Start", null, CErrorDefine.FlagLL.fllvDebug);
                                    // Blocks until the upload ends. A Start log line without its
                                    // Complete line marks an upload that threw or never returned.
                                    _clsProvCtrl.m_clsDeviceClientCtrl.PutBlobStorageSync(fileName, blobName).Wait();
                                    CErrorDefine.WriteLine("CAzureIoTHubDeviceClientCtrl:PutBlobStorageSync Complete", null, CErrorDefine.FlagLL.fllvDebug);
                                }
                                else
                                {
                                    bValid = true;
                                }
                            }
                            else if (String.Compare("REPORTED", m_Option, true) == 0)
                            {
                                if (_clsProvCtrl.m_clsDeviceClientCtrl != null)
                                {
                                    // 変数REPORTEDはここから
                                    CErrorDefine.WriteLine("CAzureIoTHubDeviceClientCtrl:PutUserVariableValue:SendReported", null, CErrorDefine.FlagLL.fllvDebug);
                                    // REPORTED is the one DataType handled on both the read and
                                    // the write path. value goes to UpdateReportedPropertiesAsync
                                    // unchanged.
                                    _clsProvCtrl.m_clsDeviceClientCtrl.UpdateReportedPropertiesAsync(value).Wait();
                                }
                                else
                                {
                                    bValid = true;
                                }
                            }
                            else
                            {
                                bValid = true;  // 上記以外のパラメーターを弾く
                            }

                            break;
                        }
                    case ParentObjectType.Extension:
                        {
                            bValid = true;  // エクステンションオブジェクトが検査対象外
                            break;
                        }
                    case ParentObjectType.File:
                        {
                            bValid = true;  // ファイルオブジェクトが検査対象外
                            break;
                        }
                    case ParentObjectType.Robot:
                        {
                            bValid = true;  // ロボットオブジェクトが検査対象外
                            break;
                        }
                    case ParentObjectType.Task:
                        {
                            bValid = true;  // タスクオブジェクトが検査対象外
                            break;
                        }
                    default:
                        {
                            bValid = true;
                            break;
                        }
                }

                if (bValid)
                {
                    // 子のストリングによっては、処理がなかった場合
                    throw new NotImplementedException();    // 検査証拠
                }
            }
            catch (System.NotImplementedException e)
            {
                throw e;
            }
            catch (System.ArgumentException e)
            {
                CErrorDefine.WriteLine("PutUserVariableValue", e, CErrorDefine.FlagLL.fllvDebug);
                // Callers get a single ArgumentException type for bad input, including the
                // empty-list case of BLOB.
                throw new ArgumentException("Represents one or more errors that occur during application execution.");
            }
            catch (AggregateException aggregateEx)
            {
                // The loop throws on its first pass, so only the first inner exception from Wait()
                // is logged and rethrown.
                foreach (var e in aggregateEx.InnerExceptions)
                {
                    CErrorDefine.WriteLine("PutUserVariableValue", e, CErrorDefine.FlagLL.fllvDebug);
                    throw e;
                }
            }
            catch (System.Exception e)
            {
                CErrorDefine.WriteLine("PutUserVariableValue", e, CErrorDefine.FlagLL.fllvDebug);
                // Other failures surface only as a plain Exception with a fixed message; the
                // details are only in the debug log.
                throw new Exception("Initializes a new instance of the SystemException class with a specified error message.");
            }
        }
        #endregion
    }
}
