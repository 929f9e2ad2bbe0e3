/*
 * Kinds of object a variable hangs under, numbered from Controller 0 to Task 4.
 */
namespace CaoProv.Microsoft.AzureIoT
{
    /// <summary>
    /// 変数の親オブジェクト種別
    /// </summary>
    public enum ParentObjectType
    {
        Controller = 0,
        Extension,
        File,
        Robot,
        Task
    }
}
