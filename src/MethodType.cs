namespace CaoProv.Microsoft.AzureIoT
{
    /// <summary>
    /// 受信メッセージ番号(ReceiveDeviceClientのnNum)
    /// </summary>
    public static class MethodType
    {
        /// <summary>C2Dメッセージ受信(@EventDisableで破棄)</summary>
        public const int ReceiveC2D = 1;
        /// <summary>ダイレクトメソッド呼び出し</summary>
        public const int MethodDirect = 2;
        /// <summary>デザイアードプロパティ更新</summary>
        public const int DesiredPropUpdate = 3;
    }
}
