/*
 * Two stateless helpers: a check that a host name belongs to Azure IoT Hub, and conversion of a
 * string, string array or object array argument into a list of strings.
 */
using System;
using System.Collections.Generic;

namespace ORiN2.CAO.Provider.AzureIoT
{
    /// <summary>
    /// Azure IoT 共通処理
    /// </summary>
    public class CAzureIoTHubHelper
    {
        /// <summary>Azure IoT Hub のホスト名の末尾</summary>
        private const string AZURE_IOTHUB_HOST_SUFFIX = ".azure-devices.net";

        /// <summary>
        /// ホスト名チェック(Azure IoT Hub のホスト名以外は例外)
        /// </summary>
        /// <param name="bstrHostName">ホスト名</param>
        public void CheckAzureHostName(string bstrHostName)
        {
            // The suffix match ignores case, so MyHub.Azure-Devices.NET passes, while
            // azure-devices.net fails because it lacks the leading dot.
            if (string.IsNullOrWhiteSpace(bstrHostName) || !bstrHostName.EndsWith(AZURE_IOTHUB_HOST_SUFFIX, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The host name is not an Azure IoT Hub host name.");
            }
        }

        /// <summary>
        /// 引数(string, string[], object[])を文字列リストに変換
        /// </summary>
        /// <param name="data">変換元データ</param>
        /// <param name="list">変換後リスト</param>
        /// <returns>変換できない場合はtrue</returns>
        public bool ChangeObjToStrArray(object data, ref List<string> list)
        {
            // The list is replaced even when conversion fails. True means failure: null or any
            // other type, an object array holding a non-string (the list keeps the strings before
            // it), or an empty result. A single empty string gives false.
            list = new List<string>();
            if (data is string strData)
            {
                list.Add(strData);
            }
            else if (data is string[] strArray)
            {
                list.AddRange(strArray);
            }
            else if (data is object[] objArray)
            {
                foreach (object vItem in objArray)
                {
                    if (!(vItem is string strItem))
                    {
                        return true;
                    }
                    list.Add(strItem);
                }
            }
            else
            {
                return true;
            }
            return list.Count == 0;
        }
    }
}
