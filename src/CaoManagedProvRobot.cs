/*
 * Represents a robot node whose variable support comes from the static
 * CaoManagedProvController.systemVariableMap, which the controller, task and variable classes
 * share. get_VariableNames offers the keys registered under the Robot parent type, and
 * CreateVariable hands out CaoManagedProvVariable objects. Such a variable finds its robot parent
 * through its own GetObjectType and then looks up the same kind of key. The class keeps no fields
 * of its own.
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
    /// ロボットオブジェクトの実装クラス
    /// </summary>
    /// <remarks>
    /// </remarks>
    [Serializable()]
    [ComVisible(false)]
    public class CaoManagedProvRobot : CaoManagedProvRobotBase
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <remarks>
        /// </remarks>
        public CaoManagedProvRobot() : base() { }

        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        #region CaoUninitialize
        /// <summary>
        /// Holds no fields, so neither dispose hook has anything to release.
        /// </summary>
        protected override void DisposeManagedObjects()
        {
        }

        protected override void DisposeUnmanagedObjects()
        {
        }
        #endregion

        #region CaoManagedProvRobotBase メンバ

        public override void Accelerate(int lAxis, float fAccel, float fDecel)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override int Attribute
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override void Change(string bstrName)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Chuck(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Drive(int lNo, float fMov, string bstrOpt)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        protected override object FinalExecute(string bstrCommand, object vntParam)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void GoHome()
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Halt(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override string Help
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override void Hold(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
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

        public override void Move(int lComp, object vntPose, string bstrOpt)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Rotate(object vntRotSuf, float fDeg, object vntPivot, string bstrOpt)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Speed(int lAxis, float fSpeed)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Unchuck(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Unhold(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// Collects the Name of every systemVariableMap key whose ParentObject is Robot and returns
        /// them as a string array boxed in object. bstrOption is not consulted.
        /// </summary>
        public override object get_VariableNames(string bstrOption)
        {
            System.Collections.Generic.List<string> l = new System.Collections.Generic.List<string>();

            // Order follows the map's enumeration. Entries in userVariableMap are never listed,
            // even when their parent type is Robot.
            foreach (var pair in CaoManagedProvController.systemVariableMap)
            {
                // Example: with keys (Robot, "@A") and (Controller, "@B") the result is just {
                // "@A" }.
                if (pair.Key.ParentObject == ParentObjectType.Robot)
                {
                    l.Add(pair.Key.Name);
                }
            }
            // With no robot entries the result is an empty array, not null.
            return l.ToArray();
        }

        /// <summary>
        /// name and option are not used here, and each call yields a new instance.
        /// CaoManagedProvVariable.FinalInitialize is where a variable's name and DataType option
        /// are validated.
        /// </summary>
        protected override CaoManagedProvVariableBase CreateVariable(string name, string option)
        {
            return new CaoManagedProvVariable();
        }
        #endregion
    }
}
