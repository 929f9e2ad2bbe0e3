/*
 * Holds one CAO message record for COM clients. It carries a number, a value, a timestamp and
 * description, source and destination strings, all fixed by the constructor and only read back
 * through the overridden properties.
 */
using System;

// ORiN2参照用
using System.Runtime.InteropServices;
using ORiN2.CAO.Provider.AzureIoT;
using ORiN2.ManagedCaoProvBase;
using ORiN2.CAO.Provider.Utility;

namespace CaoProv.Microsoft.AzureIoT
{
    /// <summary>
    /// The fixed Guid with ClassInterfaceType.None exposes the class to COM under a stable class
    /// identifier, reachable only through the interfaces it implements rather than a generated
    /// class interface.
    /// </summary>
    [Guid("7cfda833-4310-4ae7-a3a4-605d55f95754"), ClassInterface(ClassInterfaceType.None), ComVisible(true), Serializable()]
    public class CaoManagedProvMessage : CaoManagedProvMessageBase
    {
        #region 変数宣言
        private int _number;
        private object _value;
        private DateTime _datetime;
        private string _description;
        private string _source;
        private string _destination;
        #endregion
        #region コンストラクタ
        /// <summary>
        /// Only this overload stamps the message with DateTime.Now. Every overload with fewer
        /// arguments chains to the six-argument constructor, with missing strings defaulting to
        /// string.Empty.
        /// </summary>
        public CaoManagedProvMessage(int number, object value)
            : this(number, value, System.DateTime.Now, string.Empty, string.Empty, string.Empty)
        {
        }

        public CaoManagedProvMessage(int number, object value, DateTime datetime)
            : this(number, value, datetime, string.Empty, string.Empty, string.Empty)
        {
        }

        public CaoManagedProvMessage(int number, object value, DateTime datetime, string description)
            : this(number, value, datetime, description, string.Empty, string.Empty)
        {
        }

        public CaoManagedProvMessage(int number, object value, DateTime datetime, string description, string source)
            : this(number, value, datetime, description, source, string.Empty)
        {
        }

        public CaoManagedProvMessage(int number, object value, DateTime datetime, string description, string source, string destination)
        {
            _number = number;
            _value = value;
            _datetime = datetime;
            _description = description;
            _source = source;
            _destination = destination;
        }
        #endregion
        /// <summary>
        /// No field needs releasing, so both dispose hooks are empty.
        /// </summary>
        protected override void DisposeManagedObjects()
        {
        }

        protected override void DisposeUnmanagedObjects()
        {
        }

        #region CaoManagedProvMessageBase メンバ

        public override void Clear()
        {
        }

        public override void Reply(object vntData)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// Returns the stored DateTime boxed as object, as the base signature requires.
        /// </summary>
        public override object DateTime
        {
            get { return _datetime; }
        }

        public override string Description
        {
            get { return _description; }
        }

        public override string Destination
        {
            get { return _destination; }
        }

        public override int Number
        {
            get { return _number; }
        }

        public override string Source
        {
            get { return _source; }
        }

        public override object Value
        {
            // Returns the same object reference that was handed to the constructor.
            get { return _value; }
        }
        #endregion
    }
}
