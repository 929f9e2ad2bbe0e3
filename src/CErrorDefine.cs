using System;
using System.Diagnostics;

namespace CaoProv.Microsoft.AzureIoT
{
    /// <summary>
    /// ログ出力の定義
    /// </summary>
    public static class CErrorDefine
    {
        /// <summary>
        /// ログレベル
        /// </summary>
        public enum FlagLL
        {
            fllvDebug
        }

        /// <summary>
        /// ログ出力(Trace)
        /// </summary>
        /// <param name="message">メッセージ</param>
        /// <param name="ex">例外(無い場合はnull)</param>
        /// <param name="level">ログレベル</param>
        public static void WriteLine(string message, Exception ex, FlagLL level)
        {
            Trace.WriteLine(message, level.ToString());
            if (ex != null)
            {
                Trace.WriteLine(ex.ToString(), level.ToString());
            }
        }
    }
}
