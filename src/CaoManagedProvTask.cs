/*
 * Represents a task node whose variable support draws on the static systemVariableMap shared with
 * the controller, robot and variable classes. get_VariableNames lists the system variable names
 * registered under the Task parent type. CreateVariable supplies CaoManagedProvVariable objects,
 * which recognise the task parent through GetObjectType. The object keeps no state of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ORiN2.CAO.Provider.AzureIoT;
using ORiN2.ManagedCaoProvBase;
using ORiN2.CAO.Provider.Utility;

namespace CaoProv.Microsoft.AzureIoT
{
    /// <summary>
    /// タスクオブジェクトの実装クラス
    /// </summary>
    /// <remarks>
    /// </remarks>
    [Serializable()]
    [ComVisible(false)]
    public class CaoManagedProvTask : CaoManagedProvTaskBase
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <remarks>
        /// </remarks>
        public CaoManagedProvTask() : base() { }

        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        #region CaoUninitialize
        /// <summary>
        /// No fields, so neither dispose hook releases anything.
        /// </summary>
        protected override void DisposeManagedObjects()
        {
        }

        protected override void DisposeUnmanagedObjects()
        {
        }
        #endregion

        #region CaoManagedProvTaskBase メンバ

        public override int Attribute
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override void Delete(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        protected override object FinalExecute(string bstrCommand, object vntParam)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override string FileName
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override string Help
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override object ID
        {
            get
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
            set
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
        }

        public override void Start(int lMode, string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Stop(int lMode, string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// Returns, boxed as object, a string array holding the Name of each systemVariableMap key
        /// whose ParentObject is Task. bstrOption is not read, and user variables are not included.
        /// </summary>
        public override object get_VariableNames(string bstrOption)
        {
            System.Collections.Generic.List<string> l = new System.Collections.Generic.List<string>();

            foreach (var pair in CaoManagedProvController.systemVariableMap)
            {
                if (pair.Key.ParentObject == ParentObjectType.Task)
                {
                    l.Add(pair.Key.Name);
                }
            }
            // Yields an empty array, never null, when no task entries exist. Order follows the
            // map's enumeration.
            return l.ToArray();
        }

        /// <summary>
        /// Ignores name and option and returns a fresh instance per call. Checking of the name and
        /// DataType happens in CaoManagedProvVariable.FinalInitialize.
        /// </summary>
        protected override CaoManagedProvVariableBase CreateVariable(string name, string option)
        {
            return new CaoManagedProvVariable();
        }
        #endregion
    }
}
